using System.Text;

namespace VisualGDBExpressions
{
	/// <summary>
	/// The value of an expression: a number, a text shown as given, or a compound value shown by
	/// its children.
	/// </summary>
	public abstract class ExpressionValue
	{
		public class Integral : ExpressionValue
		{
			public readonly ulong Value;

			public Integral(ulong value)
			{
				Value = value;
			}

			public override string ToString() => Value.ToString();
		}

		public class Custom : ExpressionValue
		{
			public readonly string Text;

			public Custom(string text)
			{
				Text = text;
			}

			public override string ToString() => Text;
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
