/*
 * Computes indentation edits for a range of C++ lines. FindBlockContext walks tokens back from a
 * position to the enclosing unmatched "{" and classifies that block. GetStatementsInRange then
 * reads the statements of that block that lie between two coordinates. An instance built with that
 * context gets ApplyIndent for each statement, which hands its private IndentationEditor to the
 * statement; the editor collects line overrides, scopes and positioned operations. FormatLines
 * must come last: it turns everything queued into text-span edits, sorted so that later positions
 * come first.
 */
using System.Collections.Generic;
using ZalmeZa;
using CppEngine.Statements;

internal class SmartIndenter
{
	/// <summary>
	/// The editor's dynamic indentation, which creates a DynamicIndentTracker, is on only when
	/// parenthesis-based indentation is enabled and existing parameter indentation is not kept.
	/// </summary>
	public SmartIndenter(BlockContext context, StatementFormattingSettings settings, int firstLine, int lastLine, EditorOptions options)
	{
		this.context = context;
		this.settings = settings;
		editor = new IndentationEditor(firstLine, lastLine, options, (this.settings.Indentation.EnableParenthesisBasedIndentation && !this.settings.Indentation.KeepExistingParameterIndentation));
	}

	/// <summary>
	/// Orders spans in descending order, by start line and then by start index, so (3,0), (5,2),
	/// (5,8) sort to (5,8), (5,2), (3,0). Applying edits in that order never shifts the coordinates
	/// of a span that has not been applied yet.
	/// </summary>
	public static int CompareSpans(KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> a, KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string> b)
	{
		if (a.Key.iStartLine != b.Key.iStartLine)
			return -a.Key.iStartLine.CompareTo(b.Key.iStartLine);
		return -a.Key.iStartIndex.CompareTo(b.Key.iStartIndex);
	}

	/// <summary>
	/// Directives are enumerated from the context position and fed, as a token stream, to an
	/// IndentationRunner. A global context reads statements directly; any other context first reads
	/// the leading block and returns an empty list when there is none.
	/// </summary>
	public static List<FormattableStatement> GetStatementsInRange(PreprocessorLines.LineTokenizer tokenizer, bool flag, BlockContext context, CodeModel model, SourceCoordinates start, SourceCoordinates end, bool stopAtEnd, StatementFormattingSettings settings, List<CodeModel.LineRecord> lines = null)
	{
		var directives = tokenizer.EnumerateDirectives(context.Position.Line, context.Position.CharOffset, lines);
		var result = new List<FormattableStatement>();
		using (var runner = new IndentationRunner(model.EnumerateTokens(directives, flag, true), flag, settings, null, stopAtEnd ? end.Line : -1, stopAtEnd ? end.CharOffset : -1))
		{
			// With stopAtEnd false, the runner gets -1 for both end values and neither stops early
			// nor keeps a cut statement.
			runner.StopAtEnd = stopAtEnd;
			runner.KeepCutStatement = stopAtEnd;
			IEnumerable<FormattableStatement> statements;
			if (context.Kind == BlockKind.Global)
				statements = runner.ReadStatements();
			else
			{
				var root = runner.ReadLeadingBlock();
				if (root == null)
					return result;
				statements = root.c_2();
			}

			// A statement is kept only if its first token starts at or after start and its last
			// token starts at or before end; an invalid coordinate disables its bound. The loop
			// breaks at the first statement past end, so nothing after it is returned.
			foreach (var statement in statements)
			{
				var firstNode = statement.f_2();
				var statementStart = new SourceCoordinates(firstNode.Line.LineNumber, firstNode.Token.Start);
				if (start.Valid && statementStart < start)
					continue;
				var lastNode = statement.g_2();
				var statementEnd = new SourceCoordinates(lastNode.Line.LineNumber, lastNode.Token.Start);
				if (end.Valid && statementEnd > end)
					break;
				result.Add(statement);
			}
		}

		return result;
	}

	/// <summary>
	/// Despite its name, useStart selects the token's end offset, which QueueDedentEdit uses to
	/// address the whitespace after a token. A node with no line maps to (0,0).
	/// </summary>
	private static SourceCoordinates GetCoordinates(CodeModel.CodeNode node, bool useStart = false)
	{
		if (node.Line == null)
			return new SourceCoordinates(0, 0);
		return new SourceCoordinates(node.Line.LineNumber, useStart ? node.Token.End : node.Token.Start);
	}

	/// <summary>
	/// The brace counting shows that tokens arrive in reverse document order from the given offset.
	/// A "}" therefore opens a nested block and a "{" closes one. For "{ a; { b; }" read backwards,
	/// the "}" raises nesting to 1, the inner "{" lowers it to 0, and the outer "{" is found while
	/// nesting is 0.
	/// </summary>
	public static BlockContext FindBlockContext(PreprocessorLines.LineTokenizer tokenizer, int offsetFromBeginningOfFile, int startLine)
	{
		PreprocessorLines.TokenSpan previous = default(PreprocessorLines.TokenSpan);
		int nesting = 0;
		using (var tokens = tokenizer.EnumerateTokens(false, startLine, offsetFromBeginningOfFile, true).GetEnumerator())
		{
			while (true)
			{
				// Running out of tokens means no enclosing brace, so the context is global,
				// positioned at the last token seen or at a default span if there was none.
				if (!tokens.MoveNext())
					return new BlockContext { Kind = BlockKind.Global, Name = "", Position = new SourceCoordinates(previous.Line, previous.Token.Start) };
				if (tokens.Current.Token.Category == CharClassifier.KeywordCategory.Punctuation)
				{
					string tokenText = tokenizer.GetTokenText(tokens.Current);
					if (tokenText == "}")
						nesting++;
					else if (tokenText == "{")
					{
						if (nesting-- == 0)
							break;
					}
				}
				previous = tokens.Current;
			}

			// Name holds the whitespace that leads the brace's line, which FormatLines later uses
			// as the base indent. IsOpen is true when the brace is not the first non-blank token:
			// for "    {" the start is 4, equal to the indent length, so it is false; for "if (x)
			// {" it is true.
			string indent = IndentationHelper.GetLeadingWhitespace(tokenizer.GetLine(tokens.Current.Line));

			var result = new BlockContext { Kind = BlockKind.Block, Position = new SourceCoordinates(tokens.Current.Line, tokens.Current.Token.Start), Name = indent, IsOpen = tokens.Current.Token.Start != indent.Length };

			if (!tokens.MoveNext())
				return result;

			// A ")" just before the brace is skipped back to its matching "(" with its own nesting
			// count. If the token before that is "switch", the block is a case block.
			if (tokenizer.GetTokenText(tokens.Current) == ")")
			{
				for (int nestedCount = 0; ;)
				{
					if (!tokens.MoveNext())
						return result;
					if (tokens.Current.Token.Category == CharClassifier.KeywordCategory.Punctuation)
					{
						string tokenText = tokenizer.GetTokenText(tokens.Current);
						if (tokenText == ")")
							nestedCount++;
						else if (tokenText == "(")
						{
							if (nestedCount-- == 0)
								break;
						}
					}
				}

				if (!tokens.MoveNext())
					return result;
				if (tokenizer.GetTokenText(tokens.Current) == "switch")
					result.Kind = BlockKind.Case;

				return result;
			}

			// Otherwise comments, identifiers and "::" are walked over until another category or
			// operator ends the walk. The loop can only reach "namespace" if it is classified as
			// an identifier, and reaching it marks a namespace block, as in "namespace a::b {".
			while (true)
			{
				if (!tokens.MoveNext())
					return result;
				if (tokens.Current.Token.Category == CharClassifier.KeywordCategory.Comment)
					continue;
				if (tokens.Current.Token.Category != CharClassifier.KeywordCategory.Identifier && tokens.Current.Token.Category != CharClassifier.KeywordCategory.Operator)
					break;
				string tokenText = tokenizer.GetTokenText(tokens.Current);
				if (tokens.Current.Token.Category == CharClassifier.KeywordCategory.Operator && tokenText != "::")
					break;
				if (tokenText == "namespace")
				{
					result.Kind = BlockKind.Namespace;
					break;
				}
			}

			return result;
		}
	}

	/// <summary>
	/// A case block adds one level for case contents and one for case labels, so 2 when both
	/// settings are on. Block and namespace contents get 1 only when brace indentation is off. The
	/// global and unknown kinds get 0.
	/// </summary>
	public void ApplyIndent(FormattableStatement statement)
	{
		int level;
		switch (context.Kind)
		{
			case BlockKind.Case: level = (settings.Indentation.IndentCaseContents ? 1 : 0) + (settings.Indentation.IndentCaseLabels ? 1 : 0); break;
			case BlockKind.Block: level = (settings.Indentation.IndentBlockContents && !settings.Indentation.IndentBraces ? 1 : 0); break;
			case BlockKind.Namespace: level = (settings.Indentation.IndentNamespaceContents && !settings.Indentation.IndentBraces ? 1 : 0); break;
			default: level = 0; break;
		}

		statement.h_2(settings, level, editor);
	}

	/// <summary>
	/// The context's Name, the whitespace leading the opening brace line, is the base to which
	/// every computed level is added.
	/// </summary>
	public List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> FormatLines(ITextBuffer buffer, int indentSize, bool useTabs) => editor.ComputeEdits(buffer, context.Name, indentSize, useTabs, settings.Indentation.UseNewIndentationEngine);

	/// <summary>
	/// Kind is Global, Block, Case or Namespace when built by FindBlockContext. Position is the
	/// brace, or for a global context the last token scanned.
	/// </summary>
	public struct BlockContext
	{
		public BlockKind Kind;
		public string Name;
		public bool IsOpen;
		public SourceCoordinates Position;
	}

	private readonly BlockContext context;
	private readonly StatementFormattingSettings settings;
	private readonly IndentationEditor editor;

	internal void ResetIndentAt(int line)
	{
		// The int.MinValue override makes line enumeration give this line an empty new
		// indentation.
		editor.SetLineOverride(line, int.MinValue);
	}

	/// <summary>
	/// Statements report formatting needs to this visitor through queued operations, line overrides
	/// and scopes. ComputeEdits consumes all three in one pass over the lines from firstLine to
	/// lastLine.
	/// </summary>
	private class IndentationEditor : FormatVisitor
	{
		private readonly int firstLine, lastLine;
		private readonly EditorOptions options;
		private readonly bool dynamicIndentation;
		/// <summary>
		/// Indexed by line minus firstLine: -1 means no override, a value of 0 or more is a level
		/// count above the base indent, and int.MinValue clears the indentation.
		/// </summary>
		private List<int> lineOverrides = new List<int>();
		private List<IndentScope> scopes = new List<IndentScope>();
		private List<IndentOperation> operations = new List<IndentOperation>();

		public IndentationEditor(int firstLine, int lastLine, EditorOptions options, bool dynamicIndentation)
		{
			this.firstLine = firstLine;
			this.lastLine = lastLine;
			this.options = options;
			this.dynamicIndentation = dynamicIndentation;
		}

		/// <summary>
		/// A node that starts its line gets an InsertLine operation, which joins it to the previous
		/// line. Otherwise the whitespace before it is replaced, unless it already equals the text.
		/// </summary>
		public void QueueIndentEdit(CodeModel.CodeNode node, string text)
		{
			if (node.Line == null)
				return;
			if (!node.StartsLine && node.LeadingSpace == text)
				return;
			if (node.StartsLine)
				operations.Add(new IndentOperation { Kind = IndentKind.InsertLine, Position = GetCoordinates(node), IsLeading = true, Text = text });
			else
				operations.Add(new IndentOperation { Kind = IndentKind.Replace, Position = GetCoordinates(node), IsLeading = true, Text = text });
		}

		/// <summary>
		/// This operation is trailing, so ComputeEdits replaces the whitespace run after the node's
		/// token end rather than the run before it.
		/// </summary>
		public void QueueDedentEdit(CodeModel.CodeNode node, string text)
		{
			if (node.Line == null)
				return;
			operations.Add(new IndentOperation { Kind = IndentKind.Replace, Position = GetCoordinates(node, true), IsLeading = false, Text = text });
		}

		/// <summary>
		/// A node at line start becomes a level override for its whole line. A mid-line node
		/// becomes an Indent operation, which breaks the line before the node.
		/// </summary>
		public void QueueIndentLevels(CodeModel.CodeNode node, int count)
		{
			if (node.Line == null)
				return;
			if (node.StartsLine)
			{
				MarkLineOverride(node, count);
				return;
			}
			operations.Add(new IndentOperation { Kind = IndentKind.Indent, Position = GetCoordinates(node), IsLeading = true, Count = count });
		}

		public void SetLineOverride(int line, int level)
		{
			int index = line - firstLine;
			if (index < 0)
				return;
			while (lineOverrides.Count <= index)
				lineOverrides.Add(-1);
			if (level < 0)
				level = int.MinValue;
			lineOverrides[index] = level;
		}

		public void MarkLineOverride(CodeModel.CodeNode node, int level)
		{
			if (node.Line == null || !node.StartsLine)
				return;
			SetLineOverride(node.Line.LineNumber, level);
		}

		public List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> ComputeEdits(ITextBuffer buffer, string baseIndent, int indentSize, bool useTabs, bool useNewEngine)
		{
			var edits = new List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>>();
			// Both lists are sorted by position so that one forward cursor over operations, and
			// the tracker's scope cursor, can advance in step with the lines.
			operations.Sort(IndentOperation.ComparePosition);
			scopes.Sort(IndentScope.ComparePosition);

			var tracker = dynamicIndentation ? new DynamicIndentTracker(scopes, indentSize, useTabs) : null;
			int operationIndex = 0;
			foreach (var line in (useNewEngine ? CollectLines(buffer, baseIndent, indentSize, useTabs) : EnumerateLines(buffer, baseIndent, indentSize, useTabs)))
			{
				int consumedEnd = 0;
				bool mergedWithPrevious = false;
				string newIndent = line.NewText;
				// When a block scope is active, the tracker may replace the computed indentation
				// with one aligned to that scope.
				tracker?.EnterLine(line.LineNumber, line.OldText.Length, line.Indent, ref newIndent);

				while (operationIndex < operations.Count && operations[operationIndex].Position.Line == line.LineNumber)
				{
					var operation = operations[operationIndex];

					int start;
					int end;
					// A leading operation covers the whitespace run ending at its offset, and a
					// trailing one covers the run starting there. In "int  x", a leading operation
					// at offset 5 covers 3 to 5.
					if (operation.IsLeading)
					{
						end = operation.Position.CharOffset;
						start = operation.Position.CharOffset;
						for (; start > 0; start--)
							if (line.Text[start - 1] != ' ' && line.Text[start - 1] != '\t')
								break;
					}
					else
					{
						start = operation.Position.CharOffset;
						end = start;
						for (; end < line.Text.Length; end++)
							if (line.Text[end] != ' ' && line.Text[end] != '\t')
								break;
					}

					// consumedEnd prevents overlapping spans on one line. An operation whose span
					// starts inside an earlier one is skipped but still consumed.
					if (start >= consumedEnd)
					{
						consumedEnd = end;
						string existingText = line.Text.Substring(start, end - start);

						switch (operation.Kind)
						{
							case IndentKind.Replace:
								{
									// Only text beyond the old leading whitespace is replaced, so
									// this edit cannot overlap the whole-line indent edit. An
									// empty span at the very end of the line is left alone.
									if (existingText != operation.Text && (start >= line.OldText.Length && (start < line.Text.Length || existingText != "")))
									{
										edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line.LineNumber, iEndLine = line.LineNumber, iStartIndex = start, iEndIndex = end }, operation.Text ?? ""));
										tracker?.ShiftAfterText(start, end - start, operation.Text?.Length ?? 0);
									}

									break;
								}
							case IndentKind.InsertLine:
								{
									// The span runs from the last non-blank character of the
									// previous line to the end of this line's leading whitespace,
									// so the two lines become one. mergedWithPrevious then
									// suppresses this line's own indent edit, which would overlap
									// it.
									if (line.LineNumber > 0 && start == 0)
									{
										var previousLine = buffer.GetLine(line.LineNumber - 1);
										int trimmedEnd = previousLine.Length;
										for (; trimmedEnd > 0; trimmedEnd--)
											if (previousLine[trimmedEnd - 1] != '\t' && previousLine[trimmedEnd - 1] != ' ')
												break;
										edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line.LineNumber - 1, iEndLine = line.LineNumber, iStartIndex = trimmedEnd, iEndIndex = end }, operation.Text ?? ""));
										tracker?.RestoreAfterBlock(trimmedEnd, end, operation.Text?.Length ?? 0);
										mergedWithPrevious = true;
									}
									break;
								}
							// The indent is the base plus Count levels, unless the tracker
							// substitutes a scope-aligned one. It is prefixed with the buffer's
							// newline, so the node moves to a new line.
							case IndentKind.Indent:
								{
									string indent = baseIndent;
									for (int level = 0; level < operation.Count; level++)
										IndentationHelper.Indent(ref indent, indentSize, useTabs);

									tracker?.ShiftForBlock(start, end - start, operation.Count, ref indent);

									edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line.LineNumber, iEndLine = line.LineNumber, iStartIndex = start, iEndIndex = end }, buffer.GetNewLine(line.LineNumber) + indent));
									break;
								}
						}
					}
					operationIndex++;
				}

				// Throws if the tracker has lost step with the line sequence, then activates
				// scopes that begin later on this line.
				tracker?.VerifyLine(line.LineNumber);

				// The leading whitespace is replaced only when it changes and the line has other
				// text; a whitespace-only line has OldText equal to Text and is left untouched.
				if (!mergedWithPrevious && newIndent != line.OldText && line.OldText != line.Text)
					edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line.LineNumber, iEndLine = line.LineNumber, iStartIndex = 0, iEndIndex = line.OldText.Length }, newIndent));
			}

			edits.Sort(CompareSpans);
			return edits;
		}

		/// <summary>
		/// Produces lines lazily. A blank line whose whitespace differs from the last line's
		/// indentation is passed through unchanged. An override of 0 or more gives the base indent
		/// plus that many levels. Other lines keep their offset from the previous line, through
		/// RebaseIndent, or keep their own indent when there is no previous line.
		/// </summary>
		private IEnumerable<IndentedLine> EnumerateLines(ITextBuffer buffer, string baseIndent, int indentSize, bool useTabs)
		{
			string previousOldIndent = null, previousNewIndent = null, oldIndent = null, newIndent = null;
			int lineCount = lastLine - firstLine + 1;
			for (int i = 0; i < lineCount; i++)
			{
				string text = buffer.GetLine(i + firstLine),
					indent = IndentationHelper.GetLeadingWhitespace(text);
				bool clearIndent = false;
				int lineOverride = i < lineOverrides.Count ? lineOverrides[i] : -1;
				// The previous-indent variables are still updated after such a blank line, from
				// values it did not change.
				if (text.Trim(' ', '\t') == "" && indent != oldIndent)
				{
					yield return new IndentedLine { LineNumber = firstLine + i, NewText = indent, OldText = indent, Text = text, Indent = lineOverride };
				}
				else
				{
					oldIndent = indent;
					if (lineOverride >= 0)
					{
						newIndent = baseIndent;
						int levels = lineOverrides[i];
						if (levels > 0)
							for (int level = 0; level < levels; level++)
								IndentationHelper.Indent(ref newIndent, indentSize, useTabs);
					}
					else
					{
						if (previousOldIndent == null || previousNewIndent == null)
							newIndent = oldIndent;
						else
							newIndent = IndentationHelper.RebaseIndent(previousOldIndent, oldIndent, previousNewIndent, indentSize, useTabs);
						if (lineOverride == int.MinValue)
							clearIndent = true;
					}

					if (clearIndent)
						yield return new IndentedLine { LineNumber = firstLine + i, NewText = "", OldText = oldIndent, Text = text, Indent = lineOverride };
					else
						yield return new IndentedLine { LineNumber = firstLine + i, NewText = newIndent, OldText = oldIndent, Text = text, Indent = lineOverride };
				}

				previousOldIndent = oldIndent;
				previousNewIndent = newIndent;
			}
		}

		/// <summary>
		/// Applies the same per-line rules as EnumerateLines but builds the whole list before
		/// ComputeEdits reads any line; it is chosen when the new indentation engine is on.
		/// </summary>
		private IEnumerable<IndentedLine> CollectLines(ITextBuffer buffer, string baseIndent, int indentSize, bool useTabs)
		{
			string previousOldIndent = null, previousNewIndent = null, oldIndent = null, newIndent = null;
			int lineCount = lastLine - firstLine + 1;
			List<IndentedLine> result = new List<IndentedLine>();
			for (int i = 0; i < lineCount; i++)
			{
				string text = buffer.GetLine(i + firstLine);
				string indent = IndentationHelper.GetLeadingWhitespace(text);
				bool clearIndent = false;
				int lineOverride = i < lineOverrides.Count ? lineOverrides[i] : -1;
				if (text.Trim(' ', '\t') == "" && indent != oldIndent)
					result.Add(new IndentedLine { LineNumber = firstLine + i, NewText = indent, OldText = indent, Text = text, Indent = lineOverride });
				else
				{
					oldIndent = indent;
					if (lineOverride >= 0)
					{
						newIndent = baseIndent;
						int levels = lineOverrides[i];
						if (levels > 0)
							for (int level = 0; level < levels; level++)
								IndentationHelper.Indent(ref newIndent, indentSize, useTabs);
					}
					else
					{
						if (previousOldIndent == null || previousNewIndent == null)
							newIndent = oldIndent;
						else
							newIndent = IndentationHelper.RebaseIndent(previousOldIndent, oldIndent, previousNewIndent, indentSize, useTabs);

						if (lineOverride == int.MinValue)
							clearIndent = true;
					}

					if (clearIndent)
						result.Add(new IndentedLine { LineNumber = firstLine + i, NewText = "", OldText = oldIndent, Text = text, Indent = lineOverride });
					else
						result.Add(new IndentedLine { LineNumber = firstLine + i, NewText = newIndent, OldText = oldIndent, Text = text, Indent = lineOverride });
				}
				previousOldIndent = oldIndent;
				previousNewIndent = newIndent;
			}

			return result;
		}

		/// <summary>
		/// Adds a whole-indent replacement unless the indentation does not change or the old
		/// indentation is the entire line.
		/// </summary>
		private void AddLineEdit(List<KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>> edits, int line, string oldText, string newText, string currentText)
		{
			if (newText == oldText)
				return;
			if (oldText == currentText)
				return;
			edits.Add(new KeyValuePair<Microsoft.VisualStudio.TextManager.Interop.TextSpan, string>(new Microsoft.VisualStudio.TextManager.Interop.TextSpan { iStartLine = line, iEndLine = line, iStartIndex = 0, iEndIndex = oldText.Length }, newText));
		}

		public EditorOptions Options => options;

		/// <summary>
		/// Scopes with an invalid start or end node are dropped, so scopes that do not exist never
		/// affect alignment.
		/// </summary>
		public void AddScope(CodeModel.CodeNode start, CodeModel.CodeNode end, bool isBlockScope)
		{
			if (!start.IsValid() || !end.IsValid())
				return;
			scopes.Add(new IndentScope(start, end, isBlockScope));
		}

		private enum IndentKind
		{
			Replace,
			InsertLine,
			Indent
		}
		/// <summary>
		/// Text is used by Replace and InsertLine, and Count by Indent. IsLeading selects whether
		/// the whitespace before or after Position is addressed.
		/// </summary>
		private struct IndentOperation
		{
			public IndentKind Kind;
			public SourceCoordinates Position;
			public bool IsLeading;
			public string Text;
			public int Count;

			public static int ComparePosition(IndentOperation a, IndentOperation b) => a.Position == b.Position ? 0 : a.Position < b.Position ? -1 : 1;
		}

		/// <summary>
		/// Text is the whole line, OldText its current leading whitespace, NewText the computed
		/// one, and Indent the raw override value.
		/// </summary>
		private struct IndentedLine
		{
			public int LineNumber;
			public string Text;
			public string NewText;
			public string OldText;
			public int Indent;
		}

		/// <summary>
		/// Follows ComputeEdits line by line and keeps a stack of open scopes. Lines inside a block
		/// scope are aligned to the column where that scope started. columnShift records how far
		/// edits earlier on the current line have moved later columns.
		/// </summary>
		private class DynamicIndentTracker
		{
			private List<IndentScope> scopes;
			private int nextScope;
			private readonly bool useTabs;
			private readonly int indentSize;
			private int columnShift, indentLength, previousIndentLength;
			private Stack<IndentScope> activeScopes = new Stack<IndentScope>();
			private int currentLine = -1;
			private int indentLevel = -1;
			private int previousIndentLevel = -1;
			private string currentIndent, previousIndent;

			public DynamicIndentTracker(List<IndentScope> scopes, int indentSize, bool useTabs)
			{
				this.scopes = scopes;
				this.nextScope = 0;
				this.indentSize = indentSize;
				this.useTabs = useTabs;
			}

			/// <summary>
			/// Pops scopes that ended before the position. Each scope that starts at or before it
			/// and has not yet ended is pushed, with a snapshot of the current indent, length,
			/// shift and level; the nextScope cursor only moves forward.
			/// </summary>
			private void UpdateScopes(SourceCoordinates position, bool inclusive)
			{
				while (activeScopes.Count > 0)
					if (position > activeScopes.Peek().EndPosition)
						activeScopes.Pop();
					else
						break;

				while (nextScope < scopes.Count)
				{
					IndentScope scope = scopes[nextScope];
					if (scope.StartPosition > position)
						break;
					if (!(scope.EndPosition < position))
					{
						scope.SetScopeState(indentLength, currentIndent, columnShift, indentLevel);
						activeScopes.Push(scope);
					}
					nextScope++;
				}
			}

			/// <summary>
			/// The scope indent is applied before the state moves to the new line, so it uses
			/// scopes still open from the previous line.
			/// </summary>
			public void EnterLine(int line, int indentLength, int level, ref string indent)
			{
				ApplyScopeIndent(level, ref indent);

				currentLine = line;
				previousIndent = currentIndent;
				currentIndent = indent;
				columnShift = 0;
				previousIndentLength = this.indentLength;
				this.indentLength = indentLength;
				previousIndentLevel = indentLevel;
				indentLevel = level;

				UpdateScopes(new SourceCoordinates(line, 0), false);
			}

			/// <summary>
			/// Only the innermost scope counts, and only if it is a block scope. If the line's
			/// level exceeds the scope's level, the difference is added: scope level 1 and line
			/// level 3 append two indent units to the padded text.
			/// </summary>
			private void ApplyScopeIndent(int level, ref string indent)
			{
				if (activeScopes.Count > 0 && activeScopes.Peek().IsBlockScope)
				{
					var scopeIndent = activeScopes.Peek().PaddedText;
					if (scopeIndent != null)
					{
						int scopeLevel = activeScopes.Peek().IndentLevel;
						if (scopeLevel != -1 && level > scopeLevel)
						{
							int extraLevels = level - scopeLevel;
							while (extraLevels-- > 0)
								IndentationHelper.Indent(ref scopeIndent, indentSize, useTabs);
						}

						indent = scopeIndent;
					}
				}
			}

			public void VerifyLine(int line)
			{
				if (currentLine != line)
					throw new System.Exception("Dynamic indentation manager error: line mismatch");

				// int.MaxValue as the offset pushes every scope that starts anywhere on this line
				// before the next line is entered.
				UpdateScopes(new SourceCoordinates(line, int.MaxValue), true);
			}

			public void ShiftAfterText(int start, int length, int newLength)
			{
				UpdateScopes(new SourceCoordinates(currentLine, start + length), true);
				// Replacing 3 characters with 1 adds -2, so later columns on the line map two
				// places left.
				columnShift += newLength - length;
			}

			public void ShiftForBlock(int start, int length, int level, ref string indent)
			{
				UpdateScopes(new SourceCoordinates(currentLine, start + length), true);
				ApplyScopeIndent(level, ref indent);

				// After the break, the text at start plus length begins right after the new
				// indent. With indentLength 4 and a span ending at 20, the shift is -16, so a
				// scope starting at column 25 pads 25-4-16=5 spaces after the new indent.
				columnShift = -(start + length - indentLength);
				previousIndent = currentIndent;
				currentIndent = indent;
				previousIndentLevel = indentLevel;
				indentLevel = level;
			}

			/// <summary>
			/// The merged line continues the previous one, so the previous indent and level are
			/// restored. The shift maps this line's columns onto the previous line: with a previous
			/// indent of 4, trimmedEnd 10, a 1-character text, and this line's indent and end both
			/// 8, the shift is 7, and column 12 becomes 4+(12-8+7)=15.
			/// </summary>
			internal void RestoreAfterBlock(int start, int end, int newLength)
			{
				currentIndent = previousIndent == null ? "" : previousIndent;
				indentLevel = previousIndentLevel;
				int offset = end - indentLength;
				columnShift = start + newLength - previousIndentLength - offset;
			}
		}

		/// <summary>
		/// The scope spans from the end of its start token to the start of its end token. Its
		/// alignment state is captured in SetScopeState when the tracker pushes it.
		/// </summary>
		private class IndentScope
		{
			public readonly SourceCoordinates StartPosition, EndPosition;
			public CodeModel.CodeNode startNode, endNode;
			public readonly bool IsBlockScope;
			private string baseText;
			private int shift, baseLength;

			private int indentLevel;

			public IndentScope(CodeModel.CodeNode start, CodeModel.CodeNode end, bool isBlockScope)
			{
				StartPosition = new SourceCoordinates(start.Line.LineNumber, start.Token.End);
				EndPosition = new SourceCoordinates(end.Line.LineNumber, end.Token.Start);
				startNode = start;
				endNode = end;
				IsBlockScope = isBlockScope;
			}

			public static int ComparePosition(IndentScope a, IndentScope b)
			{
				if (a.StartPosition == b.StartPosition)
					return 0;
				if (a.StartPosition < b.StartPosition)
					return -1;
				return 1;
			}

			public int IndentLevel => indentLevel;

			internal void SetScopeState(int baseLength, string text, int shift, int level)
			{
				baseText = text;
				this.baseLength = baseLength;
				this.shift = shift;
				indentLevel = level;
			}

			public string PaddedText
			{
				get
				{
					// For a scope starting at column 12 with a base length of 4 and no shift, 8
					// spaces are appended. A padding of zero or less leaves the base text alone.
					int padding = StartPosition.CharOffset - baseLength + shift;
					return padding <= 0 ? baseText : baseText + new string(' ', padding);
				}
			}
		}
	}
	/// <summary>
	/// FindBlockContext produces only Global, Block, Case and Namespace, and ApplyIndent gives
	/// Unknown zero levels.
	/// </summary>
	public enum BlockKind
	{
		Unknown, Block, Global, Case, Namespace
	}
}
