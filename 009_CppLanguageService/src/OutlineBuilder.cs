using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CppEngine.Outlining;
using ZalmeZa;

/// <summary>
/// Finds the structure of a file's text that the parser does not report: the blocks of comment
/// lines, the runs of #include and #define lines that fold together, and the comments that match
/// the comment grouping rules (e.g. "TODO:" lines, banner comments).
/// </summary>
internal static class OutlineBuilder
{
	/// <summary>
	/// One foldable run of lines found in the text.
	/// </summary>
	[Serializable]
	public struct OutlineRecord
	{
		public enum RecordKind
		{
			Comment,
			Includes,
			Defines,
		}

		public RecordKind Kind;
		public int StartLine;
		public int EndLine;
		/// <summary>The text shown for the run while it is folded.</summary>
		public string Text;
	}

	/// <summary>
	/// One comment that matched a comment grouping rule (or contains a task keyword).
	/// </summary>
	[Serializable]
	public struct RuleRecord
	{
		/// <summary>The ID of the rule, or the keyword for a task comment.</summary>
		public string RuleID;
		/// <summary>The rule's name for the comment, made from its NameFormat and the match.</summary>
		public string Name;
		public int StartLine;
		public int EndLine;
	}

	public class Result
	{
		public RuleRecord[] Rules;
		/// <summary>The comment blocks as gaps and lengths (see LineSpan).</summary>
		public LinkedList<LineSpan> CommentBlocks;
		public OutlineBlock[] Blocks;
		public OutlineRecord[] Records;
		/// <summary>The foldable blocks the source outliner found in the text (scopes, #if branches, regions, comments...).</summary>
		public Statement[] Nodes;
	}

	enum LineClass
	{
		Code,
		Blank,
		Comment,
		Include,
		Define,
	}

	/// <summary>
	/// Reads the structure of the text. Runs of comment lines of at least two lines become
	/// foldable blocks; runs of #include / #define lines become foldable once they reach the
	/// thresholds of the settings (0 turns the grouping off).
	/// </summary>
	public static Result Build(string path, SourceText text, ParsedTranslationUnit.ParseResults data, bool colorize, StructuralParserSettings settings, ParserOptions options)
	{
		string[] lines = (text?.Text ?? "").Split('\n');
		var classes = Classify(lines);

		var records = new List<OutlineRecord>();
		var rules = new List<RuleRecord>();
		var blocks = new LinkedList<LineSpan>();
		int previousEnd = 0;
		for (int i = 0; i < lines.Length;)
		{
			var kind = classes[i];
			int end = i;
			while (end + 1 < lines.Length && classes[end + 1] == kind)
				end++;

			if (kind == LineClass.Comment)
			{
				blocks.AddLast(new LineSpan(i - previousEnd, end - i + 1));
				previousEnd = end + 1;
				string comment = string.Join("\n", lines, i, end - i + 1);
				if (end > i)
					records.Add(new OutlineRecord { Kind = OutlineRecord.RecordKind.Comment, StartLine = i, EndLine = end, Text = FirstWords(lines[i]) });
				rules.AddRange(MatchRules(comment, i, end, settings));
			}
			else if (kind == LineClass.Include && settings.IncludeGroupingThreshold > 0 && end - i + 1 >= settings.IncludeGroupingThreshold)
				records.Add(new OutlineRecord { Kind = OutlineRecord.RecordKind.Includes, StartLine = i, EndLine = end, Text = "#include ..." });
			else if (kind == LineClass.Define && settings.DefineGroupingThreshold > 0 && end - i + 1 >= settings.DefineGroupingThreshold)
				records.Add(new OutlineRecord { Kind = OutlineRecord.RecordKind.Defines, StartLine = i, EndLine = end, Text = "#define ..." });
			i = end + 1;
		}

		var outlineBlocks = records.Select(r => new OutlineBlock
		{
			Start = new SourceCoordinates(r.StartLine, 0),
			End = new SourceCoordinates(r.EndLine, lines[r.EndLine].TrimEnd('\r').Length),
			CollapsedText = r.Text,
			Collapsed = false,
		}).ToArray();

		// The outliner reads the text itself; no token data of the parse is handed to it, so no
		// range of the text counts as skipped by the preprocessor.
		Statement[] nodes = text == null ? null : Outliner.Outline(path, text, default(NativeResultReader.ResultData), true, settings).Blocks;

		return new Result { Rules = rules.ToArray(), CommentBlocks = blocks, Blocks = outlineBlocks, Records = records.ToArray(), Nodes = nodes };
	}

	static LineClass[] Classify(string[] lines)
	{
		var result = new LineClass[lines.Length];
		bool inBlockComment = false;
		for (int i = 0; i < lines.Length; i++)
		{
			string line = lines[i].Trim();
			if (inBlockComment)
			{
				result[i] = LineClass.Comment;
				if (line.Contains("*/"))
					inBlockComment = false;
				continue;
			}
			if (line.Length == 0)
				result[i] = LineClass.Blank;
			else if (line.StartsWith("//"))
				result[i] = LineClass.Comment;
			else if (line.StartsWith("/*"))
			{
				result[i] = LineClass.Comment;
				inBlockComment = !line.Substring(2).Contains("*/");
			}
			else if (line.StartsWith("#"))
			{
				string directive = line.Substring(1).TrimStart();
				result[i] = directive.StartsWith("include") ? LineClass.Include : directive.StartsWith("define") ? LineClass.Define : LineClass.Code;
			}
			else
				result[i] = LineClass.Code;
		}
		return result;
	}

	static string FirstWords(string line)
	{
		string text = line.Trim().TrimEnd('\r');
		return text.Length > 60 ? text.Substring(0, 60) + "..." : text;
	}

	static IEnumerable<RuleRecord> MatchRules(string comment, int startLine, int endLine, StructuralParserSettings settings)
	{
		foreach (var keyword in settings.TODOKeywords ?? new string[0])
		{
			if (!string.IsNullOrEmpty(keyword) && comment.IndexOf(keyword, StringComparison.Ordinal) >= 0)
				yield return new RuleRecord { RuleID = keyword, Name = keyword, StartLine = startLine, EndLine = endLine };
		}
		foreach (var rule in settings.CommentGroupingRules ?? new CommentGroupingRule[0])
		{
			if (endLine - startLine + 1 < rule.MinLines)
				continue;
			foreach (var variant in rule.Variants ?? new CommentVariant[0])
			{
				var match = variant.Regex?.Match(comment);
				if (match == null || !match.Success)
					continue;
				string name = variant.NameFormat != null ? FormatName(variant.NameFormat, match) : rule.DisplayText;
				yield return new RuleRecord { RuleID = rule.ID, Name = name, StartLine = startLine, EndLine = endLine };
				break;
			}
		}
	}

	/// <summary>
	/// Fills {0}, {1}... of the name format with the groups of the match ({0} is the whole match).
	/// </summary>
	static string FormatName(string format, RegexMatch match)
	{
		try
		{
			return string.Format(format, match.Groups.Select(g => (object)g.Content).ToArray());
		}
		catch (FormatException)
		{
			return format;
		}
	}

	/// <summary>
	/// Takes out of the folding the brace scopes that span exactly the lines of a scope region of
	/// the parse data, so that a function body is folded once (by its region), not twice.
	/// </summary>
	public static void AdjustFunctionOutlining(Statement[] nodes, FoldingRegion[] regions)
	{
		if (nodes == null || regions == null || regions.Length == 0)
			return;
		var regionLines = new HashSet<KeyValuePair<int, int>>(regions.Select(r => new KeyValuePair<int, int>(r.Start.Line, r.End.Line)));
		foreach (var node in nodes)
		{
			if (node is Statement.ControlStatement && node.Range.IsValid && regionLines.Contains(new KeyValuePair<int, int>(node.Range.Start.Line, node.Range.End.Line)))
				node.FoldedElsewhere = true;
		}
	}
}
