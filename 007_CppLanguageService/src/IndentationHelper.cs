internal static partial class IndentationHelper
{
	/// <summary>
	/// Returns the run of leading tabs and spaces; a null line gives "" and an all-blank line is
	/// returned whole.
	/// </summary>
	public static string LeadingWhitespace(string line)
	{
		if (line == null)
			return "";

		for (int i = 0; i < line.Length; i++)
		{
			if (line[i] != '\t' && line[i] != ' ')
				return line.Substring(0, i);
		}
		return line;
	}

	/// <summary>
	/// Adds one level: a single tab, or size spaces.
	/// </summary>
	internal static void ApplyIndent(ref string line, int size, bool tabs)
	{
		if (tabs)
			line = "\t" + line;
		else
			line = new string(' ', size) + line;
	}

	/// <summary>
	/// Carries an edit from one template line over to another line: the line's indent relative to
	/// originalLineTemplate is moved onto replacedLineTemplate. The prefix and suffix cases reuse
	/// text directly before falling back to counting columns.
	/// </summary>
	internal static string ConvertIndent(string originalLineTemplate, string originalLine, string replacedLineTemplate, int tabSize, bool tabs)
	{
		if (originalLineTemplate == originalLine)
			return replacedLineTemplate;

		if (originalLineTemplate == replacedLineTemplate)
			return originalLine;

		if (originalLine.StartsWith(originalLineTemplate))
			return replacedLineTemplate + originalLine.Substring(originalLineTemplate.Length);

		if (originalLineTemplate.StartsWith(originalLine)) //Original line is shorter than the template
		{
			var ext = originalLineTemplate.Substring(originalLine.Length);
			if (replacedLineTemplate.EndsWith(ext))
				return replacedLineTemplate.Substring(0, replacedLineTemplate.Length - ext.Length);

		}



		if (originalLineTemplate.EndsWith(originalLine)) //Template ends with the original line: we need to change everything preceding it
		{
			var pref = originalLineTemplate.Substring(0, originalLineTemplate.Length - originalLine.Length);
			if (replacedLineTemplate.StartsWith(pref))
				return replacedLineTemplate.Substring(pref.Length);
		}

		//Actually modify the indent
		var originalIndent = GetIndentLength(originalLineTemplate, tabSize);
		var originalLen = GetIndentLength(originalLine, tabSize) - originalIndent;
		var replacedLen = GetIndentLength(replacedLineTemplate, tabSize) + originalLen;
		if (replacedLen < 0)
			replacedLen = 0;

		if (tabs)
			return new string('\t', replacedLen / tabSize) + new string(' ', replacedLen % tabSize);
		else
			return new string(' ', replacedLen);
	}

	/// <summary>
	/// Counts columns up to the first other character; a tab jumps to the next tab stop, so " \t"
	/// gives 4 and "\t  " gives 6.
	/// </summary>
	private static int GetIndentLength(string indent, int tabSize)
	{
		var l = 0;
		foreach (var ch in indent)
		{
			if (ch == ' ')
				l++;
			else if (ch == '\t')
				l = (l / tabSize) * tabSize + tabSize;
			else
				break;
		}
		return l;
	}
}
