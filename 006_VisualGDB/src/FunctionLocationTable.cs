/*
 * Loads per-function stack sizes from every *.su file under a folder, including subfolders, and
 * answers lookups by function name or by source file and line. One pass fills two maps. In the
 * name map, a later line with the same name overwrites an earlier one. In the location map, keyed
 * by lower-cased file name plus line, duplicates keep the largest size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using MeldeTia.Tools;

public class FunctionLocationTable
{
	/// <summary>
	/// Captures path, line, name and size from lines shaped path:line:column:name, tab, size, tab,
	/// rest, where the column may be empty; other lines are skipped. For
	/// "src/a.c:12:5:foo\t24\tstatic" the groups are "src/a.c", 12, "foo" and 24.
	/// </summary>
	static readonly Regex suCSVParser = new Regex(@"([^:]+):([0-9]+):[0-9]*:([^\t]*)\t([0-9]+)\t.*");

	public bool IsEmpty { get { return LocalFunctions.Count == 0 && GlobalFunctions.Count == 0; } }

	public string Summary
	{
		get { return string.Format("{0} functions by location and {1} functions by names", LocalFunctions.Count, GlobalFunctions.Count); }
	}

	readonly Dictionary<string, int> GlobalFunctions = new Dictionary<string, int>();
	readonly Dictionary<TextCount, int> LocalFunctions = new Dictionary<TextCount, int>();

	public FunctionLocationTable(string folder)
	{
		foreach (var file in Directory.GetFiles(folder, "*.su", System.IO.SearchOption.AllDirectories))
		{
			var lines = File.ReadAllLines(file);
			int matches = 0;
			foreach (var l in lines)
			{
				var m = suCSVParser.Match(l);
				if (!m.Success)
					continue;

				matches++;
				int size = int.Parse(m.Groups[4].Value);
				GlobalFunctions[m.Groups[3].Value] = size;
				var loc = new TextCount() { Text = m.Groups[1].Value.Substring(m.Groups[1].Value.LastIndexOfAny(new char[] { '\\', '/' }) + 1).ToLower(), Count = int.Parse(m.Groups[2].Value) };
				int oldSize;
				if (!LocalFunctions.TryGetValue(loc, out oldSize))
					LocalFunctions[loc] = size;
				else
					LocalFunctions[loc] = Math.Max(size, oldSize);
			}
		}
	}

	public bool TryGetByName(string cleanName, NameDemangler demangler, out int stackSize)
	{
		if (GlobalFunctions.TryGetValue(cleanName, out stackSize))
			return true;
		var converted = demangler?.Demangle(cleanName);
		if (converted != null && GlobalFunctions.TryGetValue(converted, out stackSize))
			return true;
		return false;
	}

	/// <summary>
	/// Strips the directory and lower-cases the name the same way the constructor does, so any path
	/// to the same file name matches.
	/// </summary>
	public int? GetFromLocation(string sourceFile, int sourceLine)
	{
		if(sourceFile == null)
			return null;
		int idx = sourceFile.LastIndexOfAny(new char[] { '\\', '/' });
		if (idx != -1)
			sourceFile = sourceFile.Substring(idx + 1);
		return LocalFunctions.TryGetValue(new TextCount() { Text = sourceFile.ToLower(), Count = sourceLine }, out int size) ? size : (int?)null;
	}

	internal bool TryGetFromLocation(SourceLocation2 location, out int stackSize)
	{
		var res = GetFromLocation(location.FilePath, location.Line);
		if(res.HasValue)
		{
			stackSize = res.Value;
			return true;
		}
		stackSize = 0;
		return false;
	}
}
