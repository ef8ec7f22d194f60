using System;

/// <summary>
/// Shows a browse-object property in the property grid under localized texts: the keys name the
/// resource strings of its display name and description, the name under which it is stored and
/// its value, and Order places it among the other properties.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
public class LocalizedPropertyAttribute : Attribute
{
	public string ValueKey { get; set; }
	public string PropertyNameKey { get; set; }
	public string DescriptionKey { get; set; }
	public string DisplayNameKey { get; set; }
	public int Order { get; set; }
	public bool ReadOnly { get; set; }
}
