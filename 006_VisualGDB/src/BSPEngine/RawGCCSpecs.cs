using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// What a compiler reports about itself: its include directories as it prints them, the files
	/// it includes first and the macros it defines.
	/// </summary>
	public class RawGCCSpecs
	{
		public List<string> RawIncludeDirs = new List<string>();
		public List<string> ForcedIncludeFiles = new List<string>();
		public List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();

		/// <summary>
		/// Adds include directories (as the project names them, e.g. relative to it) after the
		/// compiler's own, each once; null lists and empty entries are skipped.
		/// </summary>
		public void AppendRelativeIncludeDirsFromList(IEnumerable<string> directories)
		{
			if (directories == null)
				return;
			foreach (var dir in directories)
				if (!string.IsNullOrEmpty(dir) && !RawIncludeDirs.Contains(dir))
					RawIncludeDirs.Add(dir);
		}
	}
}
