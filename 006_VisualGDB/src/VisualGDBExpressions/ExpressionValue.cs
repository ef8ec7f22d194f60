using System.Text;

namespace VisualGDBExpressions
{
	/// <summary>
	/// The value of an expression: a number, a text shown as given, or a compound value shown by
	/// its children.
	/// </summary>
	public abstract class ExpressionValue
	{
		public virtual string ToString(ValueFormattingOptions options) => ToString();

		/// <summary>
		/// The IDE's own property object (an IDebugProperty3) that a value made by an extension
		/// carries, so object IDs and custom viewers of the watch go to it; null for values read from
		/// the debugger.
		/// </summary>
		public object VSPropertyObject { get; set; }

		public class Integral : ExpressionValue
		{
			public readonly ulong Value;

			/// <summary>
			/// What the debugger printed after the number, as in " &lt;main+4&gt;" or " \"text\""; null
			/// when nothing followed it.
			/// </summary>
			public string Suffix;

			public Integral(ulong value)
			{
				Value = value;
			}

			public override string ToString() => Value.ToString();

			/// <summary>
			/// Radix 16 gives "0x" and hex digits, followed by the decimal value in brackets when
			/// ShowHexAndDecValues is set; any other radix gives decimal digits.
			/// </summary>
			public override string ToString(ValueFormattingOptions options)
			{
				string dec = InsertGroupSeparator(Value.ToString(), 10, options.GroupSeparator);
				if (options.Radix != 16)
					return dec;
				string hex = InsertGroupSeparator("0x" + Value.ToString("x"), 16, options.GroupSeparator);
				return options.ShowHexAndDecValues ? hex + " (" + dec + ")" : hex;
			}
		}

		public class Custom : ExpressionValue
		{
			public readonly string Text;

			public Custom(string text)
			{
				Text = text;
			}

			public override string ToString() => Text;

			/// <summary>
			/// With Unescape8BitChars, runs of octal escapes of bytes 0x80 and above (as in
			/// "\303\251") are read as UTF-8 and shown as the characters they make.
			/// </summary>
			public override string ToString(ValueFormattingOptions options)
			{
				if (!options.Unescape8BitChars)
					return Text;
				return System.Text.RegularExpressions.Regex.Replace(Text, @"(\\[2-3][0-7]{2})+", m =>
				{
					var bytes = new byte[m.Length / 4];
					for (int i = 0; i < bytes.Length; i++)
						bytes[i] = System.Convert.ToByte(m.Value.Substring(i * 4 + 1, 3), 8);
					return Encoding.UTF8.GetString(bytes);
				});
			}
		}

		/// <summary>
		/// A structure or array; Text is the summary the debugger gave for it.
		/// </summary>
		public class Composite : ExpressionValue
		{
			public readonly string Text;

			public Composite(string text)
			{
				Text = text;
			}

			public override string ToString() => Text;
		}

		/// <summary>
		/// Puts the separator between groups of digits, counted from the right: groups of 4 for hex
		/// and binary, 3 for other radixes. A "0x" prefix stays in front; an empty separator leaves
		/// the text as it is.
		/// </summary>
		public static string InsertGroupSeparator(string value, int radix, string separator)
		{
			if (string.IsNullOrEmpty(separator) || string.IsNullOrEmpty(value))
				return value;
			string prefix = "";
			string digits = value;
			if (digits.StartsWith("0x") || digits.StartsWith("0X"))
			{
				prefix = digits.Substring(0, 2);
				digits = digits.Substring(2);
			}
			int group = radix == 16 || radix == 2 ? 4 : 3;
			var sb = new StringBuilder();
			for (int i = 0; i < digits.Length; i++)
			{
				if (i > 0 && (digits.Length - i) % group == 0)
					sb.Append(separator);
				sb.Append(digits[i]);
			}
			return prefix + sb;
		}
	}
}
