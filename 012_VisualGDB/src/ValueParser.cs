using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;

/// <summary>
/// Reads and formats the register values gdb prints: a number given in hexadecimal ("0x" prefix)
/// or in decimal, of any width.
/// </summary>
internal static class ValueParser
{
	static bool TryParse(string text, out BigInteger value)
	{
		value = BigInteger.Zero;
		if (string.IsNullOrWhiteSpace(text))
			return false;
		text = text.Trim();
		if (text.StartsWith("0x", StringComparison.InvariantCultureIgnoreCase))
		{
			string digits = text.Substring(2);
			if (digits.Length == 0)
				return false;
			// A leading 0 keeps the value unsigned.
			return BigInteger.TryParse("0" + digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
		}
		return BigInteger.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
	}

	static string ToHex(BigInteger value)
	{
		string hex = value.ToString("x", CultureInfo.InvariantCulture).TrimStart('0');
		return hex.Length == 0 ? "0" : hex;
	}

	/// <summary>
	/// True when the text is a number (hexadecimal with "0x", or decimal); hexDigits is how many
	/// hexadecimal digits its value takes (so 8 or fewer fit in 32 bits, 16 or fewer in 64 bits).
	/// </summary>
	public static bool ParseHexOrDec(string text, out int hexDigits)
	{
		hexDigits = 0;
		if (!TryParse(text, out var value))
			return false;
		hexDigits = ToHex(value).Length;
		return true;
	}

	/// <summary>The number as "0x" and its hexadecimal digits; text that is no number is returned as it is.</summary>
	public static string FormatHexValue(string text)
	{
		return TryParse(text, out var value) ? "0x" + ToHex(value) : text;
	}

	/// <summary>
	/// One element of a register value as "0x" and hexadecimal digits: an element with "0x" or in
	/// decimal is read as such, one of bare hexadecimal digits (a chunk of a wide value) as
	/// hexadecimal. Anything else is returned as it is.
	/// </summary>
	public static string FormatSmallUnsignedValue(string text)
	{
		if (TryParse(text, out var value))
			return "0x" + ToHex(value);
		string trimmed = text?.Trim();
		if (!string.IsNullOrEmpty(trimmed) && BigInteger.TryParse("0" + trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
			return "0x" + ToHex(value);
		return text;
	}

	/// <summary>
	/// One element of a vector register value, split into its bytes ("0x" and two hexadecimal
	/// digits each), lowest byte first as the register's byte lanes are numbered. Text that is no
	/// number gives itself.
	/// </summary>
	public static IEnumerable<string> FormatSmallUnsignedValueForNeon(string text)
	{
		if (!TryParse(text, out var value) && !TryParseBareHex(text, out value))
			return new[] { text };
		var bytes = new List<string>();
		do
		{
			bytes.Add("0x" + ((int)(value & 0xFF)).ToString("x2", CultureInfo.InvariantCulture));
			value >>= 8;
		} while (value > 0);
		return bytes;
	}

	/// <summary>
	/// One word of a register value in hexadecimal and, in brackets, as a signed 64-bit decimal
	/// ("0xffffffffffffffff (-1)"); text that is no number is returned as it is.
	/// </summary>
	public static string FormatHexAndDecInt64(string text)
	{
		if (!TryParse(text, out var value))
			return text;
		long signed = (long)(ulong)(value & ulong.MaxValue);
		return "0x" + ToHex(value) + " (" + signed.ToString(CultureInfo.InvariantCulture) + ")";
	}

	static bool TryParseBareHex(string text, out BigInteger value)
	{
		value = BigInteger.Zero;
		string trimmed = text?.Trim();
		return !string.IsNullOrEmpty(trimmed) && BigInteger.TryParse("0" + trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
	}
}
