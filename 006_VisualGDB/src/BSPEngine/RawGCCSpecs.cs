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
		/// The library search directories the compiler driver reports (its LIBRARY_PATH).
		/// </summary>
		public List<string> RawLibraryPaths = new List<string>();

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

		public RawGCCSpecs()
		{
		}

		/// <summary>
		/// A copy of other (empty specs when other is null) that can be changed without changing
		/// other.
		/// </summary>
		public RawGCCSpecs(RawGCCSpecs other)
		{
			if (other == null)
				return;
			RawIncludeDirs.AddRange(other.RawIncludeDirs ?? new List<string>());
			ForcedIncludeFiles.AddRange(other.ForcedIncludeFiles ?? new List<string>());
			RawLibraryPaths.AddRange(other.RawLibraryPaths ?? new List<string>());
			foreach (var macro in other.PreprocessorMacros ?? new List<PreprocessorMacro>())
				PreprocessorMacros.Add(new PreprocessorMacro { Key = macro.Key, Value = macro.Value });
		}

		/// <summary>
		/// Adds the include directories and macros that the flags set explicitly, as if the
		/// compiler reported them: a directory starting with '=' is under the sysroot (when one is
		/// given), and a macro given again replaces the earlier value.
		/// </summary>
		public void ImportExplicitIncludesAndDefines(ToolFlags flags, string sysroot)
		{
			if (flags == null)
				return;
			foreach (var dir in flags.IncludeDirectories ?? new string[0])
			{
				if (string.IsNullOrEmpty(dir))
					continue;
				string effective = dir.StartsWith("=") && sysroot != null ? sysroot.TrimEnd('/', '\\') + "/" + dir.Substring(1).TrimStart('/', '\\') : dir;
				if (!RawIncludeDirs.Contains(effective))
					RawIncludeDirs.Add(effective);
			}
			foreach (var text in flags.PreprocessorMacros ?? new string[0])
			{
				if (string.IsNullOrEmpty(text))
					continue;
				var macro = PreprocessorMacro.FromAEqualsBForm(text, true);
				PreprocessorMacros.RemoveAll(m => m.Key == macro.Key);
				PreprocessorMacros.Add(macro);
			}
		}
	}
}
