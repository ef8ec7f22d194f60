using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// Compiler and linker flags as a BSP, an MCU or a project states them. Lists are kept as
	/// separate items; the Effective* members build the command-line form.
	/// </summary>
	public class ToolFlags
	{
		/// <summary>
		/// The parts GetEffectiveLDFLAGS puts together; callers leave parts out by clearing bits.
		/// </summary>
		[Flags]
		public enum LDFlagComponent
		{
			LinkerScript = 1,
			LDFLAGS = 2,
			LibraryDirectories = 4,
			Libraries = 8,
			LinkerInputs = 16,
			All = -1,
		}

		public string[] PreprocessorMacros;
		public string[] IncludeDirectories;
		public string[] AdditionalLibraryDirectories;
		public string[] AdditionalLibraries;
		public string[] AdditionalLinkerInputs;
		public string CFLAGS;
		public string CXXFLAGS;
		public string ASFLAGS;
		public string LDFLAGS;
		public string COMMONFLAGS;
		public string LinkerScript;
		public bool EnableLinkerGroups;

		static readonly System.Text.RegularExpressions.Regex LinkerScriptArgumentInLDFLAGS = new System.Text.RegularExpressions.Regex("(^| )-T *(\"[^\"]+\"|[^ ]+)");

		/// <summary>
		/// The linker script that LDFLAGS names with -T when LinkerScript itself is empty; null when
		/// LDFLAGS names none.
		/// </summary>
		[XmlIgnore]
		public string ImplicitLinkerScript
		{
			get
			{
				var m = LDFLAGS == null ? null : LinkerScriptArgumentInLDFLAGS.Match(LDFLAGS);
				return m?.Success == true ? m.Groups[2].Value.Trim('"') : null;
			}
		}

		/// <summary>
		/// Each call gives a new object, so callers may change it freely. Linker groups are on by
		/// default so that libraries may refer to each other in any order.
		/// </summary>
		public static ToolFlags Default => new ToolFlags { EnableLinkerGroups = true };

		/// <summary>
		/// Lists are appended, text flags joined with a space; other's linker script wins when it has
		/// one. The result is a new object; null other gives a copy.
		/// </summary>
		public ToolFlags Merge(ToolFlags other)
		{
			var result = (ToolFlags)MemberwiseClone();
			if (other == null)
				return result;
			result.PreprocessorMacros = LoadedBSP.Combine(PreprocessorMacros, other.PreprocessorMacros);
			result.IncludeDirectories = LoadedBSP.Combine(IncludeDirectories, other.IncludeDirectories);
			result.AdditionalLibraryDirectories = LoadedBSP.Combine(AdditionalLibraryDirectories, other.AdditionalLibraryDirectories);
			result.AdditionalLibraries = LoadedBSP.Combine(AdditionalLibraries, other.AdditionalLibraries);
			result.AdditionalLinkerInputs = LoadedBSP.Combine(AdditionalLinkerInputs, other.AdditionalLinkerInputs);
			result.CFLAGS = LoadedBSP.Combine(CFLAGS, other.CFLAGS, " ");
			result.CXXFLAGS = LoadedBSP.Combine(CXXFLAGS, other.CXXFLAGS, " ");
			result.ASFLAGS = LoadedBSP.Combine(ASFLAGS, other.ASFLAGS, " ");
			result.LDFLAGS = LoadedBSP.Combine(LDFLAGS, other.LDFLAGS, " ");
			result.COMMONFLAGS = LoadedBSP.Combine(COMMONFLAGS, other.COMMONFLAGS, " ");
			if (!string.IsNullOrEmpty(other.LinkerScript))
				result.LinkerScript = other.LinkerScript;
			result.EnableLinkerGroups = EnableLinkerGroups || other.EnableLinkerGroups;
			return result;
		}

		static string Quote(string s) => s.Contains(" ") && !s.StartsWith("\"") ? "\"" + s + "\"" : s;

		static string Join(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p)).ToArray());

		/// <summary>
		/// COMMONFLAGS, then the language flags, then -I and -D for the include directories and macros.
		/// </summary>
		public string GetEffectiveCFLAGS(bool cplusplus)
		{
			return Join(COMMONFLAGS, cplusplus ? CXXFLAGS : CFLAGS,
				string.Join(" ", (IncludeDirectories ?? new string[0]).Select(d => "-I" + Quote(d)).ToArray()),
				string.Join(" ", (PreprocessorMacros ?? new string[0]).Select(m => "-D" + Quote(m)).ToArray()));
		}

		[XmlIgnore]
		public string EffectiveCXXFLAGS => GetEffectiveCFLAGS(true);

		public string GetEffectiveLDFLAGS(LDFlagComponent components = LDFlagComponent.All)
		{
			var parts = new List<string>();
			if ((components & LDFlagComponent.LDFLAGS) != 0)
				parts.Add(LDFLAGS);
			if ((components & LDFlagComponent.LinkerScript) != 0 && !string.IsNullOrEmpty(LinkerScript))
				parts.Add("-T" + Quote(LinkerScript));
			if ((components & LDFlagComponent.LibraryDirectories) != 0)
				parts.AddRange((AdditionalLibraryDirectories ?? new string[0]).Select(d => "-L" + Quote(d)));
			if ((components & LDFlagComponent.LinkerInputs) != 0)
				parts.AddRange((AdditionalLinkerInputs ?? new string[0]).Select(Quote));
			if ((components & LDFlagComponent.Libraries) != 0)
				parts.AddRange((AdditionalLibraries ?? new string[0]).Select(l => "-l" + l));
			return Join(parts.ToArray());
		}

		[XmlIgnore]
		public string EffectiveLDFLAGS => GetEffectiveLDFLAGS();

		/// <summary>
		/// Writes the flags as the variables of a makefile flags file (PREPROCESSOR_MACROS,
		/// INCLUDE_DIRS, LIBRARY_DIRS, LIBRARY_NAMES, ADDITIONAL_LINKER_INPUTS, CFLAGS, CXXFLAGS,
		/// ASFLAGS, LDFLAGS, COMMONFLAGS, LINKER_SCRIPT, START_GROUP, END_GROUP). With
		/// <paramref name="append"/> the values are added to those an earlier file set ("+="),
		/// otherwise they are set (":="); lists are separated by spaces.
		/// </summary>
		public void WriteToMakeFile(System.IO.TextWriter writer, bool append)
		{
			string op = append ? " += " : " := ";
			Action<string, IEnumerable<string>> list = (name, items) => writer.WriteLine(name + op + Join((items ?? new string[0]).ToArray()));
			// A macro holding '|' is quoted, so the shell does not take it for a pipe.
			list("PREPROCESSOR_MACROS", PreprocessorMacros?.Select(m => m != null && m.Contains("|") && !m.Contains("'") ? "'" + m + "'" : m));
			list("INCLUDE_DIRS", IncludeDirectories);
			list("LIBRARY_DIRS", AdditionalLibraryDirectories);
			list("LIBRARY_NAMES", AdditionalLibraries);
			list("ADDITIONAL_LINKER_INPUTS", AdditionalLinkerInputs);
			WriteExtraMakeFileLists(list);
			writer.WriteLine("CFLAGS" + op + (CFLAGS ?? ""));
			writer.WriteLine("CXXFLAGS" + op + (CXXFLAGS ?? ""));
			writer.WriteLine("ASFLAGS" + op + (ASFLAGS ?? ""));
			writer.WriteLine("LDFLAGS" + op + (LDFLAGS ?? ""));
			writer.WriteLine("COMMONFLAGS" + op + (COMMONFLAGS ?? ""));
			if (!append || LinkerScript != null)
				writer.WriteLine("LINKER_SCRIPT := " + (LinkerScript ?? ""));
			writer.WriteLine("START_GROUP := " + StartGroup);
			writer.WriteLine("END_GROUP := " + EndGroup);
		}

		/// <summary>Lists that only derived flag sets have, written by WriteToMakeFile after the linker inputs.</summary>
		protected virtual void WriteExtraMakeFileLists(Action<string, IEnumerable<string>> list)
		{
		}

		[XmlIgnore]
		public virtual string StartGroup => EnableLinkerGroups ? "-Wl,--start-group" : "";

		[XmlIgnore]
		public virtual string EndGroup => EnableLinkerGroups ? "-Wl,--end-group" : "";
	}
}
