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
		/// Adds include directories given by a project (as its flags list them, possibly relative
		/// to the project) after the compiler's own; ones already listed and empty ones are skipped.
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
