using System;

/// <summary>The text an enum value is shown as in property grids (instead of its name).</summary>
[AttributeUsage(AttributeTargets.Field)]
public class ValueDescriptionAttribute : Attribute
{
	public readonly string Description;

	public ValueDescriptionAttribute(string description)
	{
		Description = description;
	}
}
