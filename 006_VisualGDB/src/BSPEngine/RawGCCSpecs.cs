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
	}
}
