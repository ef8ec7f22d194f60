using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Small string helpers of the package: reading an address, splitting a string at a separator
/// ("Debug|x86", "https://..."), joining path lists.
/// </summary>
internal static class AddressParser
{
	/// <summary>
	/// Reads an address: hexadecimal with a "0x" prefix, otherwise decimal. Null when the text is
	/// not a number.
	/// </summary>
	public static ulong? ParseAddress(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		text = text.Trim();
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			return ulong.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong hex) ? hex : (ulong?)null;
		return ulong.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out ulong dec) ? dec : (ulong?)null;
	}

	/// <summary>The text before the first separator; fallback when the text is null or has none.</summary>
	public static string StringBefore(string text, char separator, string fallback)
	{
		int idx = text?.IndexOf(separator) ?? -1;
		return idx < 0 ? fallback : text.Substring(0, idx);
	}

	/// <summary>The prefix before the first separator (for instance the protocol of a URL); fallback when there is none.</summary>
	public static string ExtractPrefix(string text, char separator, string fallback)
	{
		return StringBefore(text, separator, fallback);
	}

	/// <summary>The text before the last separator; fallback when the text is null or has none.</summary>
	public static string GetPrefixBeforeLast(string text, char separator, string fallback)
	{
		int idx = text?.LastIndexOf(separator) ?? -1;
		return idx < 0 ? fallback : text.Substring(0, idx);
	}

	/// <summary>
	/// Splits the text at the first separator into Key (before) and Value (after). Without a
	/// separator the whole text is the key and the value is valueFallback; a null text gives both
	/// fallbacks.
	/// </summary>
	public static KeyValuePair<string, string> SplitAroundFirstOccurence(string text, char separator, string keyFallback, string valueFallback)
	{
		if (text == null)
			return new KeyValuePair<string, string>(keyFallback, valueFallback);
		int idx = text.IndexOf(separator);
		if (idx < 0)
			return new KeyValuePair<string, string>(text, valueFallback);
		return new KeyValuePair<string, string>(text.Substring(0, idx), text.Substring(idx + 1));
	}

	/// <summary>Splits a "key|value" pair (see SplitAroundFirstOccurence).</summary>
	public static KeyValuePair<string, string> SplitPair(string text, char separator, string keyFallback, string valueFallback)
	{
		return SplitAroundFirstOccurence(text, separator, keyFallback, valueFallback);
	}

	/// <summary>Joins the non-empty parts with the separator (for instance directories of a search path).</summary>
	public static string JoinNonEmpty(string separator, IEnumerable<string> parts)
	{
		return string.Join(separator, (parts ?? Enumerable.Empty<string>()).Where(p => !string.IsNullOrEmpty(p)));
	}
}
