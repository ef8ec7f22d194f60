using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// The compiler flags of one source file, read from the argument sets of its build command.
	/// Each argument set gives one <see cref="CflagsParseResult"/> with its include paths, forced
	/// includes, macros and other flags. Results are shared through a <see cref="CompileContext"/>,
	/// so files built with the same arguments hold the same result object and a path rewrite done
	/// on it reaches all of them.
	/// </summary>
	public class CflagsParser
	{
		/// <summary>What a path entry is to the compiler.</summary>
		public enum ArgumentKind
		{
			/// <summary>An include directory from -I; whether it is a system directory is left to the caller.</summary>
			Unspecified,
			/// <summary>An include directory known not to be a system one (-iquote).</summary>
			IncludeDirectory,
			/// <summary>A system include directory (-isystem, -idirafter).</summary>
			SystemInclude,
			/// <summary>A file included before the source (-include).</summary>
			ForcedInclude,
		}

		/// <summary>A path argument and its kind. It is a value: change a copy and store it back.</summary>
		public struct CflagsEntry
		{
			public ArgumentKind Kind;

			/// <summary>The path as given, or as rewritten by the caller.</summary>
			public string Path { get; set; }

			/// <summary>Where the path was resolved from, when the caller records it.</summary>
			public object Origin;

			public string Value { get => Path; set => Path = value; }
			public string f { get => Path; set => Path = value; }

			/// <summary>
			/// A copy with another path. With <paramref name="normalize"/>, backslashes become
			/// slashes. A null path stays null, which callers use to drop the entry.
			/// </summary>
			public CflagsEntry WithPath(string path, bool normalize)
			{
				CflagsEntry copy = this;
				copy.Path = normalize ? path?.Replace('\\', '/') : path;
				return copy;
			}

			public CflagsEntry c(string path, bool normalize) => WithPath(path, normalize);

			/// <summary>The entry as a compiler argument, e.g. "-isystem /usr/include".</summary>
			public string ToArgument()
			{
				switch (Kind)
				{
					case ArgumentKind.SystemInclude:
						return "-isystem" + Path;
					case ArgumentKind.ForcedInclude:
						return "-include" + Path;
					case ArgumentKind.IncludeDirectory:
						return "-iquote" + Path;
					default:
						return "-I" + Path;
				}
			}

			public override string ToString() => ToArgument();
		}

		/// <summary>What one argument set says.</summary>
		public class CflagsParseResult
		{
			/// <summary>The arguments of the set joined with single spaces.</summary>
			public string ArgumentText = "";

			/// <summary>Include directories and forced includes, in command-line order.</summary>
			public List<CflagsEntry> Entries { get; set; } = new List<CflagsEntry>();

			/// <summary>Macros from -D, in command-line order.</summary>
			public List<PreprocessorMacro> Macros { get; set; } = new List<PreprocessorMacro>();

			/// <summary>Every other flag the filters kept, with its value when it takes one.</summary>
			public List<string> OtherFlags { get; set; } = new List<string>();

			public List<CflagsEntry> j { get => Entries; set => Entries = value; }
			public string f => ArgumentText;

			/// <summary>The result as compiler arguments: paths first, then macros, then the rest.</summary>
			public IEnumerable<string> ToArguments()
			{
				foreach (CflagsEntry entry in Entries)
				{
					if (entry.Path != null)
					{
						yield return entry.ToArgument();
					}
				}
				foreach (PreprocessorMacro macro in Macros)
				{
					yield return "-D" + macro;
				}
				foreach (string flag in OtherFlags)
				{
					yield return flag;
				}
			}
		}

		/// <summary>
		/// Shares parse results between the files of one build: an argument set already seen
		/// gives the result parsed the first time. <see cref="Results"/> lists each result once.
		/// </summary>
		public class CompileContext : IDisposable
		{
			private readonly Dictionary<string, CflagsParseResult> byText = new Dictionary<string, CflagsParseResult>();

			public readonly List<CflagsParseResult> Results = new List<CflagsParseResult>();

			public List<CflagsParseResult> d => Results;

			internal CflagsParseResult GetOrAdd(string key, Func<CflagsParseResult> parse)
			{
				if (!byText.TryGetValue(key, out CflagsParseResult result))
				{
					result = parse();
					byText[key] = result;
					Results.Add(result);
				}
				return result;
			}

			public void Dispose()
			{
				byText.Clear();
			}
		}

		/// <summary>
		/// Remembers which shared results were already handled, so a result shared by many files
		/// is rewritten only once.
		/// </summary>
		public class CompileRecordSet : IDisposable
		{
			private readonly HashSet<CflagsParseResult> seen = new HashSet<CflagsParseResult>();

			/// <summary>True if <paramref name="result"/> was passed before; records it otherwise.</summary>
			public bool IsAlreadyProcessed(CflagsParseResult result) => !seen.Add(result);

			public void Dispose()
			{
				seen.Clear();
			}
		}

		/// <summary>
		/// Hands out one flag chunk per distinct list of flags, so the many files that share a
		/// result also share its chunk. With <paramref name="synchronized"/> it may be used from
		/// several threads.
		/// </summary>
		public class FlagsCache : IDisposable
		{
			private readonly Dictionary<CompilerFlagChunkForJalsaVio, CompilerFlagChunkForJalsaVio> chunks = new Dictionary<CompilerFlagChunkForJalsaVio, CompilerFlagChunkForJalsaVio>();
			private readonly bool synchronized;

			public FlagsCache(bool synchronized)
			{
				this.synchronized = synchronized;
			}

			public CompilerFlagChunkForJalsaVio GetChunk(IEnumerable<string> flags)
			{
				CompilerFlagChunkForJalsaVio chunk = new CompilerFlagChunkForJalsaVio(flags);
				if (synchronized)
				{
					lock (chunks)
					{
						return Intern(chunk);
					}
				}
				return Intern(chunk);
			}

			private CompilerFlagChunkForJalsaVio Intern(CompilerFlagChunkForJalsaVio chunk)
			{
				if (chunks.TryGetValue(chunk, out CompilerFlagChunkForJalsaVio existing))
				{
					return existing;
				}
				chunks[chunk] = chunk;
				return chunk;
			}

			public void Dispose()
			{
				chunks.Clear();
			}
		}

		/// <summary>A flat list of flags sorted into include directories, macros and the rest.</summary>
		public class CategorizedFlags
		{
			/// <summary>Include directories with backslashes made slashes; forced includes are not among them.</summary>
			public CflagsEntry[] NormalizedIncludeDirectories;
			public PreprocessorMacro[] NormalizedPreprocessorMacros;
			public List<string> OtherFlags;
		}

		private readonly CFLAGSFilters filters;
		private CflagsParseResult primary;

		/// <summary>One result per argument set, plus the file's own result once it has one.</summary>
		public readonly List<CflagsParseResult> ParseResults = new List<CflagsParseResult>();

		public List<CflagsParseResult> n => ParseResults;

		/// <summary>With null filters every flag is kept.</summary>
		public CflagsParser(CFLAGSFilters filter = null)
		{
			filters = filter;
		}

		/// <summary>
		/// Reads the argument sets of one build command. Sets already parsed in
		/// <paramref name="context"/> are not parsed again but shared. With
		/// <paramref name="applyFilters"/>, flags the filters find irrelevant are dropped.
		/// </summary>
		internal void ParseArguments(IEnumerable<BuildGraph.CommandArgumentSet> argumentSets, CompileContext context, bool applyFilters)
		{
			foreach (BuildGraph.CommandArgumentSet set in argumentSets ?? Enumerable.Empty<BuildGraph.CommandArgumentSet>())
			{
				string[] arguments = (set.Items ?? new string[0]).Where(a => a != null).Select(a => set.Quoted ? Unquote(a) : a).ToArray();
				string text = string.Join(" ", arguments);
				if (context == null)
				{
					ParseResults.Add(Parse(arguments, text, applyFilters));
				}
				else
				{
					ParseResults.Add(context.GetOrAdd((applyFilters ? "1" : "0") + text, () => Parse(arguments, text, applyFilters)));
				}
			}
		}

		internal void a(IEnumerable<BuildGraph.CommandArgumentSet> argumentSets, CompileContext context, bool applyFilters) => ParseArguments(argumentSets, context, applyFilters);

		internal void Parse(IEnumerable<BuildGraph.CommandArgumentSet> argumentSets, CompileContext context, bool applyFilters) => ParseArguments(argumentSets, context, applyFilters);

		/// <summary>
		/// The result that belongs to this file alone, first in <see cref="ParseResults"/>;
		/// entries and macros added to it do not reach other files.
		/// </summary>
		public CflagsParseResult GetPrimaryFlags()
		{
			if (primary == null)
			{
				primary = new CflagsParseResult();
				ParseResults.Insert(0, primary);
			}
			return primary;
		}

		/// <summary>
		/// Adds what the compiler knows without being told: its include directories as system
		/// includes, its forced includes and its macros. Items the file already has are not
		/// added twice. Null specs add nothing.
		/// </summary>
		public void ApplyImplicitSpecs(RawGCCSpecs specs)
		{
			if (specs == null)
			{
				return;
			}
			CflagsParseResult own = GetPrimaryFlags();
			HashSet<string> paths = new HashSet<string>(ParseResults.SelectMany(r => r.Entries).Select(e => e.Kind + "|" + e.Path));
			HashSet<string> macros = new HashSet<string>(ParseResults.SelectMany(r => r.Macros).Select(m => m.Key));
			foreach (string dir in specs.RawIncludeDirs.EnsureNotNull())
			{
				if (paths.Add(ArgumentKind.SystemInclude + "|" + dir))
				{
					own.Entries.Add(new CflagsEntry { Kind = ArgumentKind.SystemInclude, Path = dir });
				}
			}
			foreach (string file in specs.ForcedIncludeFiles.EnsureNotNull())
			{
				if (paths.Add(ArgumentKind.ForcedInclude + "|" + file))
				{
					own.Entries.Add(new CflagsEntry { Kind = ArgumentKind.ForcedInclude, Path = file });
				}
			}
			foreach (PreprocessorMacro macro in specs.PreprocessorMacros.EnsureNotNull())
			{
				// A macro the command line defines wins over the compiler's built-in value.
				if (macro?.Key != null && macros.Add(macro.Key))
				{
					own.Macros.Add(macro);
				}
			}
		}

		/// <summary>
		/// The flags as jalsavio gets them: one chunk per result, taken from
		/// <paramref name="cache"/> when given, then <paramref name="extraFlags"/> if not null.
		/// </summary>
		public CompilerFlagsForJalsaVio BuildJalsaVioFlags(FlagsCache cache, CompilerFlagChunkForJalsaVio extraFlags)
		{
			List<CompilerFlagChunkForJalsaVio> chunks = new List<CompilerFlagChunkForJalsaVio>();
			foreach (CflagsParseResult result in ParseResults)
			{
				string[] flags = result.ToArguments().ToArray();
				if (flags.Length == 0)
				{
					continue;
				}
				chunks.Add(cache != null ? cache.GetChunk(flags) : new CompilerFlagChunkForJalsaVio(flags));
			}
			if (extraFlags != null)
			{
				chunks.Add(extraFlags);
			}
			return new CompilerFlagsForJalsaVio(chunks.ToArray());
		}

		public CompilerFlagsForJalsaVio b(FlagsCache cache, CompilerFlagChunkForJalsaVio extraFlags) => BuildJalsaVioFlags(cache, extraFlags);

		/// <summary>
		/// Parses a flat list of flags (as a file group of a CMake code model gives them) and
		/// keeps the result as one more argument set of this file.
		/// </summary>
		public void AddArguments(string[] arguments, bool applyFilters)
		{
			arguments = arguments ?? new string[0];
			ParseResults.Add(Parse(arguments, string.Join(" ", arguments), applyFilters));
		}

		/// <summary>
		/// Sorts a flat list of flags. Include directories (forced includes excluded) get
		/// slashes, macros keep their order, and the rest is what the filters keep when
		/// <paramref name="applyFilters"/> is set.
		/// </summary>
		public CategorizedFlags CategorizeFlags(string[] flags, bool applyFilters)
		{
			CflagsParseResult result = Parse(flags ?? new string[0], string.Join(" ", flags ?? new string[0]), applyFilters);
			return new CategorizedFlags
			{
				NormalizedIncludeDirectories = result.Entries.Where(e => e.Kind != ArgumentKind.ForcedInclude).Select(e => e.WithPath(e.Path, true)).ToArray(),
				NormalizedPreprocessorMacros = result.Macros.ToArray(),
				OtherFlags = result.OtherFlags,
			};
		}

		private static readonly string[] PathFlags = { "-isystem", "-idirafter", "-iquote", "-include", "-I" };

		/// <summary>
		/// Parses one argument set. Path and macro flags accept their value glued ("-Idir") or
		/// as the next argument ("-I dir"). A value missing at the end of the set is ignored.
		/// </summary>
		private CflagsParseResult Parse(string[] arguments, string text, bool applyFilters)
		{
			CflagsParseResult result = new CflagsParseResult { ArgumentText = text };
			for (int i = 0; i < arguments.Length; i++)
			{
				string arg = arguments[i];
				string pathFlag = PathFlags.FirstOrDefault(p => arg.StartsWith(p, StringComparison.Ordinal));
				if (pathFlag != null)
				{
					string value = arg.Length > pathFlag.Length ? arg.Substring(pathFlag.Length) : (i + 1 < arguments.Length ? arguments[++i] : null);
					if (!string.IsNullOrEmpty(value))
					{
						result.Entries.Add(new CflagsEntry { Kind = KindOf(pathFlag), Path = value });
					}
					continue;
				}
				if (arg.StartsWith("-D", StringComparison.Ordinal))
				{
					string value = arg.Length > 2 ? arg.Substring(2) : (i + 1 < arguments.Length ? arguments[++i] : null);
					if (!string.IsNullOrEmpty(value))
					{
						result.Macros.Add(PreprocessorMacro.FromAEqualsBForm(value, true));
					}
					continue;
				}
				bool takesNextArg = false;
				if (applyFilters && filters != null && filters.ShouldSkipFlag(arg, out takesNextArg))
				{
					continue;
				}
				result.OtherFlags.Add(SubstituteStandard(arg));
				if (takesNextArg && i + 1 < arguments.Length)
				{
					result.OtherFlags.Add(arguments[++i]);
				}
			}
			return result;
		}

		private static ArgumentKind KindOf(string pathFlag)
		{
			switch (pathFlag)
			{
				case "-isystem":
				case "-idirafter":
					return ArgumentKind.SystemInclude;
				case "-iquote":
					return ArgumentKind.IncludeDirectory;
				case "-include":
					return ArgumentKind.ForcedInclude;
				default:
					return ArgumentKind.Unspecified;
			}
		}

		/// <summary>"-std=gnu++1z" becomes "-std=gnu++17" when the filters replace "1z" by "17".</summary>
		private string SubstituteStandard(string flag)
		{
			CFLAGSFilters.LanguageStandardSubstitutionRule rule = filters?.LanguageStandardSubstitution ?? default(CFLAGSFilters.LanguageStandardSubstitutionRule);
			if (rule.OldStandardYear == null || rule.NewStandardYear == null || !flag.StartsWith("-std=", StringComparison.Ordinal))
			{
				return flag;
			}
			return flag.EndsWith(rule.OldStandardYear, StringComparison.Ordinal) ? flag.Substring(0, flag.Length - rule.OldStandardYear.Length) + rule.NewStandardYear : flag;
		}

		/// <summary>Removes one pair of surrounding double quotes.</summary>
		private static string Unquote(string arg) => arg.Length >= 2 && arg[0] == '"' && arg[arg.Length - 1] == '"' ? arg.Substring(1, arg.Length - 2) : arg;
	}
}
