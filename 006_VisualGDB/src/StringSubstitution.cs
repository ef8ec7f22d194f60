/*
 * Replaces placeholders such as $(name) or ${name} with values from a resolver function or a
 * dictionary. Each Delimiters value holds a regex made of the escaped open text, a captured name
 * and the escaped close text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

public static class StringSubstitution
{
	public struct Delimiters
	{
		public readonly string Open;
		public readonly string Close;
		public readonly Regex Pattern;

		public Delimiters(string open, string close, string namePattern = null)
		{
			Open = open;
			Close = close;
			if(namePattern == null)
				namePattern = "[a-zA-Z0-9_\\-\\.]+";
			Pattern = new Regex(Regex.Escape(open) + "(" + namePattern + ")" + Regex.Escape(close));
		}
	}

	public static readonly Delimiters Braces = new Delimiters("{", "}");
	public static readonly Delimiters DollarBraces = new Delimiters("${", "}");
	public static readonly Delimiters Parentheses = new Delimiters("$(", ")");

	public static string Substitute(string str, Delimiters delimiters, Dictionary<string, string> values, HashSet<string> missing = null, string defaultValue = null)
	{
		return Expand(str, delimiters, name =>
		{
			string value;
			if(values.TryGetValue(name, out value))
				return value;
			missing?.Add(name);
			return defaultValue;
		});
	}

	public static string Expand(string str, Delimiters delimiters, Func<string, string> resolver)
	{
		// Returns the input itself for null, empty or placeholder-free strings.
		if(string.IsNullOrEmpty(str) || str.IndexOf(delimiters.Open) == -1)
			return str;

		int pos = 0;
		StringBuilder result = new StringBuilder();
		foreach(Match m in delimiters.Pattern.Matches(str))
		{
			string name = m.Groups[1].ToString();
			string value = resolver?.Invoke(name);
			// A null value leaves the placeholder untouched, since pos is not advanced and the
			// placeholder is copied with the following text. Example: "$(A)/$(B)" with A=x gives
			// "x/$(B)", and Substitute adds B to missing.
			if(value != null)
			{
				int start = m.Groups[0].Index;
				result.Append(str.Substring(pos, start - pos));
				result.Append(value);
				pos = start + m.Groups[0].Length;
			}
		}
		if(pos < str.Length)
			result.Append(str.Substring(pos));
		return result.ToString();
	}
}
