using System;
using System.Collections.Generic;

/// <summary>
/// String orderings that the project tree and file lists sort names with. They compare runs of
/// digits by their numeric value, so "file2" comes before "file10", as a file browser lists them.
/// </summary>
public static class ComparerFactory
{
	/// <summary>Natural order, with letters compared exactly (ordinal) outside digit runs.</summary>
	public static readonly IComparer<string> Default = new NaturalComparer(false);

	/// <summary>Natural order of file names, ignoring case.</summary>
	public static readonly IComparer<string> FileNameComparer = new NaturalComparer(true);

	sealed class NaturalComparer : IComparer<string>
	{
		readonly bool _IgnoreCase;

		public NaturalComparer(bool ignoreCase)
		{
			_IgnoreCase = ignoreCase;
		}

		public int Compare(string x, string y)
		{
			if (ReferenceEquals(x, y))
				return 0;
			if (x == null)
				return -1;
			if (y == null)
				return 1;

			int i = 0, j = 0;
			while (i < x.Length && j < y.Length)
			{
				if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
				{
					int startX = i, startY = j;
					while (i < x.Length && char.IsDigit(x[i]))
						i++;
					while (j < y.Length && char.IsDigit(y[j]))
						j++;
					string numX = x.Substring(startX, i - startX).TrimStart('0');
					string numY = y.Substring(startY, j - startY).TrimStart('0');
					// A longer run of significant digits is the larger number.
					if (numX.Length != numY.Length)
						return numX.Length.CompareTo(numY.Length);
					int byDigits = string.CompareOrdinal(numX, numY);
					if (byDigits != 0)
						return byDigits;
					// Equal values: fewer leading zeros first ("1" before "01").
					int byLength = (i - startX).CompareTo(j - startY);
					if (byLength != 0)
						return byLength;
					continue;
				}

				char cx = x[i], cy = y[j];
				if (_IgnoreCase)
				{
					cx = char.ToUpperInvariant(cx);
					cy = char.ToUpperInvariant(cy);
				}
				if (cx != cy)
					return cx.CompareTo(cy);
				i++;
				j++;
			}
			return (x.Length - i).CompareTo(y.Length - j);
		}
	}
}
