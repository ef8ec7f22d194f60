using System.Collections.Generic;
using System.Text;

namespace VisualGDB.LinuxKernel
{
	/// <summary>
	/// The IntelliSense index of a kernel source tree.
	/// </summary>
	public class JalsaVioIndex
	{
		/// <summary>
		/// What a scan of the kernel sources found for IntelliSense; kept with the kernel release
		/// while it is loaded and not saved with it: the architecture the sources are indexed for,
		/// their include directories (architecture-specific ones first), the headers every file
		/// includes first and the macros a kernel build defines.
		/// </summary>
		public class ScanResult
		{
			/// <summary>The directory under arch/ the sources are indexed for ("x86", "arm64"...).</summary>
			public string Architecture;
			/// <summary>The root of the scanned source tree.</summary>
			public string SourceDirectory;
			public List<string> IncludeDirectories = new List<string>();
			public List<string> ForcedIncludes = new List<string>();
			public List<string> PreprocessorMacros = new List<string>();

			/// <summary>
			/// The scan as compiler flags, one a line: "-I&lt;dir&gt;" for each include directory,
			/// "-include &lt;file&gt;" for each forced include and "-D&lt;macro&gt;" for each macro.
			/// </summary>
			public string ToSenseFile()
			{
				var sb = new StringBuilder();
				foreach (var dir in IncludeDirectories)
					sb.Append("-I").AppendLine(dir);
				foreach (var file in ForcedIncludes)
					sb.Append("-include ").AppendLine(file);
				foreach (var macro in PreprocessorMacros)
					sb.Append("-D").AppendLine(macro);
				return sb.ToString();
			}

			public override string ToString() => (Architecture ?? "?") + ": " + IncludeDirectories.Count + " include directories";
		}
	}
}
