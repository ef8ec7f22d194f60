using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalleRio.CppEngine;
using MeldeTia.Tools;

/// <summary>
/// The compile commands database (compile_commands.json) a CMake build writes: one entry per
/// compiled source, with the directory the compiler ran in, the source file and the command line
/// (as one "command" string or as an "arguments" list).
/// </summary>
internal class CFlagsFileParser
{
	/// <summary>One entry of the database.</summary>
	public class ParsedCommand
	{
		public readonly string Directory;
		public readonly string File;
		public readonly string[] Arguments;

		public ParsedCommand(string directory, string file, string[] arguments)
		{
			Directory = directory;
			File = file;
			Arguments = arguments ?? new string[0];
		}

		/// <summary>The full path of the source (a relative one is taken from the compiler's directory).</summary>
		public string FullPath
		{
			get
			{
				if (string.IsNullOrEmpty(File) || string.IsNullOrEmpty(Directory) || File.StartsWith("/") || Path.IsPathRooted(File))
					return File;
				return PathHelper.Combine(Directory, File);
			}
		}

		/// <summary>
		/// The compiler flags of the entry: the command without the compiler, the source, "-c" and
		/// the output ("-o file"). Response files ("@file") are read through readFile and their
		/// flags put in their place; without readFile (the file is on another machine) they are
		/// kept as they are.
		/// </summary>
		public CflagsParser ParseFlags(Func<string, string> readFile, CFLAGSFilters filters)
		{
			var flags = new List<string>();
			for (int n = 1; n < Arguments.Length; n++)
			{
				string arg = Arguments[n];
				if (arg == "-c")
					continue;
				if (arg == "-o")
				{
					n++;
					continue;
				}
				if (arg == File || arg == FullPath)
					continue;
				if (arg.StartsWith("@") && readFile != null)
				{
					string responseFile = arg.Substring(1);
					if (!Path.IsPathRooted(responseFile) && !string.IsNullOrEmpty(Directory))
						responseFile = PathHelper.Combine(Directory, responseFile);
					flags.AddRange(SizeFormatter.SplitArguments(readFile(responseFile) ?? ""));
					continue;
				}
				flags.Add(arg);
			}

			var parser = new CflagsParser(filters);
			parser.AddArguments(flags.ToArray(), true);
			return parser;
		}
	}

	public readonly List<ParsedCommand> Commands = new List<ParsedCommand>();

	public CFlagsFileParser(string path)
	{
		var root = JsonParser.Parse(File.ReadAllText(path)) as JsonNode.JsonArray;
		if (root == null)
			throw new Exception(path + " does not contain a list of compile commands");
		foreach (var item in (root.Items ?? new JsonNode[0]).OfType<JsonNode.JsonObject>())
		{
			string directory = (item.GetMember("directory") as JsonNode.JsonString)?.Value;
			string file = (item.GetMember("file") as JsonNode.JsonString)?.Value;
			string[] arguments;
			if (item.GetMember("arguments") is JsonNode.JsonArray list)
				arguments = (list.Items ?? new JsonNode[0]).Select(a => (a as JsonNode.JsonString)?.Value).Where(a => a != null).ToArray();
			else
				arguments = SizeFormatter.SplitArguments((item.GetMember("command") as JsonNode.JsonString)?.Value ?? "").ToArray();
			if (file != null)
				Commands.Add(new ParsedCommand(directory, file, arguments));
		}
	}
}
