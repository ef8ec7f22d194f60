namespace GalleRio.CppEngine
{
	/// <summary>
	/// A found directory with the names of the missing headers that it provides.
	/// </summary>
	public class DiscoveredIncludePath : DiscoveredHeaderDirectoryEntry
	{
		public AutoDiscoveredDirectory Directory { get; }

		public DiscoveredIncludePath(AutoDiscoveredDirectory directory, string[] discoveredFiles)
		{
			Directory = directory;
			DiscoveredFiles = discoveredFiles;
		}
	}
}
