/// <summary>
/// A progress source that also reports source-tagged messages and status text.
/// </summary>
public interface IBuildProgressReporter : IProgressSource, BuildConfigurationSet
{
	void ReportMessage(string source, string message);
	void ReportStatus(string status);
}
