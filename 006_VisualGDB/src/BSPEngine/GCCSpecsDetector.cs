using System.Collections.Generic;

namespace BSPEngine
{
	/// <summary>
	/// Finds out what a GCC-compatible compiler builds in: it runs the compiler on empty input in
	/// preprocess-only verbose mode ("-x c++ -E -dM -v -") and reads the include directories it
	/// searches and the macros it predefines from the output.
	/// </summary>
	public static class GCCSpecsDetector
	{
		/// <summary>
		/// The specs for the language ("c" or "c++"); additionalArguments, when given, are passed
		/// after the standard ones. Null when the compiler could not be run.
		/// </summary>
		public static RawGCCSpecs DetectSpecs(RunGCCWithEmptyInput runGCC, string language, string additionalArguments = null)
		{
			string arguments = "-x " + language + " -E -dM -v -";
			if (!string.IsNullOrEmpty(additionalArguments))
				arguments += " " + additionalArguments;

			string[] lines = runGCC(arguments);
			if (lines == null)
				return null;
			return ParseOutput(lines);
		}

		/// <summary>
		/// Reads the lines between "#include ... search starts here:" and "End of search list." as
		/// include directories (a "(framework directory)" note is dropped) and every "#define NAME
		/// VALUE" line as a macro.
		/// </summary>
		public static RawGCCSpecs ParseOutput(IEnumerable<string> lines)
		{
			var specs = new RawGCCSpecs();
			bool inIncludes = false;
			foreach (var rawLine in lines)
			{
				if (rawLine == null)
					continue;
				string line = rawLine.TrimEnd('\r');
				if (line.StartsWith("#include <...> search starts here:") || line.StartsWith("#include \"...\" search starts here:"))
					inIncludes = true;
				else if (line.StartsWith("End of search list."))
					inIncludes = false;
				else if (inIncludes && line.StartsWith(" "))
				{
					string dir = line.Trim();
					const string frameworkNote = " (framework directory)";
					if (dir.EndsWith(frameworkNote))
						dir = dir.Substring(0, dir.Length - frameworkNote.Length);
					if (!specs.RawIncludeDirs.Contains(dir))
						specs.RawIncludeDirs.Add(dir);
				}
				else if (line.StartsWith("#define "))
				{
					string definition = line.Substring(8);
					int space = definition.IndexOf(' ');
					if (space < 0)
						specs.PreprocessorMacros.Add(new PreprocessorMacro { Key = definition });
					else
						specs.PreprocessorMacros.Add(new PreprocessorMacro { Key = definition.Substring(0, space), Value = definition.Substring(space + 1) });
				}
			}
			return specs;
		}
	}
}
