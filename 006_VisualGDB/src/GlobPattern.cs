/*
 * Turns wildcard masks into anchored Regex objects: metacharacters are escaped, * and ? become .*
 * and ., and semicolon-separated masks become alternatives. ParseFilter strips a leading '-'
 * (which clears the strict flag) and surrounding quotes before calling ToGlobRegex, and returns no
 * regex for empty input.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Converts wildcard masks into regular expressions.
/// </summary>
public static class GlobPattern
{
	public static Regex ToGlobRegex(string str, bool ignoreCase = false, bool orSeparatedBySemicolons = false)
	{
		string metachars = "\\/[]().{}-+";
		// Backslash comes first in the list so the backslashes added for later characters are not
		// escaped again, and the wildcard replacements run afterwards so their dots stay
		// unescaped.
		for(int i = 0; i < metachars.Length; i++)
			str = str.Replace(metachars.Substring(i, 1), "\\" + metachars.Substring(i, 1));

		str = str.Replace("*", ".*");
		str = str.Replace("?", ".");
		StringBuilder result = new StringBuilder();
		if(orSeparatedBySemicolons)
			result.Append("(^|.*/)(");
		else
			result.Append("^(");
		bool first = true;
		foreach(string s in str.Split(';'))
		{
			if(first)
				first = false;
			else
				result.Append("|");
			result.Append(s);
		}
		result.Append(")$");
		if(ignoreCase)
			return new Regex(result.ToString(), RegexOptions.IgnoreCase);
		else
			return new Regex(result.ToString());
	}

	public static GlobCompileResult ParseFilter(string str, bool ignoreCase = false)
	{
		if(string.IsNullOrEmpty(str) || str == "-" || str == "-\"\"")
			return new GlobCompileResult(null, false);
		bool strict = true;
		if(str.StartsWith("-"))
		{
			strict = false;
			str = str.Substring(1);
		}
		if(str.Length >= 2 && str.StartsWith("\"") && str.EndsWith("\""))
			str = str.Substring(1, str.Length - 2);
		return new GlobCompileResult(ToGlobRegex(str, ignoreCase), strict);
	}
}
