using System;

/// <summary>
/// String helpers that tolerate ranges running outside the string.
/// </summary>
internal static class StringHelpers
{
	/// <summary>
	/// The part of <paramref name="text"/> from <paramref name="start"/> of <paramref name="length"/>
	/// characters, or null when the string is null or the range does not lie within it.
	/// </summary>
	public static string SafeSubstring(string text, int start, int length)
	{
		if (text == null || start < 0 || length < 0 || start + length > text.Length)
			return null;
		return text.Substring(start, length);
	}
}
