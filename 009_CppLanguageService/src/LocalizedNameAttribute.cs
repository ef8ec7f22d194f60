using System;

/// <summary>
/// The name shown to the user for an enum member (or a property), instead of its identifier.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false)]
public class LocalizedNameAttribute : Attribute
{
	public string Text { get; }

	public LocalizedNameAttribute(string text)
	{
		Text = text;
	}
}
