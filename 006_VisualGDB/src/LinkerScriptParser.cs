using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BSPEngine;
using VisualGDB.Backend;

/// <summary>
/// Reads the memories of a device from a GNU linker script: the regions of its MEMORY command
/// (with ORIGIN and LENGTH given as numbers, K/M suffixes, symbols assigned earlier in the script
/// and simple arithmetic), following INCLUDE commands through the script's directory and the
/// search path.
/// </summary>
static class LinkerScriptParser
{
	static readonly Regex Comments = new Regex(@"/\*.*?\*/|//[^\n]*", RegexOptions.Singleline);
	static readonly Regex Include = new Regex(@"\bINCLUDE\s+(""[^""]+""|[^\s;]+)");
	static readonly Regex Assignment = new Regex(@"(?<![\w.])([A-Za-z_][\w.]*)\s*=\s*([^;{}]+);");
	static readonly Regex MemoryBlock = new Regex(@"\bMEMORY\s*\{([^}]*)\}");
	static readonly Regex Region = new Regex(@"([A-Za-z_][\w.]*)\s*(?:\(\s*!?[rwxaiolRWXAILO!]*\s*\))?\s*:\s*(?:ORIGIN|org|o)\s*=\s*([^,]+?)\s*,\s*(?:LENGTH|len|l)\s*=\s*([^\n]+?)\s*(?=\n|$|[A-Za-z_][\w.]*\s*(?:\([^)]*\))?\s*:)", RegexOptions.Multiline);

	/// <summary>
	/// The memories of the MEMORY command of the script (or of a script it includes). Throws when
	/// the script names no memories; problems with single regions are reported through log as
	/// warnings and the region is left out.
	/// </summary>
	public static AdvancedMemoryMap PopulateEmbeddedMemoryMap(string linkerScript, string[] searchPath, OutputLineHandler2 log)
	{
		var symbols = new Dictionary<string, ulong>();
		var memories = new List<MCUMemory>();
		ReadScript(linkerScript, searchPath, log, symbols, memories, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
		if (memories.Count == 0)
			throw new Exception("No MEMORY regions found in " + linkerScript);
		return new AdvancedMemoryMap { Memories = memories.ToArray() };
	}

	static void ReadScript(string path, string[] searchPath, OutputLineHandler2 log, Dictionary<string, ulong> symbols, List<MCUMemory> memories, HashSet<string> visited)
	{
		string fullPath = Path.GetFullPath(path);
		if (!visited.Add(fullPath))
			return;
		string text = Comments.Replace(File.ReadAllText(fullPath), " ");

		// Includes and assignments are taken in the order of the script, so that a symbol is
		// known to the regions that come after it.
		int position = 0;
		foreach (Match include in Include.Matches(text))
		{
			ReadDefinitions(text.Substring(position, include.Index - position), log, symbols, memories);
			position = include.Index + include.Length;
			string name = include.Groups[1].Value.Trim('"');
			string resolved = ResolveInclude(name, Path.GetDirectoryName(fullPath), searchPath);
			if (resolved == null)
				log?.Invoke("Cannot find " + name + " included from " + fullPath, OutputLineType.Warning);
			else
				ReadScript(resolved, searchPath, log, symbols, memories, visited);
		}
		ReadDefinitions(text.Substring(position), log, symbols, memories);
	}

	static string ResolveInclude(string name, string scriptDirectory, string[] searchPath)
	{
		if (Path.IsPathRooted(name))
			return File.Exists(name) ? name : null;
		var candidates = new List<string> { scriptDirectory };
		if (searchPath != null)
			candidates.AddRange(searchPath);
		foreach (var dir in candidates)
		{
			if (string.IsNullOrEmpty(dir))
				continue;
			string candidate = Path.Combine(dir, name);
			if (File.Exists(candidate))
				return candidate;
		}
		return null;
	}

	static void ReadDefinitions(string text, OutputLineHandler2 log, Dictionary<string, ulong> symbols, List<MCUMemory> memories)
	{
		var block = MemoryBlock.Match(text);
		string outside = block.Success ? text.Substring(0, block.Index) : text;
		foreach (Match assignment in Assignment.Matches(outside))
			if (TryEvaluate(assignment.Groups[2].Value, symbols, out ulong value))
				symbols[assignment.Groups[1].Value] = value;

		if (!block.Success)
			return;

		foreach (Match region in Region.Matches(block.Groups[1].Value))
		{
			string name = region.Groups[1].Value;
			if (TryEvaluate(region.Groups[2].Value, symbols, out ulong origin) && TryEvaluate(region.Groups[3].Value, symbols, out ulong length))
			{
				memories.RemoveAll(m => m.Name == name);
				memories.Add(new MCUMemory { Name = name, Address = origin, Size = length });
			}
			else
				log?.Invoke("Cannot compute the address or size of memory region " + name, OutputLineType.Warning);
		}

		// The rest of the script may assign further symbols that later includes use.
		foreach (Match assignment in Assignment.Matches(text.Substring(block.Index + block.Length)))
			if (TryEvaluate(assignment.Groups[2].Value, symbols, out ulong value))
				symbols[assignment.Groups[1].Value] = value;
	}

	/// <summary>Evaluates +, -, *, / and parentheses over numbers (0x.., decimal, K/M suffixes) and known symbols.</summary>
	static bool TryEvaluate(string expression, Dictionary<string, ulong> symbols, out ulong value)
	{
		var tokens = Regex.Matches(expression, @"0[xX][0-9a-fA-F]+[kKmM]?|\d+[kKmM]?|[A-Za-z_][\w.]*|[-+*/()]");
		var list = new List<string>();
		foreach (Match t in tokens)
			list.Add(t.Value);
		int index = 0;
		try
		{
			value = ParseSum(list, ref index, symbols);
			return index == list.Count;
		}
		catch (FormatException)
		{
			value = 0;
			return false;
		}
	}

	static ulong ParseSum(List<string> tokens, ref int index, Dictionary<string, ulong> symbols)
	{
		ulong result = ParseProduct(tokens, ref index, symbols);
		while (index < tokens.Count && (tokens[index] == "+" || tokens[index] == "-"))
		{
			bool add = tokens[index++] == "+";
			ulong right = ParseProduct(tokens, ref index, symbols);
			result = add ? result + right : result - right;
		}
		return result;
	}

	static ulong ParseProduct(List<string> tokens, ref int index, Dictionary<string, ulong> symbols)
	{
		ulong result = ParseAtom(tokens, ref index, symbols);
		while (index < tokens.Count && (tokens[index] == "*" || tokens[index] == "/"))
		{
			bool multiply = tokens[index++] == "*";
			ulong right = ParseAtom(tokens, ref index, symbols);
			if (!multiply && right == 0)
				throw new FormatException("Division by zero");
			result = multiply ? result * right : result / right;
		}
		return result;
	}

	static ulong ParseAtom(List<string> tokens, ref int index, Dictionary<string, ulong> symbols)
	{
		if (index >= tokens.Count)
			throw new FormatException("Unexpected end of expression");
		string token = tokens[index++];
		if (token == "(")
		{
			ulong inner = ParseSum(tokens, ref index, symbols);
			if (index >= tokens.Count || tokens[index++] != ")")
				throw new FormatException("Missing )");
			return inner;
		}
		if (char.IsDigit(token[0]))
			return ParseNumber(token);
		if (symbols.TryGetValue(token, out ulong value))
			return value;
		throw new FormatException("Unknown symbol " + token);
	}

	static ulong ParseNumber(string token)
	{
		ulong multiplier = 1;
		char last = char.ToUpperInvariant(token[token.Length - 1]);
		bool hex = token.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
		if (last == 'K' || last == 'M')
		{
			multiplier = last == 'K' ? 1024UL : 1024UL * 1024;
			token = token.Substring(0, token.Length - 1);
		}
		ulong number = hex ? ulong.Parse(token.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture) : ulong.Parse(token, CultureInfo.InvariantCulture);
		return number * multiplier;
	}
}
