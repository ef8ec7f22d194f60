using System;
using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// Finds out what a GCC-compatible compiler uses without being told: the include directories
	/// it searches and the macros it predefines, by preprocessing empty input with -dM -v.
	/// </summary>
	public static class GCCSpecsDetector
	{
		/// <summary>
		/// Runs the compiler through <paramref name="runCompiler"/> on empty input for the given
		/// language ("c" or "c++"), with any additional arguments, and reads its output: the
		/// directories between "#include &lt;...&gt; search starts here:" and "End of search list."
		/// and the "#define" lines. Returns null when the compiler could not be run.
		/// </summary>
		public static RawGCCSpecs DetectSpecs(RunGCCWithEmptyInput runCompiler, string language, string additionalArguments = null)
		{
			string arguments = "-x " + language + " -E -dM -v";
			if (!string.IsNullOrEmpty(additionalArguments))
				arguments += " " + additionalArguments;
			string[] lines = runCompiler(arguments + " -");
			if (lines == null)
				return null;

			var specs = new RawGCCSpecs();
			bool inIncludes = false;
			foreach (var rawLine in lines)
			{
				string line = rawLine?.TrimEnd('\r') ?? "";
				if (line.StartsWith("#include <...> search starts here:") || line.StartsWith("#include \"...\" search starts here:"))
					inIncludes = true;
				else if (line.StartsWith("End of search list."))
					inIncludes = false;
				else if (inIncludes && line.StartsWith(" "))
				{
					// Framework directories (macOS) are marked with a suffix that is not part of the path.
					string dir = line.Trim();
					const string frameworkSuffix = " (framework directory)";
					if (dir.EndsWith(frameworkSuffix))
						dir = dir.Substring(0, dir.Length - frameworkSuffix.Length);
					if (!specs.RawIncludeDirs.Contains(dir))
						specs.RawIncludeDirs.Add(dir);
				}
				else if (line.StartsWith("#define "))
				{
					string def = line.Substring(8);
					int space = def.IndexOf(' ');
					specs.PreprocessorMacros.Add(space < 0 ? new PreprocessorMacro { Key = def } : new PreprocessorMacro { Key = def.Substring(0, space), Value = def.Substring(space + 1) });
				}
			}
			return specs;
		}
	}
}
