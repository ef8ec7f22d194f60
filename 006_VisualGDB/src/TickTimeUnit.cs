/*
 * Formats tick counts for display, in a full or a short form; the two static instances supply
 * these forms.
 */
using System;
using VisualGDB.Backend.AdvancedAnalysis;

public class TickTimeUnit : IRealTimeTimeUnit
{
	public bool shortForm;

	public string SelectableName => shortForm ? "Ticks (short)" : "Ticks (full)";

	/// <summary>
	/// Counts trailing decimal zeros, so 12000 gives 3; 0 returns 0 at once, because the loop would
	/// not end for it.
	/// </summary>
	public static int CountTrailingZeros(long value)
	{
		if (value == 0)
			return 0;

		int count = 0;
		while (value % 10 == 0)
		{
			value /= 10;
			count++;
		}
		return count;
	}

	public string FormatValue(long value)
	{
		char[] suffixes = new char[] { 'K', 'M', 'G' };
		// Exact multiples of a thousand get a suffix: 5000000 has six trailing zeros, so thousands
		// is 2 and the text is 5M ticks. With four or more groups the suffix index is out of
		// range, and the catch falls through to the forms below.
		int thousands = CountTrailingZeros(value) / 3;

		if (thousands > 0)
		{
			try
			{
				return string.Format("{0}{1} ticks", value / Math.Pow(10, thousands * 3), suffixes[thousands - 1]);
			}
			catch
			{
			}
		}

		// The short form divides by 1000, truncating, until the result is below 10000: 123456789
		// becomes 123456 and then 123, giving 123M ticks.
		if (shortForm && value >= 10000)
		{
			long scaled = value;
			foreach (char suffix in suffixes)
			{
				scaled /= 1000;
				if (scaled < 10000)
					return string.Format("{0}{1} ticks", scaled, suffix);
			}
		}

		return string.Format("{0} ticks", value);
	}

	public static TickTimeUnit ShortTicks = new TickTimeUnit { shortForm = true };
	public static TickTimeUnit FullTicks = new TickTimeUnit { shortForm = false };
}
