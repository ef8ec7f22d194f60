using System;
using System.Text;

namespace VisualGDB.Add_In.Tool_Windows.WPF.HardwareRegisters
{
	/// <summary>
	/// Reads and writes bit fields of register values and converts them to and from binary, octal
	/// and hexadecimal text. A field is given by its first (lowest) bit and its width; widths of 64
	/// bits and more take the whole value.
	/// </summary>
	public static class BitFieldHelper
	{
		/// <summary>The mask of a field of the given width, not yet shifted to its place.</summary>
		static ulong FieldMask(int sizeInBits)
		{
			if (sizeInBits <= 0)
				return 0;
			if (sizeInBits >= 64)
				return ulong.MaxValue;
			return (1UL << sizeInBits) - 1;
		}

		/// <summary>The value of the field, shifted down to bit 0.</summary>
		public static ulong ExtractBits(ulong value, int firstBit, int sizeInBits)
		{
			if (firstBit >= 64)
				return 0;
			return (value >> firstBit) & FieldMask(sizeInBits);
		}

		/// <summary>
		/// The value with the field replaced by fieldValue; the bits of fieldValue that do not fit
		/// into the field are dropped, and the other bits of value are kept.
		/// </summary>
		public static ulong SetBits(ulong value, int firstBit, int sizeInBits, ulong fieldValue)
		{
			if (firstBit >= 64)
				return value;
			ulong mask = FieldMask(sizeInBits) << firstBit;
			return (value & ~mask) | ((fieldValue << firstBit) & mask);
		}

		/// <summary>
		/// The field in the given radix (2, 8 or 16), with leading zeroes up to the number of digits
		/// the field's width needs.
		/// </summary>
		static string Format(ulong value, int firstBit, int sizeInBits, int bitsPerDigit)
		{
			ulong field = ExtractBits(value, firstBit, sizeInBits);
			int width = Math.Max(1, Math.Min(sizeInBits, 64));
			int digits = (width + bitsPerDigit - 1) / bitsPerDigit;
			ulong digitMask = (1UL << bitsPerDigit) - 1;
			var result = new StringBuilder(digits);
			for (int i = digits - 1; i >= 0; i--)
			{
				int digit = (int)((field >> (i * bitsPerDigit)) & digitMask);
				result.Append("0123456789abcdef"[digit]);
			}
			return result.ToString();
		}

		/// <summary>The field as binary digits, one per bit of its width.</summary>
		public static string FormatBinary(ulong value, int firstBit, int sizeInBits) => Format(value, firstBit, sizeInBits, 1);

		/// <summary>The field as octal digits.</summary>
		public static string FormatOctal(ulong value, int firstBit, int sizeInBits) => Format(value, firstBit, sizeInBits, 3);

		/// <summary>
		/// The field as hexadecimal digits; with addPrefix it reads as a number on its own ("0x"
		/// before the digits).
		/// </summary>
		public static string FormatAsStandaloneHex(ulong value, int firstBit, int sizeInBits, bool addPrefix)
		{
			string digits = Format(value, firstBit, sizeInBits, 4);
			return addPrefix ? "0x" + digits : digits;
		}

		/// <summary>
		/// Reads digits of the given radix, skipping the group separators that the display puts
		/// between them (spaces, apostrophes and underscores). Throws FormatException on any other
		/// character or on empty text, and OverflowException when the value needs more than 64
		/// bits.
		/// </summary>
		static ulong Parse(string text, int bitsPerDigit, string prefix)
		{
			if (text == null)
				throw new ArgumentNullException(nameof(text));
			text = text.Trim();
			if (prefix != null && text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				text = text.Substring(prefix.Length);

			ulong result = 0;
			int digitCount = 0;
			foreach (char c in text)
			{
				if (char.IsWhiteSpace(c) || c == '\'' || c == '_')
					continue;
				int digit = "0123456789abcdef".IndexOf(char.ToLowerInvariant(c));
				if (digit < 0 || digit >= (1 << bitsPerDigit))
					throw new FormatException($"'{c}' is not a valid digit in '{text}'");
				if ((result >> (64 - bitsPerDigit)) != 0)
					throw new OverflowException($"'{text}' does not fit into 64 bits");
				result = (result << bitsPerDigit) | (uint)digit;
				digitCount++;
			}
			if (digitCount == 0)
				throw new FormatException("No digits were given");
			return result;
		}

		public static ulong ParseBinary(string text) => Parse(text, 1, "0b");

		public static ulong ParseOctal(string text) => Parse(text, 3, null);

		/// <summary>Reads hexadecimal digits, with or without a "0x" before them.</summary>
		public static ulong ParseHex(string text) => Parse(text, 4, "0x");
	}
}
