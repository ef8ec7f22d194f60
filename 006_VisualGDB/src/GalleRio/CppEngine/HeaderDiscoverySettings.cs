namespace GalleRio.CppEngine
{
	/// <summary>
	/// How a project looks for the headers its sources include, and the headers and directories
	/// the user chose to leave out of the search.
	/// </summary>
	public class HeaderDiscoverySettings
	{
		public HeaderDiscoveryMode Mode;
		public string[] IgnoredHeaders;
		public string[] IgnoredDirs;
	}
}
