using System;

/// <summary>
/// Name and description of a setting shown on an options page.
/// </summary>
public class SettingDescriptionAttribute : PropertyDisplayAttribute
{
    public SettingDescriptionAttribute(string name, string description)
        : base(name, description)
    {
    }
}
