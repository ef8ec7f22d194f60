using System.Text.RegularExpressions;

/// <summary>
/// Reads the progress of a yum or dnf run from its output: each transaction line ends with the
/// step count ("Installing : gcc-8.5.0-4.el8.x86_64   3/12"), which gives the share done, and
/// "Complete!" ends the run. Other output reports no progress.
/// </summary>
internal class DefaultProcessCallback : IDescriptorFactory
{
	static readonly Regex StepLine = new Regex(@"^\s*[A-Za-z][A-Za-z ]*\s*:.*\s([0-9]+)/([0-9]+)\s*$", RegexOptions.Multiline);

	public ProgressInfo2 Create(string text)
	{
		if (text == null)
			return null;
		if (Regex.IsMatch(text, @"^Complete!\s*$", RegexOptions.Multiline))
			return new ProgressInfo2 { IsCompleted = true };

		MatchCollection steps = StepLine.Matches(text);
		if (steps.Count == 0)
			return null;
		// A piece of output may hold several lines; the last step in it is the current one.
		Match last = steps[steps.Count - 1];
		int done = int.Parse(last.Groups[1].Value), total = int.Parse(last.Groups[2].Value);
		if (total <= 0)
			return null;
		return new ProgressInfo2 { Progress = (double)done / total };
	}
}
