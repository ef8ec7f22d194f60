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
		/// <summary>Headers are also looked for under the project's own directory.</summary>
		public bool SearchInProjectDir;
		/// <summary>Directories searched in addition to the project's (null for none).</summary>
		public string[] ExtraSearchDirs;
		/// <summary>Headers are also looked for beside the project's sources.</summary>
		public bool SearchInSourceDirs;
		/// <summary>The subdirectories of the include directories are searched as well.</summary>
		public bool SearchInIncludeSubdirs;
	}
}
