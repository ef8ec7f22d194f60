using System;

/// <summary>
/// Text shown in place of an enum value or member name.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Enum, AllowMultiple = false)]
public class DisplayLabelAttribute : Attribute
{
    public readonly string Value;

    public DisplayLabelAttribute(string value)
    {
        Value = value;
    }
}
