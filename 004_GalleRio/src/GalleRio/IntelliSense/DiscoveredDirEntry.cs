namespace GalleRio.IntelliSense
{
	/// <summary>
	/// A directory found by header discovery, shown in the list of found directories.
	/// </summary>
	public class DiscoveredDirEntry
	{
		public string DirPath { get; set; }
	}
}
