using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// What the C++ engine indexes one source file with: the compiler arguments that matter to
	/// IntelliSense, each kept as a parameter the project can rebase (a relative path is resolved
	/// against the parameter's BaseDirectory).
	/// </summary>
	public class CompilationPackage
	{
		public enum ParameterType
		{
			/// <summary>A command-line argument taken as it is.</summary>
			CmdLine,
			/// <summary>A command-line argument that is a path relative to BaseDirectory.</summary>
			CmdLineDir,
		}

		/// <summary>
		/// One argument. It is a struct: callers read it by index, change it and write it back.
		/// </summary>
		public struct Parameter
		{
			public ParameterType Type;
			public string Value;
			/// <summary>Directory a CmdLineDir value is relative to; null for other values.</summary>
			public string BaseDirectory;

			public override string ToString() => Type == ParameterType.CmdLineDir && BaseDirectory != null ? PathUtils.ResolveAgainstDirectory(BaseDirectory, Value, false) : Value;
		}

		public readonly List<Parameter> Parameters = new List<Parameter>();

		/// <summary>The arguments as the indexer gets them: CmdLineDir values resolved to full paths.</summary>
		public IEnumerable<string> GetArguments() => Parameters.Select(p => p.ToString());
	}

	/// <summary>
	/// A package built from a build's compiler command line: only the flags the filters keep are
	/// added, and a flag glued to its path ("-Iinclude") is split so the path becomes a parameter
	/// of its own that the project can rebase.
	/// </summary>
	public class SourceIndexingPackage : CompilationPackage
	{
		/// <summary>Flags whose value is a path; written glued or as the next argument.</summary>
		static readonly string[] PathFlags = { "-include", "-imacros", "-isystem", "-iquote", "-idirafter", "-I" };

		readonly CFLAGSFilters _Filters;

		public SourceIndexingPackage(CFLAGSFilters filters)
		{
			_Filters = filters ?? throw new ArgumentNullException(nameof(filters));
		}

		/// <summary>Adds the kept flags of a whole command line (split by shell rules).</summary>
		public void AddCompilationUnit(string commandLine, bool substituteLanguageStandard)
		{
			if (!string.IsNullOrEmpty(commandLine))
				AddCompilationUnit(SizeFormatter.SplitArguments(commandLine), substituteLanguageStandard);
		}

		/// <summary>
		/// Adds the arguments the filters keep, together with the value of a kept flag that takes
		/// the next argument. With substituteLanguageStandard an outdated "-std=" year is replaced
		/// as the filters' LanguageStandardSubstitution says.
		/// </summary>
		public void AddCompilationUnit(IEnumerable<string> arguments, bool substituteLanguageStandard)
		{
			if (arguments == null)
				return;
			bool takeNext = false;
			foreach (string arg in arguments)
			{
				if (takeNext)
				{
					takeNext = false;
					Add(arg);
					continue;
				}

				if (_Filters.ShouldSkipFlag(arg, out takeNext))
					continue;

				string flag = arg;
				if (substituteLanguageStandard)
					flag = SubstituteStandard(flag);

				string pathFlag = PathFlags.FirstOrDefault(p => flag.Length > p.Length && flag.StartsWith(p, StringComparison.Ordinal));
				if (pathFlag != null)
				{
					Add(pathFlag);
					Add(flag.Substring(pathFlag.Length));
				}
				else
					Add(flag);
			}
		}

		string SubstituteStandard(string flag)
		{
			var rule = _Filters.LanguageStandardSubstitution;
			if (string.IsNullOrEmpty(rule.OldStandardYear) || rule.NewStandardYear == null || !flag.StartsWith("-std=", StringComparison.Ordinal))
				return flag;
			if (flag.EndsWith(rule.OldStandardYear, StringComparison.Ordinal))
				return flag.Substring(0, flag.Length - rule.OldStandardYear.Length) + rule.NewStandardYear;
			return flag;
		}

		void Add(string value) => Parameters.Add(new Parameter { Type = ParameterType.CmdLine, Value = value });
	}
}
