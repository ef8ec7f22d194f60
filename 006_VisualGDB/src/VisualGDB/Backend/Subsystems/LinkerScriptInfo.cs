namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// Location of a linker script and its search path.
	/// </summary>
	public struct LinkerScriptInfo
	{
		public string Path;
		public string[] SearchPath;
		public LinkerScriptInfo(string linkerScript, string[] searchPath = null)
		{
			Path = linkerScript;
			SearchPath = searchPath;
		}
		/// <summary>
		/// Only the path is checked; SearchPath may be null on a valid script.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(Path);
	}
}
