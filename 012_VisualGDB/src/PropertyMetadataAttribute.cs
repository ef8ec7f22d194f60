using System;

/// <summary>The name and description a property is shown with in property grids.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class PropertyMetadataAttribute : Attribute
{
	public readonly string DisplayName;
	public readonly string Description;

	public PropertyMetadataAttribute(string displayName, string description = null)
	{
		DisplayName = displayName;
		Description = description;
	}
}
