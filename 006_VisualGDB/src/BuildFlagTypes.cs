using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>
/// The build flags kept in a project's CMakeLists.txt, read and written with plain CMake
/// commands: the common flags (set(CMAKE_C_FLAGS ...), set(CMAKE_CXX_FLAGS ...),
/// include_directories, add_definitions, link_directories), the flags of each build type
/// (set(CMAKE_C_FLAGS_DEBUG ...)...), the libraries of a target (target_link_libraries) and the
/// targets the file defines (add_executable, add_library). Changes are written back by Save;
/// the file is only rewritten when something changed.
/// </summary>
internal class BuildFlagTypes : IDisposable
{
	/// <summary>The flags every target of the project is built with.</summary>
	public struct CMakeCommandInfo
	{
		public string CFlags;
		public string CXXFlags;
		/// <summary>The library directories, separated by spaces.</summary>
		public string LinkerFlags;
		public string[] IncludeDirectories;
		public string[] PreprocessorMacros;
	}

	/// <summary>The extra flags of one build type (Debug, Release...).</summary>
	public class CMakeArgumentList
	{
		public string CFlags;
		public string CXXFlags;

		public string CFLAGS { get => CFlags; set => CFlags = value; }
		public string CXXFLAGS { get => CXXFlags; set => CXXFlags = value; }
	}

	/// <summary>The link settings of one target: what target_link_libraries lists for it.</summary>
	public struct CMakeOptions
	{
		public string[] LinkerFlags;

		public IEnumerable<string> TargetLinkLibrariesConstraints => LinkerFlags ?? new string[0];
	}

	/// <summary>One command of the file, with the lines it spans.</summary>
	public class ParsedCommand
	{
		public readonly string Name;
		public readonly List<string> Arguments;
		public int FirstLine, LastLine;

		public ParsedCommand(string name, List<string> arguments, int firstLine, int lastLine)
		{
			Name = name;
			Arguments = arguments;
			FirstLine = firstLine;
			LastLine = lastLine;
		}

		public override string ToString() => Name + "(" + string.Join(" ", Arguments) + ")";
	}

	/// <summary>A target the file defines.</summary>
	public class TargetDefinition
	{
		public string Name;
		/// <summary>A shared library (add_library with SHARED or MODULE).</summary>
		public bool IsShared;
		/// <summary>The output name: OUTPUT_NAME when the file sets it, else the target name.</summary>
		public string OutputName;
		public ParsedCommand Command;
	}

	const string TestFrameworkMarker = "# Test framework settings (generated; edited by the property pages)";

	readonly string _Path;
	List<string> _Lines;
	List<ParsedCommand> _Commands;
	bool _Modified;

	/// <param name="path">The CMakeLists.txt file.</param>
	/// <param name="lines">The text to work on instead of the file's; null reads the file (a missing file is empty).</param>
	public BuildFlagTypes(string path, string[] lines)
	{
		_Path = path;
		if (lines != null)
			_Lines = lines.ToList();
		else if (path != null && File.Exists(path))
			_Lines = File.ReadAllLines(path).ToList();
		else
			_Lines = new List<string>();
		Parse();
	}

	/// <summary>
	/// The standard that a "-std=..." flag requires, without the switch: "-std=gnu++17" gives
	/// "gnu++17", "-std=c11" gives "c11". A flag naming a standard of the other language (a C++
	/// standard where a C one is asked for, or the reverse) gives null.
	/// </summary>
	public static string RemoveStandardRequirement(string flag, bool cplusplus)
	{
		if (string.IsNullOrEmpty(flag) || !flag.StartsWith("-std"))
			return null;
		string standard = flag.Substring(4).TrimStart('=', ' ');
		if (standard.Contains("++") != cplusplus)
			return null;
		return standard;
	}

	/// <summary>The file's lines as they are now, with the changes made so far.</summary>
	public string[] GetLines() => _Lines.ToArray();

	#region Parsing
	void Parse()
	{
		_Commands = new List<ParsedCommand>();
		int line = 0, col = 0;
		while (line < _Lines.Count)
		{
			string text = _Lines[line];
			if (col >= text.Length)
			{
				line++;
				col = 0;
				continue;
			}
			char ch = text[col];
			if (char.IsWhiteSpace(ch))
			{
				col++;
				continue;
			}
			if (ch == '#')
			{
				line++;
				col = 0;
				continue;
			}
			if (char.IsLetter(ch) || ch == '_')
			{
				int start = col;
				while (col < text.Length && (char.IsLetterOrDigit(text[col]) || text[col] == '_'))
					col++;
				string name = text.Substring(start, col - start);
				int firstLine = line;
				if (TryReadArguments(ref line, ref col, out var args))
					_Commands.Add(new ParsedCommand(name.ToLowerInvariant(), args, firstLine, line));
				continue;
			}
			col++;
		}
	}

	/// <summary>Reads "( args )" after a command name; quotes and nested parentheses are kept together.</summary>
	bool TryReadArguments(ref int line, ref int col, out List<string> args)
	{
		args = new List<string>();
		// The opening parenthesis may follow after blanks.
		while (line < _Lines.Count)
		{
			string t = _Lines[line];
			while (col < t.Length && char.IsWhiteSpace(t[col]))
				col++;
			if (col < t.Length)
				break;
			line++;
			col = 0;
		}
		if (line >= _Lines.Count || _Lines[line][col] != '(')
			return false;
		col++;

		var current = new StringBuilder();
		bool inWord = false, quoted = false;
		int depth = 0;
		while (line < _Lines.Count)
		{
			string t = _Lines[line];
			if (col >= t.Length)
			{
				if (quoted)
					current.Append('\n');
				else if (inWord)
				{
					args.Add(current.ToString());
					current.Clear();
					inWord = false;
				}
				line++;
				col = 0;
				continue;
			}
			char ch = t[col++];
			if (quoted)
			{
				if (ch == '\\' && col < t.Length)
					current.Append(t[col++]);
				else if (ch == '"')
					quoted = false;
				else
					current.Append(ch);
				continue;
			}
			if (ch == '"')
			{
				quoted = true;
				inWord = true;
				continue;
			}
			if (ch == '#')
			{
				col = t.Length;
				continue;
			}
			if (ch == '(')
			{
				depth++;
				current.Append(ch);
				inWord = true;
				continue;
			}
			if (ch == ')')
			{
				if (depth == 0)
				{
					if (inWord)
						args.Add(current.ToString());
					return true;
				}
				depth--;
				current.Append(ch);
				continue;
			}
			if (char.IsWhiteSpace(ch))
			{
				if (inWord)
				{
					args.Add(current.ToString());
					current.Clear();
					inWord = false;
				}
				continue;
			}
			current.Append(ch);
			inWord = true;
		}
		return false;
	}

	IEnumerable<ParsedCommand> Find(string name) => _Commands.Where(c => c.Name == name);

	ParsedCommand FindSet(string variable) => Find("set").LastOrDefault(c => c.Arguments.Count > 0 && c.Arguments[0] == variable);

	string GetVariable(string variable)
	{
		var cmd = FindSet(variable);
		if (cmd == null)
			return null;
		return string.Join(" ", cmd.Arguments.Skip(1).Where(a => a != "CACHE" && a != "FORCE"));
	}
	#endregion

	#region Reading
	/// <summary>
	/// The value a set() command in the file gives the variable (the last one); null when the
	/// file sets none. With singleValue, only the first value (e.g. a quoted path) is given;
	/// otherwise every value before CACHE/PARENT_SCOPE, joined with ';' as a CMake list.
	/// </summary>
	public string TryGetValue(string variable, bool singleValue)
	{
		var cmd = FindSet(variable);
		if (cmd == null || cmd.Arguments.Count < 2)
			return null;
		var values = cmd.Arguments.Skip(1).TakeWhile(a => a != "CACHE" && a != "PARENT_SCOPE").ToList();
		if (values.Count == 0)
			return null;
		return singleValue ? values[0] : string.Join(";", values);
	}

	/// <summary>The executables this file itself adds (add_executable, without imported and alias targets).</summary>
	public IEnumerable<string> EnumTopLevelExecutables()
	{
		return Find("add_executable")
			.Where(c => c.Arguments.Count > 0 && !c.Arguments.Skip(1).Any(a => a == "IMPORTED" || a == "ALIAS"))
			.Select(c => c.Arguments[0])
			.Distinct()
			.ToArray();
	}

	/// <summary>The common flags.</summary>
	public CMakeCommandInfo GetCommonFlags()
	{
		var includeKeywords = new[] { "SYSTEM", "BEFORE", "AFTER" };
		return new CMakeCommandInfo
		{
			CFlags = GetVariable("CMAKE_C_FLAGS") ?? "",
			CXXFlags = GetVariable("CMAKE_CXX_FLAGS") ?? "",
			IncludeDirectories = Find("include_directories").SelectMany(c => c.Arguments).Where(a => !includeKeywords.Contains(a)).ToArray(),
			PreprocessorMacros = Find("add_definitions").SelectMany(c => c.Arguments).Where(a => a.StartsWith("-D")).Select(a => a.Substring(2)).ToArray(),
			LinkerFlags = string.Join(" ", Find("link_directories").SelectMany(c => c.Arguments)),
		};
	}

	/// <summary>The flags of a build type, e.g. "Debug" reads CMAKE_C_FLAGS_DEBUG and CMAKE_CXX_FLAGS_DEBUG.</summary>
	public CMakeArgumentList GetBuildTypeFlags(string buildType)
	{
		string suffix = (buildType ?? "").ToUpperInvariant();
		return new CMakeArgumentList
		{
			CFlags = GetVariable("CMAKE_C_FLAGS_" + suffix) ?? "",
			CXXFlags = GetVariable("CMAKE_CXX_FLAGS_" + suffix) ?? "",
		};
	}

	static readonly string[] LinkKeywords = { "PUBLIC", "PRIVATE", "INTERFACE", "LINK_PUBLIC", "LINK_PRIVATE", "LINK_INTERFACE_LIBRARIES" };

	/// <summary>What target_link_libraries lists for the target, without the scope keywords.</summary>
	public CMakeOptions GetTargetLinkSettings(string targetName)
	{
		var flags = Find("target_link_libraries")
			.Where(c => c.Arguments.Count > 0 && c.Arguments[0] == targetName)
			.SelectMany(c => c.Arguments.Skip(1))
			.Where(a => !LinkKeywords.Contains(a))
			.ToArray();
		return new CMakeOptions { LinkerFlags = flags };
	}

	/// <summary>
	/// The target of that name the file defines (the first target it defines when no name is
	/// given); null when it defines none.
	/// </summary>
	public TargetDefinition FindTarget(string targetName)
	{
		var command = _Commands.FirstOrDefault(c => (c.Name == "add_executable" || c.Name == "add_library") && c.Arguments.Count > 0 && (string.IsNullOrEmpty(targetName) || c.Arguments[0] == targetName));
		if (command == null)
			return null;
		targetName = command.Arguments[0];
		bool shared = command.Name == "add_library" && command.Arguments.Skip(1).Any(a => a == "SHARED" || a == "MODULE");
		return new TargetDefinition
		{
			Name = targetName,
			IsShared = shared,
			OutputName = GetTargetProperty(targetName, "OUTPUT_NAME") ?? targetName,
			Command = command,
		};
	}

	string GetTargetProperty(string targetName, string property)
	{
		string result = null;
		foreach (var cmd in Find("set_target_properties"))
		{
			int idx = cmd.Arguments.IndexOf("PROPERTIES");
			if (idx < 0 || !cmd.Arguments.Take(idx).Contains(targetName))
				continue;
			for (int i = idx + 1; i + 1 < cmd.Arguments.Count; i += 2)
				if (cmd.Arguments[i] == property)
					result = cmd.Arguments[i + 1];
		}
		return result;
	}

	/// <summary>
	/// The complete output file name the file gives its first target, when it sets both the
	/// OUTPUT_NAME and the SUFFIX properties; otherwise null and the name follows the target.
	/// </summary>
	public string OutputFileName
	{
		get
		{
			var first = _Commands.FirstOrDefault(c => (c.Name == "add_executable" || c.Name == "add_library") && c.Arguments.Count > 0);
			if (first == null)
				return null;
			string name = GetTargetProperty(first.Arguments[0], "OUTPUT_NAME");
			string suffix = GetTargetProperty(first.Arguments[0], "SUFFIX");
			if (string.IsNullOrEmpty(name) || suffix == null)
				return null;
			return name + suffix;
		}
	}
	#endregion

	#region Writing
	static string Quote(string text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

	/// <summary>
	/// Replaces the commands by the given lines (at the place of the first one), or adds the
	/// lines after <paramref name="insertAfter"/> (the end of the file when null) when there
	/// is none. No lines removes the commands.
	/// </summary>
	void ReplaceCommands(IList<ParsedCommand> commands, string[] newLines, ParsedCommand insertAfter = null)
	{
		int insertAt;
		if (commands.Count > 0)
		{
			insertAt = commands[0].FirstLine;
			foreach (var cmd in commands.OrderByDescending(c => c.FirstLine))
				_Lines.RemoveRange(cmd.FirstLine, cmd.LastLine - cmd.FirstLine + 1);
			insertAt = Math.Min(insertAt, _Lines.Count);
		}
		else
			insertAt = insertAfter != null ? insertAfter.LastLine + 1 : _Lines.Count;

		if (newLines != null && newLines.Length > 0)
			_Lines.InsertRange(insertAt, newLines);
		_Modified = true;
		Parse();
	}

	void SetVariable(string variable, string value)
	{
		var existing = Find("set").Where(c => c.Arguments.Count > 0 && c.Arguments[0] == variable).ToList();
		ReplaceCommands(existing, new[] { "set(" + variable + " " + Quote(value) + ")" }, LastSetCommand());
	}

	ParsedCommand LastSetCommand() => Find("set").LastOrDefault(c => c.Arguments.Count > 0 && c.Arguments[0].StartsWith("CMAKE_"));

	/// <summary>
	/// Writes the settings that are given: the common flags, the flags of the build type, and the
	/// link settings of the target.
	/// </summary>
	public void WriteSettings(CMakeCommandInfo? common, string buildType, CMakeArgumentList buildTypeFlags, string targetName, CMakeOptions? targetSettings)
	{
		if (common.HasValue)
		{
			var c = common.Value;
			SetVariable("CMAKE_C_FLAGS", c.CFlags ?? "");
			SetVariable("CMAKE_CXX_FLAGS", c.CXXFlags ?? "");
			ReplaceCommands(Find("include_directories").ToList(),
				(c.IncludeDirectories ?? new string[0]).Length == 0 ? null : new[] { "include_directories(" + string.Join(" ", c.IncludeDirectories.Select(CMakeNode.QuoteIfNeeded)) + ")" },
				LastSetCommand());
			ReplaceCommands(Find("add_definitions").ToList(),
				(c.PreprocessorMacros ?? new string[0]).Length == 0 ? null : new[] { "add_definitions(" + string.Join(" ", c.PreprocessorMacros.Select(m => CMakeNode.QuoteIfNeeded("-D" + m))) + ")" },
				LastSetCommand());
			var libraryDirs = (c.LinkerFlags ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			ReplaceCommands(Find("link_directories").ToList(),
				libraryDirs.Length == 0 ? null : new[] { "link_directories(" + string.Join(" ", libraryDirs.Select(CMakeNode.QuoteIfNeeded)) + ")" },
				LastSetCommand());
		}

		if (!string.IsNullOrEmpty(buildType) && buildTypeFlags != null)
		{
			string suffix = buildType.ToUpperInvariant();
			SetVariable("CMAKE_C_FLAGS_" + suffix, buildTypeFlags.CFlags ?? "");
			SetVariable("CMAKE_CXX_FLAGS_" + suffix, buildTypeFlags.CXXFlags ?? "");
		}

		if (!string.IsNullOrEmpty(targetName) && targetSettings.HasValue)
		{
			var flags = targetSettings.Value.LinkerFlags ?? new string[0];
			var existing = Find("target_link_libraries").Where(cmd => cmd.Arguments.Count > 0 && cmd.Arguments[0] == targetName).ToList();
			var definition = FindTarget(targetName)?.Command;
			ReplaceCommands(existing,
				flags.Length == 0 ? null : new[] { "target_link_libraries(" + CMakeNode.QuoteIfNeeded(targetName) + " " + string.Join(" ", flags.Select(CMakeNode.QuoteIfNeeded)) + ")" },
				definition);
		}
	}

	/// <summary>
	/// Writes the test framework's sources, include directories and macros for its target as a
	/// marked block, replacing the block written before. <paramref name="mapPaths"/> turns the
	/// framework's paths into the ones the project uses. Without a framework the block is removed.
	/// </summary>
	public void WriteTestFramework(TestFrameworkInfo framework, ResultCallback<IEnumerable<string>, IEnumerable<string>, Dictionary<string, string>, TestFrameworkInfo> mapPaths)
	{
		RemoveTestFrameworkBlock();
		var platform = framework?.Platform;
		if (platform == null || string.IsNullOrEmpty(framework.TargetName))
			return;

		var variables = framework.Variables ?? new Dictionary<string, string>();
		IEnumerable<string> Map(IEnumerable<string> paths)
		{
			var expanded = (paths ?? new string[0]).Select(p => VariableHelper.ExpandVariables(p, variables, null)).ToList();
			var mapped = mapPaths == null ? expanded : mapPaths(expanded, variables, framework);
			return (mapped ?? expanded).Select(p => p.Replace('\\', '/'));
		}

		string target = CMakeNode.QuoteIfNeeded(framework.TargetName);
		var block = new List<string> { TestFrameworkMarker };
		var sources = Map(platform.AdditionalSourceFiles).ToArray();
		if (sources.Length > 0)
			block.Add("target_sources(" + target + " PRIVATE " + string.Join(" ", sources.Select(CMakeNode.QuoteIfNeeded)) + ")");
		var includes = Map(platform.AdditionalIncludeDirs).ToArray();
		if (includes.Length > 0)
			block.Add("target_include_directories(" + target + " PRIVATE " + string.Join(" ", includes.Select(CMakeNode.QuoteIfNeeded)) + ")");
		var macros = (platform.AdditionalPreprocessorMacros ?? new string[0]).Select(m => VariableHelper.ExpandVariables(m, variables, null)).ToArray();
		if (macros.Length > 0)
			block.Add("target_compile_definitions(" + target + " PRIVATE " + string.Join(" ", macros.Select(CMakeNode.QuoteIfNeeded)) + ")");
		if (block.Count == 1)
			return;
		_Lines.AddRange(block);
		_Modified = true;
		Parse();
	}

	static readonly HashSet<string> TargetKeywords = new HashSet<string> { "STATIC", "SHARED", "MODULE", "OBJECT", "INTERFACE", "WIN32", "MACOSX_BUNDLE", "EXCLUDE_FROM_ALL", "IMPORTED", "GLOBAL", "ALIAS" };

	/// <summary>
	/// Makes the target's definition list exactly the given sources (paths relative to the
	/// directory of the file, with forward slashes); the kind keywords of the definition are kept.
	/// </summary>
	public void SetTargetSources(TargetDefinition target, IEnumerable<string> files)
	{
		var command = target?.Command;
		if (command == null)
			return;
		string baseDir = _Path == null ? null : Path.GetDirectoryName(Path.GetFullPath(_Path));
		var keywords = command.Arguments.Skip(1).Where(a => TargetKeywords.Contains(a));
		var sources = (files ?? new string[0])
			.Select(f => baseDir != null && Path.IsPathRooted(f) ? MeldeTia.Tools.PathUtils.GetRelativePath(baseDir, f, true) : f)
			.Select(f => CMakeNode.QuoteIfNeeded(f.Replace('\\', '/')));
		string line = command.Name + "(" + string.Join(" ", new[] { CMakeNode.QuoteIfNeeded(command.Arguments[0]) }.Concat(keywords).Concat(sources)) + ")";
		ReplaceCommands(new[] { command }, new[] { line });
	}

	/// <summary>
	/// Gives the target the language standard flags ("-std=c11", "-std=gnu++17") for its C and
	/// C++ sources, replacing the options written for it before; null flags are left out.
	/// </summary>
	public void SetLanguageStandards(TargetDefinition target, string cflags, string cxxflags)
	{
		if (target?.Name == null)
			return;
		var options = new List<string>();
		if (!string.IsNullOrEmpty(cflags))
			options.Add("$<$<COMPILE_LANGUAGE:C>:" + cflags + ">");
		if (!string.IsNullOrEmpty(cxxflags))
			options.Add("$<$<COMPILE_LANGUAGE:CXX>:" + cxxflags + ">");
		var existing = Find("target_compile_options").Where(c => c.Arguments.Count > 0 && c.Arguments[0] == target.Name).ToList();
		ReplaceCommands(existing,
			options.Count == 0 ? null : new[] { "target_compile_options(" + CMakeNode.QuoteIfNeeded(target.Name) + " PRIVATE " + string.Join(" ", options) + ")" },
			FindTarget(target.Name)?.Command);
	}

	/// <summary>
	/// Removes the test framework block written before: a project converted from a solution
	/// lists the framework's sources among its own.
	/// </summary>
	public void RemoveTestFramework()
	{
		RemoveTestFrameworkBlock();
	}

	void RemoveTestFrameworkBlock()
	{
		int start = _Lines.IndexOf(TestFrameworkMarker);
		if (start < 0)
			return;
		// The block is the marker and the commands that follow it directly.
		int end = start + 1;
		while (end < _Lines.Count)
		{
			var cmd = _Commands.FirstOrDefault(c => c.FirstLine == end);
			if (cmd == null || !(cmd.Name == "target_sources" || cmd.Name == "target_include_directories" || cmd.Name == "target_compile_definitions"))
				break;
			end = cmd.LastLine + 1;
		}
		_Lines.RemoveRange(start, end - start);
		_Modified = true;
		Parse();
	}

	/// <summary>Writes the file when something was changed.</summary>
	public void Save()
	{
		if (!_Modified || _Path == null)
			return;
		File.WriteAllLines(_Path, _Lines);
		_Modified = false;
	}
	#endregion

	public void Dispose()
	{
	}

	/// <summary>
	/// The language standard a project file or a compiler switch names ("gnu99", "c++17",
	/// "-std=gnu++14"), as the standard a CMake target takes: the name without the switch. Null
	/// when none is named or when it is a standard of the other language (C++ ones contain "++").
	/// </summary>
	public static string StandardOptionFromVCXProj(string option, bool cpp)
	{
		if (string.IsNullOrWhiteSpace(option))
			return null;
		string name = option.Trim();
		if (name.StartsWith("-std=", StringComparison.Ordinal))
			name = name.Substring(5);
		if (name.Length == 0 || name.Contains("++") != cpp)
			return null;
		return name;
	}
}
