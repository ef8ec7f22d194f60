using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Writes the value of a Makefile list variable: the items joined with spaces, or, with a
/// positive item limit, at most that many items a line, the lines joined with a backslash
/// continuation ("a.o b.o \" then a tab-indented "c.o").
/// </summary>
internal static class MakefileFormatter
{
	public static string JoinItems(IEnumerable<string> items, int maxItemsPerLine)
	{
		List<string> list = (items ?? Enumerable.Empty<string>()).ToList();
		if (maxItemsPerLine <= 0 || list.Count <= maxItemsPerLine)
			return string.Join(" ", list);

		StringBuilder result = new StringBuilder();
		for (int i = 0; i < list.Count; i += maxItemsPerLine)
		{
			if (i > 0)
				result.Append(" \\\n\t");
			result.Append(string.Join(" ", list.Skip(i).Take(maxItemsPerLine)));
		}
		return result.ToString();
	}
}
