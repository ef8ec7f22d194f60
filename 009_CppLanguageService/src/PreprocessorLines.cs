using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa;
using LineTokens = System.Collections.Generic.KeyValuePair<CodeModel.LineRecord, CharClassifier.KeywordMatch[]>;

/// <summary>Utility functions for classifying preprocessor directives and enumerating the tokens around a text position</summary>
internal static partial class PreprocessorLines
{
	private static SourceCoordinates GetCoordinates(CodeModel.CodeNode node, bool atEnd = false)
	{
		if (node.Line == null)
			return default(SourceCoordinates);
		return new SourceCoordinates(node.Line.LineNumber, atEnd ? node.Token.End : node.Token.Start);
	}

	private static LineColumnRange GetTextRange(CodeModel.CodeNode node)
	{
		if (node.Line == null)
			return null;
		// Fields are filled in an unusual layout: both start fields take the line number and the
		// end fields take the token columns. GetEntriesForToken reads them back in this same
		// layout.
		return new LineColumnRange { StartLine = node.Line.LineNumber, StartColumn = node.Line.LineNumber, EndLine = node.Token.Start, EndColumn = node.Token.End };
	}

	/// <summary>Determines the kind of a conditional preprocessor directive</summary>
	public static DirectiveKind ParseDirective(string text)
	{
		if (text == null)
			return DirectiveKind.None;
		// Leading '#' and spaces are trimmed so that "# ifdef" and "#ifdef" both match; any other
		// directive, including #define, gives None.
		text = text.Trim(' ', '\t', '\r', '\n', '#');
		switch (text)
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

	/// <summary>Helper type which collects all tokens on one of the lines, containing a given text position</summary>
	public class LineTokenizer : IDisposable, ITokenTextSource
	{
		readonly CharClassifier.KeywordCategory initialState, finalState;
		readonly CharClassifier.KeywordMatch[] lineTokens;
		readonly int position, lineIndex;
		readonly string[] lines;
		readonly int lineCount;
		readonly CppTokenizer tokenizer;
		readonly bool isNotDetached;
		readonly ITextBuffer buffer;
		string cachedLine;
		int cachedLineIndex;

		/// <summary>Constructs a tokenizer for the line referenced by a parse context</summary>
		public LineTokenizer(IParseContext a, SourceFileSession b) : this(b, a.SourceText == null ? null : a.SourceText.Split('\n'), a.ChangeNumber, a.LineNumber, a.TextAccessor) { }
		/// <summary>Constructs a tokenizer for the given line, taking its text either from the content lines or from the buffer</summary>
		public LineTokenizer(SourceFileSession doc, string[] contentBuffer, int lineIndex, int position, ITextBuffer buffer)
		{
			string line;
			if (contentBuffer != null)
			{
				if (lineIndex >= contentBuffer.Length)
					throw new Exception("Invalid line index: " + lineIndex);
				line = contentBuffer[lineIndex];
				lines = contentBuffer;
				lineCount = contentBuffer.Length;
			}
			else
			{
				line = buffer.GetLine(lineIndex);
				lineCount = buffer.GetLineCount();
			}
			// The caret position is clamped to the line length so that later token comparisons
			// never look past the end of the line.
			if(position > line.Length)
				position = line.Length;

			var langService = doc.ServiceObject;
			var t = (CppTokenizer)langService.GetTokenizer();

			bool notDetached = doc.IsNotDetached;
			try
			{
				// The state carried over from earlier lines comes from the buffer; if that lookup
				// throws, tokenizing starts from the default state.
				initialState = CppTokenizer.GetTokenCategory(buffer.GetLineLength(lineIndex));
			}
			catch
			{
				initialState = CharClassifier.KeywordCategory.Default;
			}
			CharClassifier.KeywordCategory state = initialState;
			var tokens = t.TokenizeWithState(line, ref state, notDetached);
			if (tokens == null)
				throw new Exception("Cannot tokenize line" + lineIndex);
			lineTokens = tokens;
			finalState = state;
			this.lineIndex = lineIndex;
			this.position = position;
			tokenizer = t;
			isNotDetached = notDetached;
			this.buffer = buffer;
		}
		/// <summary>Returns the tokens that contain, start or end at the current position</summary>
		public TokenSpan[] GetTokensAtCaret()
		{
			var result = new List<TokenSpan>();
			for (int i = 0; i < lineTokens.Length; i++)
			{
				if (lineTokens[i].Start < position && lineTokens[i].End > position)
					return new[] { new TokenSpan { Line = lineIndex, Token = lineTokens[i] } }; //we got token at the exact position, don't return other tokens back
				if (lineTokens[i].End == position || lineTokens[i].Start == position)
					result.Add(new TokenSpan { Line = lineIndex, Token = lineTokens[i] });
			}
			return result.ToArray();
		}
		/// <summary>Returns the characters a token is made of</summary>
		public string GetTokenText(TokenSpan token)
		{
			return GetLine(token.Line).Substring(token.Token.Start, token.Token.GetLength());
		}
		/// <summary>Returns the text of a line, caching the last line read from the buffer</summary>
		public string GetLine(int index)
		{
			if (lines != null)
				return lines[index];
			// Only the last line read from the buffer is cached, so alternating between two lines
			// reads the buffer each time.
			if (cachedLineIndex == index && cachedLine!=null)
				return cachedLine;
			cachedLine = buffer.GetLine(index);
			cachedLineIndex = index;
			return cachedLine;
		}
		/// <summary>Enumerates the tokens of the document starting from a given line, producing one token per iteration</summary>
		/// <param name="forward">Specifies whether to produce tokens in forward or reverse order</param>
		/// <param name="column">Character offset on the start line: tokens before it (forward) or after it (reverse) are skipped</param>
		/// <param name="startLine">Line to start from; -1 means the current line</param>
		/// <param name="skipDirectiveLines">If set to true, lines starting with a preprocessor token are skipped</param>
		public IEnumerable<TokenSpan> EnumerateTokens(bool forward, int column, int startLine = -1, bool skipDirectiveLines = false)
		{
			// When startLine is given, the carried-over state is looked up from the buffer and
			// stays Default if that throws; with -1 the state computed by the constructor is
			// reused.
			int inc = forward ? +1 : -1;
			CharClassifier.KeywordCategory state = CharClassifier.KeywordCategory.Default;
			if (startLine == -1)
			{
				startLine = lineIndex;
				state = initialState;
			}
			else
			{
				try
				{
					state = CppTokenizer.GetTokenCategory(buffer.GetToken(startLine, 0).Line);
				}
				catch
				{
				}
			}

			for (int line = startLine; line >= 0 && line < lineCount; line += inc)
			{
				CharClassifier.KeywordMatch[] lot;
				if (line == lineIndex)
				{
					lot = lineTokens;
					state = finalState;
				}
				else
				{
					// Going backwards, the state from the line before cannot be carried, so each
					// line's incoming state is fetched from the buffer again.
					if (!forward)
					{
						try
						{
							state = CppTokenizer.GetTokenCategory(buffer.GetToken(line, 0).Line);
						}
						catch
						{
						}
					}
					lot = tokenizer.TokenizeWithState(GetLine(line), ref state, isNotDetached);
				}

				// Only the first token decides whether a line counts as a directive; continuation
				// lines of a multi-line macro are not skipped.
				if (skipDirectiveLines && lot != null && lot.Length > 0 && lot[0].Category == CharClassifier.KeywordCategory.Preprocessor)
					continue;

				// The column filter uses the token start, so a token that begins on the other side
				// of the column is dropped even if it spans the column.
				for (int i = forward ? 0 : lot.Length - 1; i >= 0 && i < lot.Length; i += inc)
				{
					//on the start line, only tokens on the requested side of the column are returned
					if (line == startLine)
					{
						if (forward)
						{
							if (lot[i].Start < column)
								continue;
						}
						else if (lot[i].Start > column)
							continue;
					}

					yield return new TokenSpan { Line = line, Token = lot[i] };
				}
			}
		}
		/// <summary>Tokenizes all lines from the start line to the end of the document</summary>
		/// <param name="startLine">Line to start from; -1 means the current line</param>
		/// <param name="clipColumn">If not -1, the text before this column on the start line is replaced with spaces</param>
		/// <param name="directiveLines">List where to record lines starting with a preprocessor token</param>
		internal IEnumerable<LineTokens> EnumerateDirectives(int startLine, int clipColumn, List<CodeModel.LineRecord> directiveLines = null)
		{
			CharClassifier.KeywordCategory last = CharClassifier.KeywordCategory.Default;
			if (startLine == -1)
			{
				startLine = lineIndex;
				last = this.initialState;
			}
			else
				try
				{
					last = CppTokenizer.GetTokenCategory(buffer.GetLineLength(startLine));
				}
				catch
				{
				}

			for (int line = startLine; line < lineCount; line++)
			{
				string text = GetLine(line);
				if (line == startLine && clipColumn != -1)
					text = new string(' ', clipColumn) + GetLine(line).Substring(clipColumn);

				var li = new CodeModel.LineRecord { LineNumber = line, Text = text };
				var lot = tokenizer.TokenizeWithState(text, ref last, isNotDetached);
				if (lot != null && lot.Length > 0)
				{
					if (directiveLines != null && lot[0].Category == CharClassifier.KeywordCategory.Preprocessor)
						directiveLines.Add(li);

					var last_token = lot[lot.Length - 1];
					// A line whose last token is a lone backslash continues onto the next line, as
					// with a multi-line macro.
					if (last_token.GetLength() == 1 && last_token.Start < text.Length && text[last_token.Start] == '\\')
						li.IsContinued = true;
					if (last_token.Category == CharClassifier.KeywordCategory.Comment && last_token.GetLength() >= 2 && last_token.End <= text.Length && text[last_token.Start + 1] != '/')
					{
						//an unterminated block comment continues on the next line
						if (!(text[last_token.End - 2] == '*' && text[last_token.End - 1] == '/'))
							li.IsContinued = true;
					}
				}
				// Lines that produce no tokens are still yielded, with a null or empty token
				// array, so the consumer sees every line.
				yield return new LineTokens(li, lot);
			}
		}

		public void Dispose()
		{
		}
	}

	public enum DirectiveKind { None, If, EndIf, Else }

	public struct TokenSpan
	{
		public int Line;
		public CharClassifier.KeywordMatch Token;
		public LineColumnRange ToTask() { return new LineColumnRange { StartLine = Line, StartColumn = Line, EndLine = Token.Start, EndColumn = Token.End }; }
		public SourceCoordinates StartPosition { get { return new SourceCoordinates(Line, Token.Start); } }
		public SourceCoordinates EndPosition { get { return new SourceCoordinates(Line, Token.End); } }
	}
	public interface ITokenTextSource { string GetTokenText(TokenSpan token); }
	/// <summary>Collects the text ranges of tracked code nodes</summary>
	public class DirectiveTracker
	{
		public struct TrackedEntry
		{
			public bool IsFixed;
			public LineColumnRange Task;
			public TrackedEntry(CodeModel.CodeNode node, bool isFixed)
			{
				this.IsFixed = isFixed;
				this.Task = GetTextRange(node);
			}
		}
		public List<TrackedEntry> Entries = new List<TrackedEntry>();
		public SourceCoordinates Start, End;

		internal LineColumnRange[] GetEntriesForToken(TokenSpan token)
		{
			var ret = new List<LineColumnRange>();
			for (int i = 0; i < Entries.Count; i++)
			{
				if (!Entries[i].IsFixed)
				{
					var tok = Entries[i];
					// Entries that are not fixed are kept only when they are on the token's line
					// and overlap its columns; fixed entries are always returned.
					if (tok.Task == null || tok.Task.StartLine != token.Line || tok.Task.EndColumn < token.Token.Start || tok.Task.EndLine >= token.Token.End)
						continue;
				}
				ret.Add(Entries[i].Task);
			}
			return ret.ToArray();
		}
		internal void AddEntry(CodeModel.CodeNode node, bool isFixed)
		{
			// Nodes without content or without a line are ignored, so every stored entry has a
			// line.
			if (node.Content == null || node.Line == null)
				return;
			Entries.Add(new TrackedEntry(node, isFixed));
		}
		internal LineColumnRange[] GetAllTasks()
		{
			var ret = new List<LineColumnRange>();
			for (int i = 0; i < Entries.Count; i++)
				if (Entries[i].Task != null)
					ret.Add(Entries[i].Task);
			return ret.ToArray();
		}
	}
}
