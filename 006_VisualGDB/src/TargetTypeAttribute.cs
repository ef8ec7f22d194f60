/*
 * Attribute holding one Type in its readonly TargetType field.
 */
using System;

public class TargetTypeAttribute : Attribute
{
    public readonly Type TargetType;

    public TargetTypeAttribute(Type targetType)
    {
        TargetType = targetType;
    }
}
