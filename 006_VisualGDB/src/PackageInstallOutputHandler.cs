using System.Text.RegularExpressions;

/// <summary>
/// Reads the progress of an apt-get run in a terminal from its output: dpkg's progress line
/// ("Progress: [ 45%]") gives the share done. Other output reports no progress.
/// </summary>
internal class PackageInstallOutputHandler : IDescriptorFactory
{
	static readonly Regex ProgressLine = new Regex(@"Progress:\s*\[\s*([0-9]+)%\]");

	public ProgressInfo2 Create(string text)
	{
		if (text == null)
			return null;
		MatchCollection matches = ProgressLine.Matches(text);
		if (matches.Count == 0)
			return null;
		int percent = int.Parse(matches[matches.Count - 1].Groups[1].Value);
		return new ProgressInfo2 { Progress = percent / 100.0 };
	}
}
