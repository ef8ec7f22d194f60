/*
 * Helpers for finding preprocessor directives and tokens around a position. ParseDirective
 * classifies a directive word. LineTokenizer tokenizes the line at a position and walks tokens or
 * lines outward from it. SpanMap holds the spans of directive lines and reports which of them
 * touch a token. Tokenizing a line needs the lexer state at its start, which LineTokenizer reads
 * from the buffer or carries over from the previous line.
 */
using System;
using System.Collections.Generic;

static class DirectiveUtilities
{
	private static ZalmeZa.SourceCoordinates GetCoordinates(ParseTree.DirectiveLine directive, bool end = false)
	{
		return directive.a == null ? new ZalmeZa.SourceCoordinates() : new ZalmeZa.SourceCoordinates(directive.a.c, end ? directive.c.c : directive.c.b);
	}

	private static BraceSpan ToBraceSpan(ParseTree.DirectiveLine directive)
	{
		if(directive.a == null) return null;
		// Line directive.a.c fills both b and a, while directive.c.b and directive.c.c fill d and
		// e. ToSourceSpan uses the same layout for a token's line, start and end.
		return new BraceSpan() { b = directive.a.c, a = directive.a.c, d = directive.c.b, e = directive.c.c };
	}

	public static DirectiveKind ParseDirective(string directive)
	{
		if (directive == null)
			return DirectiveKind.None;

		// Trimming '#' and whitespace from both ends lets "#ifdef", "# endif" and "else\r"
		// classify. Any other word gives None.
		directive = directive.Trim(' ', '\t', '\r', '\n', '#');
		switch (directive)
		{
			case "if":
			case "ifdef":
			case "ifndef":
				return DirectiveKind.If;
			case "endif":
				return DirectiveKind.EndIf;
			case "else":
			case "elif":
				return DirectiveKind.Else;
			default:
				return DirectiveKind.None;
		}
	}

	public class LineTokenizer : IDisposable
	{
		readonly Tokenizer.TokenKind m_InitialKind;
		readonly Tokenizer.TokenKind m_FinalKind;
		readonly Tokenizer.Token[] m_Tokens;
		readonly int m_Column;
		readonly int m_LineIndex;
		readonly string[] m_Lines;
		readonly int m_LineCount;
		readonly SyntaxTokenSource m_TokenSource;
		readonly bool m_IsBuiltDirectly;
		readonly Microsoft.VisualStudio.Package.Source m_Buffer;
		string m_CachedLine;
		int m_CachedLineIndex;

		public LineTokenizer(ParseRequest request, SourceFileSession session)
			: this(session, request.b, request.o, request.e, request.e1)
		{
		}

		/// <summary>
		/// When text is given, its lines come from splitting on '\n', and a line index past the end
		/// throws. Otherwise the buffer supplies the line and the line count. The column is clamped
		/// to the line length. The start state is read from the buffer and falls back to Default if
		/// that throws.
		/// </summary>
		public LineTokenizer(SourceFileSession session, string text, int line, int column, Microsoft.VisualStudio.Package.Source buffer)
		{
			string lineText;
			if (text != null)
			{
				string[] lines = text.Split('\n');
				if (line >= lines.Length)
					throw new Exception("Invalid line index: " + line);
				lineText = lines[line];
				m_Lines = lines;
				m_LineCount = lines.Length;
			}
			else
			{
				lineText = buffer.GetLine(line);
				m_LineCount = buffer.GetLineCount();
			}

			if (column > lineText.Length)
				column = lineText.Length;

			bool isBuiltDirectly = session.IsBuiltDirectly;
			object featureSession = session.Host.CreateFeatureSession();
			SyntaxTokenSource tokenSource = (SyntaxTokenSource)featureSession;
			try
			{
				m_InitialKind = SyntaxTokenSource.GetTokenKind(buffer.f2(line));
			}
			catch
			{
				m_InitialKind = Tokenizer.TokenKind.Default;
			}

			Tokenizer.TokenKind kind = m_InitialKind;
			// kind ends as the state after this line and is kept as m_FinalKind for the lines that
			// follow.
			Tokenizer.Token[] tokens = tokenSource.TokenizeWithKind(lineText, ref kind, isBuiltDirectly);
			if (tokens == null)
				throw new Exception("Cannot tokenize line" + line);

			m_Tokens = tokens;
			m_FinalKind = kind;
			m_LineIndex = line;
			m_Column = column;
			m_TokenSource = tokenSource;
			m_IsBuiltDirectly = isBuiltDirectly;
			m_Buffer = buffer;
		}

		public TokenPosition[] GetTokensAtColumn()
		{
			List<TokenPosition> result = new List<TokenPosition>();
			for (int i = 0; i < m_Tokens.Length; i++)
			{
				// A token that strictly contains the column is returned alone. Otherwise every
				// token starting or ending exactly at the column is returned. For example, with
				// tokens at 0..1 and 1..2, column 1 yields both.
				if (m_Tokens[i].b < m_Column && m_Tokens[i].c > m_Column)
					return new TokenPosition[] { new TokenPosition() { Line = m_LineIndex, Token = m_Tokens[i] } };

				if (m_Tokens[i].c == m_Column || m_Tokens[i].b == m_Column)
					result.Add(new TokenPosition() { Line = m_LineIndex, Token = m_Tokens[i] });
			}
			return result.ToArray();
		}

		public string GetTokenText(TokenPosition position)
		{
			return GetLine(position.Line).Substring(position.Token.b, position.Token.f());
		}

		public string GetLine(int line)
		{
			if (m_Lines != null)
				return m_Lines[line];

			// Buffer reads are cached one line at a time.
			if (m_CachedLineIndex == line && m_CachedLine != null)
				return m_CachedLine;

			m_CachedLine = m_Buffer.GetLine(line);
			m_CachedLineIndex = line;
			return m_CachedLine;
		}

		public IEnumerable<TokenPosition> EnumerateTokens(bool forward, int column, int startLine = -1, bool skipDirectiveLines = false)
		{
			int step = forward ? 1 : -1;
			Tokenizer.Token[] tokens = m_Tokens;
			Tokenizer.TokenKind kind = Tokenizer.TokenKind.Default;
			// Without a startLine, the walk begins at this tokenizer's line with its initial
			// state. Otherwise the state is read from the buffer and stays Default if that read
			// throws.
			if (startLine == -1)
			{
				startLine = m_LineIndex;
				kind = m_InitialKind;
			}
			else
			{
				try
				{
					kind = SyntaxTokenSource.GetTokenKind(m_Buffer.a(startLine, 0).a);
				}
				catch
				{
				}
			}

			for (int line = startLine; line >= 0 && line < m_LineCount; line += step)
			{
				if (line == m_LineIndex)
				{
					tokens = m_Tokens;
					kind = m_FinalKind;
				}
				else
				{
					// Going backward, the state carried from the later line doesn't apply, so each
					// line's start state is re-read from the buffer. Going forward, the state from
					// the previous tokenize carries on.
					if (!forward)
					{
						try
						{
							kind = SyntaxTokenSource.GetTokenKind(m_Buffer.a(line, 0).a);
						}
						catch
						{
						}
					}
					tokens = m_TokenSource.TokenizeWithKind(GetLine(line), ref kind, m_IsBuiltDirectly);
				}

				if (skipDirectiveLines && tokens != null && tokens.Length != 0 && tokens[0].d == Tokenizer.TokenKind.PreprocessorDirective)
					continue;

				for (int i = forward ? 0 : tokens.Length - 1; i >= 0 && i < tokens.Length; i += step)
				{
					// On the starting line, only tokens that start at or after the column
					// (forward) or at or before it (backward) are yielded. Tokens are produced
					// lazily as the caller iterates.
					if (line == startLine)
					{
						if (forward)
						{
							if (tokens[i].b < column)
								continue;
						}
						else if (tokens[i].b > column)
							continue;
					}

					yield return new TokenPosition() { Line = line, Token = tokens[i] };
				}
			}
		}

		public void Dispose()
		{
		}

		internal IEnumerable<KeyValuePair<ParseTree.LineText, Tokenizer.Token[]>> EnumerateLines(int startLine, int column, List<ParseTree.LineText> directiveLines = null)
		{
			Tokenizer.TokenKind state = Tokenizer.TokenKind.Default;
			if (startLine == -1)
			{
				startLine = m_LineIndex;
				state = m_InitialKind;
			}
			else
			{
				try
				{
					state = SyntaxTokenSource.GetTokenKind(m_Buffer.f2(startLine));
				}
				catch
				{
				}
			}

			for(int i = startLine; i < m_LineCount; i++)
			{
				string line;
				// Text before the column becomes spaces, so token offsets keep their columns while
				// only the rest is tokenized.
				if(i == startLine && column != -1)
					line = new string(' ', column) + GetLine(i).Substring(column);
				else
					line = GetLine(i);

				ParseTree.LineText lineText = new ParseTree.LineText()
				{
					c = i,
					a = line
				};

				Tokenizer.Token[] tokens = m_TokenSource.TokenizeWithKind(line, ref state, m_IsBuiltDirectly);
				if(tokens != null && tokens.Length > 0)
				{
					if(directiveLines != null && tokens[0].d == Tokenizer.TokenKind.PreprocessorDirective)
						directiveLines.Add(lineText);
					Tokenizer.Token lastToken = tokens[tokens.Length - 1];
					if(lastToken.f() == 1 && lastToken.b < line.Length && line[lastToken.b] == '\\')
						lineText.b = true;
					if(lastToken.d == Tokenizer.TokenKind.Comment && lastToken.f() >= 2 && lastToken.c <= line.Length)
					{
						if(line[lastToken.b + 1] != '/')
						{
							if(line[lastToken.c - 2] != '*' || line[lastToken.c - 1] != '/')
								lineText.b = true;
						}
					}
				}

				yield return new KeyValuePair<ParseTree.LineText, Tokenizer.Token[]>(lineText, tokens);
			}
		}
	}

	public class SpanMap
	{
		public ZalmeZa.SourceCoordinates StartCoordinates;
		public ZalmeZa.SourceCoordinates EndCoordinates;

		internal BraceSpan[] GetSpansAt(TokenPosition position)
		{
			List<BraceSpan> result = new List<BraceSpan>();
			for (int i = 0; i < Entries.Count; i++)
			{
				if (!Entries[i].IsExcluded)
				{
					SpanEntry entry = Entries[i];
					// Excluded entries are returned whatever the position. Other entries must be
					// on the token's line and overlap its columns. A span ending exactly where the
					// token starts counts as overlapping.
					if (entry.Span == null || entry.Span.b != position.Line || entry.Span.e < position.Token.b || entry.Span.d >= position.Token.c)
						continue;
				}
				result.Add(Entries[i].Span);
			}
			return result.ToArray();
		}

		internal void AddSpan(ParseTree.DirectiveLine directive, bool excluded)
		{
			// Directives lacking an a or e part are not recorded.
			if (directive.e == null || directive.a == null)
				return;
			Entries.Add(new SpanEntry(directive, excluded));
		}

		internal BraceSpan[] GetAllSpans()
		{
			List<BraceSpan> result = new List<BraceSpan>();
			for (int i = 0; i < Entries.Count; i++)
			{
				if (Entries[i].Span != null)
					result.Add(Entries[i].Span);
			}
			return result.ToArray();
		}

		public List<SpanEntry> Entries = new List<SpanEntry>();

		public struct SpanEntry
		{
			public bool IsExcluded;
			public BraceSpan Span;

			public SpanEntry(ParseTree.DirectiveLine directive, bool excluded)
			{
				IsExcluded = excluded;
				Span = ToBraceSpan(directive);
			}
		}
	}

	public struct TokenPosition
	{
		public int Line;
		public Tokenizer.Token Token;

		public BraceSpan ToSourceSpan()
		{
			return new BraceSpan() { b = Line, a = Line, d = Token.b, e = Token.c };
		}

		public ZalmeZa.SourceCoordinates Start
		{
			get { return new ZalmeZa.SourceCoordinates(Line, Token.b); }
		}

		public ZalmeZa.SourceCoordinates End
		{
			get { return new ZalmeZa.SourceCoordinates(Line, Token.c); }
		}
	}

	public enum DirectiveKind
	{
		None = 0,
		If = 1,
		EndIf = 2,
		Else = 3,
	}
}
