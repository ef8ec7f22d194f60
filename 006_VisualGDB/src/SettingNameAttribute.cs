/*
 * Attribute holding one stored setting name in its readonly SettingName field.
 */
using System;

public class SettingNameAttribute : Attribute
{
    public readonly string SettingName;

    public SettingNameAttribute(string settingName)
    {
        SettingName = settingName;
    }
}
