using System;

/// <summary>
/// Name and description of a property shown in a property grid.
/// </summary>
public class PropertyDescriptionAttribute : PropertyDisplayAttribute
{
    public PropertyDescriptionAttribute(string name, string description)
        : base(name, description)
    {
    }
}
