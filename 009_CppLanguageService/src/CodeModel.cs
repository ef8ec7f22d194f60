using System;
using System.Collections.Generic;
using ZalmeZa;

/// <summary>
/// The token stream of C/C++ text as the editing helpers (indenter, signature rewriter,
/// declaration reader) walk it: each token with the line it is on. Lines are split and
/// classified with a CharClassifier, whose state carries comments and strings across lines.
/// </summary>
public class CodeModel
{
	/// <summary>
	/// One line of the text: its index in the lines handed in, its 0-based line number in the
	/// file and its text.
	/// </summary>
	public class LineRecord
	{
		public int Index;
		public int LineNumber;
		public string Text;
		/// <summary>The line goes on in the next one (it ends in a backslash or inside a block comment).</summary>
		public bool IsContinued;

		/// <summary>The line number (the same as LineNumber).</summary>
		public int Line => LineNumber;
	}

	/// <summary>
	/// A line whose offset in the whole text is known.
	/// </summary>
	public class PositionedLine : LineRecord
	{
		public int StartOffset;
	}

	/// <summary>
	/// A line of the text being preprocessed (PreprocessedTextWriter.ReadTokens), as opposed to a line of a
	/// macro's definition.
	/// </summary>
	public class PreprocessedLine : PositionedLine
	{
	}

	/// <summary>
	/// One token with its line; default(CodeNode) (no line) stands for "no token".
	/// </summary>
	public struct CodeNode
	{
		public LineRecord Line;
		public CharClassifier.KeywordMatch Token;
		/// <summary>The token's text.</summary>
		public string Value;

		public bool IsValid() { return Line != null; }
		public bool Valid => Line != null;
		public string Text => Value;
		public string Content => Value;

		/// <summary>The spaces and tabs right before the token on its line ("" when there are none).</summary>
		public string LeadingSpace
		{
			get
			{
				string text = Line?.Text;
				if (text == null)
					return "";
				int end = Math.Min(Token.Start, text.Length), start = end;
				while (start > 0 && (text[start - 1] == ' ' || text[start - 1] == '\t'))
					start--;
				return text.Substring(start, end - start);
			}
		}
		public int CharOffset => Token.Start;
		/// <summary>Where the token starts: its line number and column, and the text of its line.</summary>
		public TokenLocation Location => new TokenLocation(Line, Token.Start);
		/// <summary>Where the token starts (line number and column).</summary>
		public SourceCoordinates Coordinates => Line == null ? SourceCoordinates.Invalid : new SourceCoordinates(Line.LineNumber, Token.Start);
		/// <summary>True for a token of code, false for a comment.</summary>
		public bool IsCode => Token.Category != CharClassifier.KeywordCategory.Comment && Token.Category != CharClassifier.KeywordCategory.DocComment;
		/// <summary>True when nothing but spaces and tabs stands before the token on its line.</summary>
		public bool StartsLine => Line != null && LeadingSpace.Length >= Token.Start;
	}

	/// <summary>
	/// Where a token starts: the line number (-1 for no token), the column and the text of the
	/// line.
	/// </summary>
	public struct TokenLocation
	{
		readonly LineRecord _Line;
		public readonly int Line;
		public readonly int CharOffset;

		public TokenLocation(LineRecord line, int column)
		{
			_Line = line;
			Line = line?.LineNumber ?? -1;
			CharOffset = column;
		}

		public string LineText => _Line?.Text ?? "";

		public bool Valid => _Line != null;

		public static implicit operator SourceCoordinates(TokenLocation location) => location.Valid ? new SourceCoordinates(location.Line, location.CharOffset) : SourceCoordinates.Invalid;
	}

	readonly CharClassifier _Classifier;

	/// <param name="annotatedKeywords">Extra keywords for the classifier (see CharClassifier).</param>
	/// <param name="directives">Whether '#' lines are read as preprocessor directives.</param>
	public CodeModel(string annotatedKeywords, bool directives)
	{
		_Classifier = new CharClassifier(annotatedKeywords, directives);
	}

	public CharClassifier GetClassifier()
	{
		return _Classifier;
	}

	/// <summary>
	/// Splits text into lines firstLine..lastLine (inclusive, clipped to the text) and classifies
	/// each. A line that continues a comment or string from a line before firstLine is classified
	/// as if from a fresh start; state, when given, is the state to start from.
	/// </summary>
	public IEnumerable<KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>> SplitLines(string text, CharClassifier.KeywordCategory? state, int firstLine, int lastLine)
	{
		var current = state ?? CharClassifier.KeywordCategory.Default;
		int offset = 0, index = 0;
		string[] lines = (text ?? "").Split('\n');
		for (int i = 0; i < lines.Length; i++)
		{
			string line = lines[i].TrimEnd('\r');
			if (i >= firstLine && i <= lastLine)
			{
				var tokens = _Classifier.Tokenize(line, ref current, true);
				yield return new KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>(new PositionedLine { Index = index++, LineNumber = i, Text = line, StartOffset = offset }, tokens);
			}
			offset += lines[i].Length + 1;
		}
	}

	/// <summary>
	/// The tokens of the lines in order, each with its line. skipComments leaves comments out;
	/// skipDirectives leaves out the tokens of preprocessor lines.
	/// </summary>
	public IEnumerable<CodeNode> EnumerateTokens(IEnumerable<KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>> lines, bool skipComments, bool skipDirectives)
	{
		foreach (var line in lines)
		{
			var tokens = line.Value ?? new CharClassifier.KeywordMatch[0];
			if (skipDirectives && tokens.Length > 0 && tokens[0].Category == CharClassifier.KeywordCategory.PreprocessorDirective)
				continue;
			foreach (var token in tokens)
			{
				if (skipComments && (token.Category == CharClassifier.KeywordCategory.Comment || token.Category == CharClassifier.KeywordCategory.DocComment))
					continue;
				string text = line.Key.Text ?? "";
				string value = token.Start >= 0 && token.End <= text.Length && token.End >= token.Start ? text.Substring(token.Start, token.End - token.Start) : null;
				yield return new CodeNode { Line = line.Key, Token = token, Value = value };
			}
		}
	}

	/// <summary>The same as EnumerateTokens.</summary>
	public IEnumerable<CodeNode> Annotate(IEnumerable<KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>> lines, bool skipComments, bool skipDirectives)
	{
		return EnumerateTokens(lines, skipComments, skipDirectives);
	}

	/// <summary>The tokens the statement formatter (IndentationRunner) builds its statements from: the same as EnumerateTokens.</summary>
	public IEnumerable<CodeNode> BuildStatements(IEnumerable<KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>> lines, bool skipComments, bool skipDirectives)
	{
		return EnumerateTokens(lines, skipComments, skipDirectives);
	}

	public IEnumerable<KeyValuePair<LineRecord, CharClassifier.KeywordMatch[]>> EnumerateLines(string text, CharClassifier.KeywordCategory? state, int firstLine, int lastLine) { return SplitLines(text, state, firstLine, lastLine); }
}
