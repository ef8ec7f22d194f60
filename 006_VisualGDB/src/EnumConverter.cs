using System;

/// <summary>
/// Reads enum values from the names stored in settings files and tables (case is ignored, and
/// surrounding spaces too). A text that names no value of the enum gives null.
/// </summary>
public class EnumConverter<T> where T : struct
{
	public static readonly EnumConverter<T> Default = new EnumConverter<T>();

	public T? ParseOrNull(string text) => Parse(text);

	public static T? Parse(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		if (Enum.TryParse(text.Trim(), true, out T value) && Enum.IsDefined(typeof(T), value))
			return value;
		return null;
	}

	public static T? TryParse(string text) => Parse(text);
}
