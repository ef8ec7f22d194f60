using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Expands the macros of a piece of C/C++ code as the preprocessor would, for the preprocessor
/// lens and the macro tooltips: ReadTokens reads the tokens of a range of a source, ExpandMacros replaces each macro
/// use by its definition (object-like and function-like macros, with '#' and '##'), asking a
/// resolver for the definition of each name, and WriteText, WriteExpression and
/// AssembleSourceFragments write the result as text. Conditional blocks (#if) are not evaluated:
/// every line of the range is read.
/// </summary>
public class PreprocessedTextWriter
{
	/// <summary>A source being read: its path and its text.</summary>
	public class SourceDocument
	{
		public readonly string Path;
		public readonly string Text;
		readonly List<int> _LineStarts = new List<int> { 0 };

		public SourceDocument(string path, string text)
		{
			Path = path;
			Text = text ?? "";
			for (int p = 0; p < Text.Length; p++)
				if (Text[p] == '\n')
					_LineStarts.Add(p + 1);
		}

		/// <summary>The 0-based line a character offset is on.</summary>
		public int LineOf(int offset)
		{
			int index = _LineStarts.BinarySearch(Math.Max(0, offset));
			return index >= 0 ? index : ~index - 1;
		}

		public string[] Lines => Text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
	}

	/// <summary>A macro as its #define gives it.</summary>
	public class Macro
	{
		public string Name;
		/// <summary>The parameter names of a function-like macro; null for an object-like one.</summary>
		public string[] Parameters;
		/// <summary>The last parameter is "..." (__VA_ARGS__).</summary>
		public bool IsVariadic;
		public CodeModel.CodeNode[] Body = new CodeModel.CodeNode[0];
	}

	/// <summary>
	/// Gives the definition of a name used on a line (a line of the expanded source is a
	/// CodeModel.PreprocessedLine; one of a macro body is not), or null when the name is no macro there.
	/// </summary>
	public delegate Macro MacroResolver(string macroName, CodeModel.LineRecord useLine);

	readonly CodeModel _Model = new CodeModel(null, true);

	/// <summary>
	/// The tokens of the lines that hold the characters start..end of the source. Comments are
	/// left out when skipComments is set; preprocessor lines are left out unless expressionOnly
	/// says the text is a lone expression.
	/// </summary>
	public List<CodeModel.CodeNode> ReadTokens(SourceDocument source, int start, int end, bool expressionOnly, bool skipComments)
	{
		int firstLine = source.LineOf(start), lastLine = source.LineOf(Math.Max(start, end - 1));
		string[] lines = source.Lines;
		var state = CharClassifier.KeywordCategory.Default;
		var result = new List<CodeModel.CodeNode>();
		int offset = 0;
		for (int n = 0; n < lines.Length && n <= lastLine; n++)
		{
			var tokens = _Model.GetClassifier().Tokenize(lines[n], ref state, true);
			if (n >= firstLine)
			{
				var line = new CodeModel.PreprocessedLine { Index = n - firstLine, LineNumber = n, Text = lines[n], StartOffset = offset };
				var pair = new KeyValuePair<CodeModel.LineRecord, CharClassifier.KeywordMatch[]>(line, tokens);
				result.AddRange(_Model.EnumerateTokens(new[] { pair }, skipComments, !expressionOnly));
			}
			offset += lines[n].Length + 1;
		}
		return result;
	}

	/// <summary>Reads the #define of macroName on the line holding charOffset (with its continuation lines); null when that line defines no such macro.</summary>
	public Macro ReadMacroDefinition(SourceDocument source, int charOffset, string macroName)
	{
		string[] lines = source.Lines;
		int n = source.LineOf(charOffset);
		if (n < 0 || n >= lines.Length)
			return null;
		// A define goes on while its lines end in a backslash.
		var joined = new StringBuilder();
		int last = n;
		for (; last < lines.Length; last++)
		{
			string text = lines[last];
			bool continued = text.EndsWith("\\");
			joined.Append(continued ? text.Substring(0, text.Length - 1) + " " : text);
			if (!continued)
				break;
		}
		string define = joined.ToString();
		int p = 0;
		while (p < define.Length && char.IsWhiteSpace(define[p]))
			p++;
		if (p >= define.Length || define[p] != '#')
			return null;
		p++;
		while (p < define.Length && char.IsWhiteSpace(define[p]))
			p++;
		if (string.CompareOrdinal(define, p, "define", 0, 6) != 0)
			return null;
		p += 6;
		while (p < define.Length && char.IsWhiteSpace(define[p]))
			p++;
		int nameStart = p;
		while (p < define.Length && (char.IsLetterOrDigit(define[p]) || define[p] == '_'))
			p++;
		string name = define.Substring(nameStart, p - nameStart);
		if (name != macroName)
			return null;
		var macro = new Macro { Name = name };
		if (p < define.Length && define[p] == '(')
		{
			int close = define.IndexOf(')', p);
			if (close < 0)
				return null;
			var parameters = define.Substring(p + 1, close - p - 1).Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
			if (parameters.Count > 0 && parameters[parameters.Count - 1].EndsWith("..."))
			{
				macro.IsVariadic = true;
				string named = parameters[parameters.Count - 1].Substring(0, parameters[parameters.Count - 1].Length - 3).Trim();
				parameters[parameters.Count - 1] = named.Length > 0 ? named : "__VA_ARGS__";
			}
			macro.Parameters = parameters.ToArray();
			p = close + 1;
		}
		var line = new CodeModel.PositionedLine { Index = 0, LineNumber = n, Text = define, StartOffset = 0 };
		var state = CharClassifier.KeywordCategory.Default;
		var tokens = _Model.GetClassifier().Tokenize(define, ref state, true).Where(t => t.Start >= p).ToArray();
		macro.Body = _Model.EnumerateTokens(new[] { new KeyValuePair<CodeModel.LineRecord, CharClassifier.KeywordMatch[]>(line, tokens) }, true, false).ToArray();
		return macro;
	}

	/// <summary>The nodes with every macro use replaced by its expansion (macros that expand to themselves stop there, as in C).</summary>
	public CodeModel.CodeNode[] ExpandMacros(CodeModel.CodeNode[] nodes, MacroResolver resolver)
	{
		var cache = new Dictionary<string, Macro>();
		var output = new List<CodeModel.CodeNode>();
		Expand(nodes ?? new CodeModel.CodeNode[0], resolver, cache, new HashSet<string>(), output);
		return output.ToArray();
	}

	static bool IsIdentifier(CodeModel.CodeNode node)
	{
		string value = node.Value;
		return !string.IsNullOrEmpty(value) && (char.IsLetter(value[0]) || value[0] == '_') && value.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
	}

	Macro Resolve(CodeModel.CodeNode node, MacroResolver resolver, Dictionary<string, Macro> cache)
	{
		if (!cache.TryGetValue(node.Value, out var macro))
		{
			macro = resolver?.Invoke(node.Value, node.Line);
			cache[node.Value] = macro;
		}
		return macro;
	}

	void Expand(IList<CodeModel.CodeNode> nodes, MacroResolver resolver, Dictionary<string, Macro> cache, HashSet<string> active, List<CodeModel.CodeNode> output)
	{
		for (int k = 0; k < nodes.Count; k++)
		{
			var node = nodes[k];
			if (!IsIdentifier(node) || active.Contains(node.Value))
			{
				output.Add(node);
				continue;
			}
			var macro = Resolve(node, resolver, cache);
			if (macro == null)
			{
				output.Add(node);
				continue;
			}
			List<CodeModel.CodeNode> replacement;
			if (macro.Parameters == null)
				replacement = Paste(macro.Body.ToList());
			else
			{
				// A function-like macro without an argument list is an ordinary name.
				if (k + 1 >= nodes.Count || nodes[k + 1].Value != "(")
				{
					output.Add(node);
					continue;
				}
				var arguments = ReadArguments(nodes, ref k);
				if (arguments == null)
				{
					output.Add(node);
					continue;
				}
				replacement = Substitute(macro, arguments, resolver, cache, active);
			}
			active.Add(macro.Name);
			Expand(replacement, resolver, cache, active, output);
			active.Remove(macro.Name);
		}
	}

	/// <summary>The arguments of the call whose '(' follows index k (which then points at its ')'); null when the list is not closed.</summary>
	static List<List<CodeModel.CodeNode>> ReadArguments(IList<CodeModel.CodeNode> nodes, ref int k)
	{
		var arguments = new List<List<CodeModel.CodeNode>> { new List<CodeModel.CodeNode>() };
		int depth = 0;
		for (int n = k + 2; n < nodes.Count; n++)
		{
			string value = nodes[n].Value;
			if (value == "(")
				depth++;
			else if (value == ")")
			{
				if (depth == 0)
				{
					k = n;
					if (arguments.Count == 1 && arguments[0].Count == 0)
						arguments.Clear();
					return arguments;
				}
				depth--;
			}
			else if (value == "," && depth == 0)
			{
				arguments.Add(new List<CodeModel.CodeNode>());
				continue;
			}
			arguments[arguments.Count - 1].Add(nodes[n]);
		}
		return null;
	}

	List<CodeModel.CodeNode> Substitute(Macro macro, List<List<CodeModel.CodeNode>> arguments, MacroResolver resolver, Dictionary<string, Macro> cache, HashSet<string> active)
	{
		// The variadic parameter takes the remaining arguments with their commas.
		if (macro.IsVariadic && arguments.Count > macro.Parameters.Length)
		{
			var rest = new List<CodeModel.CodeNode>();
			for (int a = macro.Parameters.Length - 1; a < arguments.Count; a++)
			{
				if (a > macro.Parameters.Length - 1)
					rest.Add(MakeNode(",", CharClassifier.KeywordCategory.Operator, arguments[a].FirstOrDefault()));
				rest.AddRange(arguments[a]);
			}
			arguments = arguments.Take(macro.Parameters.Length - 1).Concat(new[] { rest }).ToList();
		}
		var body = macro.Body;
		var result = new List<CodeModel.CodeNode>();
		for (int b = 0; b < body.Length; b++)
		{
			var node = body[b];
			// '#param' makes a string of the argument as written.
			if (node.Value == "#" && b + 1 < body.Length && Array.IndexOf(macro.Parameters, body[b + 1].Value) is int index && index >= 0)
			{
				var argument = index < arguments.Count ? arguments[index] : new List<CodeModel.CodeNode>();
				string text = string.Join(" ", argument.Select(a => a.Value)).Replace("\\", "\\\\").Replace("\"", "\\\"");
				result.Add(MakeNode("\"" + text + "\"", CharClassifier.KeywordCategory.String, node));
				b++;
				continue;
			}
			int parameter = IsIdentifier(node) ? Array.IndexOf(macro.Parameters, node.Value) : -1;
			if (parameter < 0)
			{
				result.Add(node);
				continue;
			}
			var value = parameter < arguments.Count ? arguments[parameter] : new List<CodeModel.CodeNode>();
			bool pasted = (b > 0 && body[b - 1].Value == "##") || (b + 1 < body.Length && body[b + 1].Value == "##");
			if (pasted)
				result.AddRange(value);
			else
			{
				// An argument is expanded fully before it is put in, unless '##' takes it as written.
				var expanded = new List<CodeModel.CodeNode>();
				Expand(value, resolver, cache, active, expanded);
				result.AddRange(expanded);
			}
		}
		return Paste(result);
	}

	/// <summary>Joins the tokens on both sides of each '##' into one.</summary>
	static List<CodeModel.CodeNode> Paste(List<CodeModel.CodeNode> nodes)
	{
		var result = new List<CodeModel.CodeNode>();
		for (int n = 0; n < nodes.Count; n++)
		{
			if (nodes[n].Value == "##" && result.Count > 0 && n + 1 < nodes.Count)
			{
				var left = result[result.Count - 1];
				result[result.Count - 1] = MakeNode(left.Value + nodes[n + 1].Value, CharClassifier.KeywordCategory.Identifier, left);
				n++;
				continue;
			}
			result.Add(nodes[n]);
		}
		return result;
	}

	/// <summary>A token made during the expansion, placed where the token it comes from is.</summary>
	static CodeModel.CodeNode MakeNode(string value, CharClassifier.KeywordCategory category, CodeModel.CodeNode? origin)
	{
		var line = new CodeModel.PositionedLine { Index = origin?.Line?.Index ?? 0, LineNumber = origin?.Line?.LineNumber ?? 0, Text = value, StartOffset = 0 };
		return new CodeModel.CodeNode { Line = line, Token = new CharClassifier.KeywordMatch(0, value.Length, category), Value = value };
	}

	static bool IsWordChar(char ch)
	{
		return char.IsLetterOrDigit(ch) || ch == '_' || ch == '"' || ch == '\'';
	}

	/// <summary>
	/// Whether a space goes between two tokens written one after the other: always where both
	/// sides are words (or a space would change the tokens); with minimize unset, also after
	/// commas and around operators, as people write them.
	/// </summary>
	static bool NeedsSpace(string previous, string next, bool minimize)
	{
		if (string.IsNullOrEmpty(previous) || string.IsNullOrEmpty(next))
			return false;
		char a = previous[previous.Length - 1], b = next[0];
		if (IsWordChar(a) && IsWordChar(b))
			return true;
		// Two operators written together could read as another one ("+" "+" as "++").
		if (!IsWordChar(a) && !IsWordChar(b) && "+-*/%&|^<>=!:.".IndexOf(a) >= 0 && "+-*/%&|^<>=!:.".IndexOf(b) >= 0)
			return true;
		if (minimize)
			return false;
		if (previous == "," || previous == ";")
			return true;
		if ("([.".IndexOf(a) >= 0 || next == ")" || next == "]" || next == "," || next == ";" || next == "(" || next == "." || next == "->" || previous == "->" || next == "[" || previous == "::" || next == "::")
			return false;
		return true;
	}

	/// <summary>The nodes as one line of text (keepLines puts the tokens of each source line on a line of its own).</summary>
	public static string WriteText(CodeModel.CodeNode[] nodes, bool keepLines)
	{
		return keepLines ? AssembleSourceFragments(nodes, false) : Write(nodes, false);
	}

	/// <summary>An expanded expression as one line; minimizeSpaces writes only the spaces the tokens need.</summary>
	public static string WriteExpression(CodeModel.CodeNode[] nodes, bool minimizeSpaces)
	{
		return Write(nodes, minimizeSpaces);
	}

	static string Write(IEnumerable<CodeModel.CodeNode> nodes, bool minimize)
	{
		var builder = new StringBuilder();
		string previous = null;
		foreach (var node in nodes ?? new CodeModel.CodeNode[0])
		{
			if (string.IsNullOrEmpty(node.Value))
				continue;
			if (NeedsSpace(previous, node.Value, minimize))
				builder.Append(' ');
			builder.Append(node.Value);
			previous = node.Value;
		}
		return builder.ToString();
	}

	/// <summary>
	/// Expanded code as lines: the tokens of each line of the source (and what its macros expanded
	/// to) on one line, indented as the source line was. withLineNumbers puts the 1-based source
	/// line number in front of each.
	/// </summary>
	public static string AssembleSourceFragments(CodeModel.CodeNode[] nodes, bool withLineNumbers)
	{
		var builder = new StringBuilder();
		CodeModel.LineRecord current = null;
		var lineNodes = new List<CodeModel.CodeNode>();
		Action flush = () =>
		{
			if (current == null)
				return;
			if (builder.Length > 0)
				builder.Append('\n');
			if (withLineNumbers)
				builder.Append((current.LineNumber + 1).ToString()).Append(": ");
			builder.Append(lineNodes.Count > 0 ? lineNodes[0].LeadingSpace : "");
			builder.Append(Write(lineNodes, false));
			lineNodes.Clear();
		};
		foreach (var node in nodes ?? new CodeModel.CodeNode[0])
		{
			// Tokens of the source start a new line when their line changes; tokens a macro
			// expanded to stay on the line of the macro's use.
			if (node.Line is CodeModel.PreprocessedLine && !ReferenceEquals(node.Line, current))
			{
				flush();
				current = node.Line;
			}
			else if (current == null)
				current = node.Line;
			lineNodes.Add(node);
		}
		flush();
		return builder.ToString();
	}
}
