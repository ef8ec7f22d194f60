namespace GalleRio.CppEngine
{
	/// <summary>
	/// A directory found by header discovery: where it was found, and the form in which it is
	/// written into the build settings (for example relative to the project).
	/// </summary>
	public class AutoDiscoveredDirectory
	{
		public string OriginalDirectory { get; set; }
		public string BuildPath { get; set; }
	}
}
