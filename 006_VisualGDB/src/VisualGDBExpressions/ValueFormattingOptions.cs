namespace VisualGDBExpressions
{
	/// <summary>
	/// How a value is shown in the debug views: the radix of numbers, whether 8-bit escapes in
	/// strings become characters, whether a hex number also shows its decimal value, and the
	/// separator put between digit groups.
	/// </summary>
	public class ValueFormattingOptions
	{
		public readonly int Radix;
		public readonly bool Unescape8BitChars;
		public readonly bool ShowHexAndDecValues;
		public readonly string GroupSeparator;

		public ValueFormattingOptions(int radix, bool unescape8BitChars, bool showHexAndDecValues, string groupSeparator)
		{
			Radix = radix;
			Unescape8BitChars = unescape8BitChars;
			ShowHexAndDecValues = showHexAndDecValues;
			GroupSeparator = groupSeparator;
		}
	}
}
