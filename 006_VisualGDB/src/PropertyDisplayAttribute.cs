using System;

/// <summary>
/// Name and description that the settings pages and property grids show for a field or property.
/// Either may be null, in which case the member's own name or no description is shown.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = false)]
public class PropertyDisplayAttribute : Attribute
{
    public readonly string Name;
    public readonly string Description;

    public PropertyDisplayAttribute(string name, string description)
    {
        Name = name;
        Description = description;
    }
}
