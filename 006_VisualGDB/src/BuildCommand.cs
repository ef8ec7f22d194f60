using System;

/// <summary>
/// One line of the build log as the log shows it: its text, its severity (Manual for errors,
/// Always for warnings, Auto otherwise) and the part of the text that links to a source location.
/// </summary>
[Serializable]
public struct BuildCommand
{
	public string Text;
	public UpdateMode Defaults;
	/// <summary>
	/// The link covers Location up to but not including Location + HyperlinkLength.
	/// </summary>
	public int Location;
	public int HyperlinkLength;
	public SourceLocation4 UrlApproxPoint;

	public BuildCommand(string text, UpdateMode severity, SourceLocation4 location)
	{
		Text = text;
		Defaults = severity;
		UrlApproxPoint = location;
		Location = 0;
		HyperlinkLength = 0;
	}

	/// <summary>
	/// The link spans groupCount regex groups starting at firstGroup (e.g. the file and line
	/// groups); groups that took no part in the match are left out.
	/// </summary>
	public BuildCommand(string text, UpdateMode severity, SourceLocation4 location, MatchGroup[] groups, int firstGroup, int groupCount)
		: this(text, severity, location)
	{
		int start = -1, end = -1;
		for (int i = firstGroup; i < firstGroup + groupCount && i < groups.Length; i++)
		{
			if (groups[i].Length == 0)
				continue;
			if (start < 0)
				start = groups[i].Index;
			end = groups[i].Index + groups[i].Length;
		}
		if (start >= 0 && location.IsValid)
		{
			Location = start;
			HyperlinkLength = end - start;
		}
	}

	public string ToOneLineString()
	{
		if (HyperlinkLength == 0)
			return string.Format("[{0}] {1}", Defaults, Text);
		return string.Format("[{0}] {1} [{2}..{3} -> {4}]", Defaults, Text, Location, Location + HyperlinkLength, UrlApproxPoint);
	}

	public override string ToString()
	{
		return Text;
	}
}
