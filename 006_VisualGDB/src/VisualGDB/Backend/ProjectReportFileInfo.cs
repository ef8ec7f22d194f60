namespace VisualGDB.Backend
{
	/// <summary>
	/// A report file a project produced (a profiling or tracing report): where it is, its kind,
	/// and the title to show, if any; without a title the file name is shown.
	/// </summary>
	public class ProjectReportFileInfo
	{
		public string FullPath;
		public ProjectReportType Type;
		public string Title;
	}
}
