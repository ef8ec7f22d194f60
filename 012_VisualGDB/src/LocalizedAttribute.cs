using System;

/// <summary>The name and description a property is shown with in the property pages.</summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public class LocalizedAttribute : Attribute
{
	public readonly string Name;
	public readonly string Description;

	public LocalizedAttribute(string name, string description = null)
	{
		Name = name;
		Description = description;
	}
}
