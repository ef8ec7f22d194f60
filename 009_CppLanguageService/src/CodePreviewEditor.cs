/*
 * Shows a code snippet as an editable band inside the stored designer text, grays the lines around
 * it, and flags cursor moves that leave it. ShowPreview restores the designer text, inserts the
 * snippet, and records the band's first line (nextInsertPosition) and row count
 * (logContentLength). OnTextChanged then adjusts that count as the user edits inside the band, and
 * GetPreviewLines reads the band back. previewUpdatePending makes the change and cursor handlers
 * ignore ShowPreview's own edits. Tokenizing maps classifier categories to token kinds 0–3, which
 * index the brush array that ApplyTheme builds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

public partial class CodePreviewEditor : CodeEditorBase
{
	/// <summary>
	/// A value of -1 means no preview has been shown yet.
	/// </summary>
	private int nextInsertPosition = -1, logContentLength;
	private string designerContents;
	private bool previewUpdatePending;
	private CharClassifier classifier;

	public CodePreviewEditor() { this.InitializeMyComponents(); }

	public void SetText(string data) { this.Text = designerContents = data; }

	/// <summary>
	/// Returns null when no band exists or it has zero rows; otherwise returns the document text
	/// between the band's start and end positions.
	/// </summary>
	string GetRowContent()
	{ if (nextInsertPosition == -1 || logContentLength == 0) return null;
		else return Document.GetText(new TextDocument.TextPosition(0, nextInsertPosition), new TextDocument.TextPosition(0, nextInsertPosition + logContentLength), null);
	}


	public void ShowPreview(CodeSnippet code, int position)
	{
		// Resetting to the saved designer text discards any earlier preview before the new one is
		// inserted.
		Text = designerContents;

		var lc = code.Lines.Count;
		nextInsertPosition = position;
		logContentLength = lc;

		try
		{
			FireOnDocumentOnlyOnErrors = false;
			// The finally block clears this flag even if writing the snippet throws, so later user
			// edits are tracked again.
			previewUpdatePending = true;
			this.InsertText(new TextDocument.TextPosition(0, position), default(TextDocument.TextPosition), true, "\n");
			SetCursorPosition(new TextDocument.TextPosition(0, position), CodeEditorBase2.EditKind.Programmatic);
			WriteToDesigner(code);
			RefreshColoringFromScratch();
		}
		finally
		{
			previewUpdatePending = false;
		}

		for (int i = 0; i < lc; i++)
			this.DumpDebugInfoForLine(position + i);
		this.RefreshView();

		// Centers the band in the view: for position 40, 10 lines and 20 visible lines, lineAt is
		// 45 and ShowLine gets 35, clamped at 0.
		int lineAt = nextInsertPosition + logContentLength/2;
		this.ShowLine(Math.Max(0, lineAt - VisibleLinesCount/2));
	}


	protected override void OnTextChanged(TextDocument.TextPosition start, TextDocument.TextPosition oldEnd, TextDocument.TextPosition newEnd)
	{
		base.OnTextChanged(start, oldEnd, newEnd);
		if (previewUpdatePending) return;

		// Only edits that start at or after the band start and whose old end lies inside the band
		// change its size; inserting two lines gives delta +2.
		if (start.line >= nextInsertPosition && oldEnd.line < nextInsertPosition + logContentLength)
		{
			int delta = newEnd.line - oldEnd.line;
			// A deletion larger than the band leaves the count unchanged rather than negative.
			if (delta < -logContentLength) return;
			logContentLength += delta;
		}
	}


	public IndentInfo FindIndent(int posInTextEditor, bool atEnd, int tabSourcePosition, bool insertExtraLinesIntoPrefix, int insertedExtraLinesTabCount, bool alwaysInsertSameAmountAndTabsAsAlreadyExist)
	{
		int pos = 0, startLine = -1;
		string stringOfTabsOfPrevLine = null, stringOfTabsOfAnyMoreExtraLines = null;
		for (int i = 0; i < Document.TotalNumberOfLines; i++)
		{
			int nextPos = pos + Document.GetLineLength(i);
			if (startLine == -1)
			{ if (atEnd && pos > posInTextEditor) startLine = i; else if (!atEnd && nextPos > posInTextEditor) startLine = i; }

			if (startLine == -1)
			{
				string line = Document.GetText(i), prefix = GetTabPrefixOfLine(i);
				if (line.Length != prefix.Length)
					stringOfTabsOfAnyMoreExtraLines = prefix;
			}

			if (nextPos > tabSourcePosition && stringOfTabsOfPrevLine == null)
			    stringOfTabsOfPrevLine = GetTabPrefixOfLine(i);

			if (stringOfTabsOfPrevLine != null && startLine != -1) break;
			pos = nextPos;
		}

		// If no line matched, the line count is used when atEnd is true, and 0 otherwise.
		if (startLine == -1) startLine = atEnd ? Document.TotalNumberOfLines : 0;

		string returnString;
		if (stringOfTabsOfPrevLine != null)
		{
			returnString = stringOfTabsOfPrevLine;
			if (insertExtraLinesIntoPrefix)
			  IndentationHelper.Indent(ref returnString, insertedExtraLinesTabCount, alwaysInsertSameAmountAndTabsAsAlreadyExist);
		}
		else if (stringOfTabsOfAnyMoreExtraLines != null) returnString = stringOfTabsOfAnyMoreExtraLines;
		else returnString = "";

		return new IndentInfo() { Prefix = returnString, Line = startLine };
	}

	/// <summary>Grays out the lines outside the range being edited</summary>
	protected override CodeEditorBase2.LineColoring[] GetLineColoringInfo(int n)
		=> n < nextInsertPosition || n >= this.nextInsertPosition + this.logContentLength ?
			new[] { new CodeEditorBase2.LineColoring() { Brush = Brushes.Gray, pos = 0, endOfLine = int.MaxValue } } :
			base.GetLineColoringInfo(n);

	/// <summary>Do not let user to move out the range being edited</summary>
	protected override void OnCursorMoved(TextDocument.TextPosition oldPos, TextDocument.TextPosition newPos, bool moveRect, CodeEditorBase2.CursorInfo cursor)
	{
		base.OnCursorMoved(oldPos, newPos, moveRect, cursor);

		bool restoreLine = false;
		// These checks are skipped while ShowPreview is editing.
		if (!this.previewUpdatePending)
		{
			if (newPos.line < this.nextInsertPosition || newPos.line >= nextInsertPosition + logContentLength)
				restoreLine = true;
			else if (moveRect)
			  if (CursorPosition.line < this.nextInsertPosition || CursorPosition.line >= nextInsertPosition + logContentLength)
					restoreLine = true;

			// Also flags a cursor placed at or past the end of the band's last line.
			if (newPos.line == nextInsertPosition + logContentLength - 1 && newPos.pos > this.GetLine(newPos.line).Length - 1)
				restoreLine = true;
		}

		this.FireOnDocumentOnlyOnErrors = restoreLine;
	}

	public delegate void KeyDownHandler(KeyEventArgs e, ref bool bCancelActionBecauseHandled);
	public event KeyDownHandler EditorKeyDown;

	protected override void OnKeyDown(KeyEventArgs e)
	{
		// Subscribers set cancel to true to stop the base key handling.
		var cancel = false; EditorKeyDown?.Invoke(e, ref cancel);
		if (!cancel) base.OnKeyDown(e);
	}

	internal void SetHighlighter(CharClassifier classifier) { this.classifier = classifier; }


	#region Utilities
	/// <summary>
	/// Returns false when the classifier is null or any step throws. Kind 0 is plain text, 1 is
	/// keyword or type, 2 is string or character, and 3 is comment.
	/// </summary>
	public static bool TryTokenizeLine(CharClassifier classifier, int initialState, string line, SyntaxTokenizer.ITokenSink sink, out int finalState, bool extended)
	{
		finalState = initialState;
		try
		{
			if (classifier == null) return false;
			finalState = initialState;
			var state = (CharClassifier.KeywordCategory)initialState;
			var matches = classifier.Tokenize(line, ref state, extended);
			finalState = (int)state;

			foreach (var s in matches)
			{
				int kind = 0;
				switch (s.Category)
				{
					case CharClassifier.KeywordCategory.Keyword: case CharClassifier.KeywordCategory.Type: kind = 1; break;
					case CharClassifier.KeywordCategory.String: case CharClassifier.KeywordCategory.Character: kind = 2; break;
					case CharClassifier.KeywordCategory.Comment: kind = 3; break;
				}

				sink.AddToken(kind, s.Start, s.Length);
			}
			return true;
		}
		catch { return false; }
	}


	/// <summary>
	/// An empty Color counts as unset and falls back to defaultC.
	/// </summary>
	static System.Drawing.SolidBrush ColorToBrushWithDefaults(Color c, Color defaultC) 
		=> new System.Drawing.SolidBrush(c == default(Color) ? defaultC : c);

	internal static void ApplyTheme(CodeEditorBase e, GalleRio.CppEngine.CodeVisualSettings settings, params Control[] widgetsWithTextEditorBackground)
	{
		// Colors are applied only when both the background and the normal text color are set.
		if (settings.TextEditorBackground != default(Color) && settings.NormalText != default(Color))
		{
			e.BackColor = settings.TextEditorBackground;
			e.ForeColor = settings.NormalText;
			foreach (var c in widgetsWithTextEditorBackground)
				c.BackColor = settings.TextEditorBackground;
		}

		// The brush order must match the token kinds produced in TryTokenizeLine.
		e.syntaxHighlightingBrushes = new Brush[]
		{
			ColorToBrushWithDefaults(e.ForeColor, e.ForeColor), ColorToBrushWithDefaults(settings.Keyword, e.ForeColor),
			ColorToBrushWithDefaults(settings.String, e.ForeColor), ColorToBrushWithDefaults(settings.Comment, e.ForeColor)
		};
	}

	private bool TokenizeLine(int initialState, string line, SyntaxTokenizer.ITokenSink sink, out int finalState)
		=> TryTokenizeLine(classifier, initialState, line, sink, out finalState, true);

	public string[] GetPreviewLines()
	{
		// Reads logContentLength rows starting at the band's first line.
		var ret = new string[logContentLength];
		for (int row = 0; row < logContentLength; row++)
			ret[row] = this.GetLine(nextInsertPosition + row);
		return ret;
	}
	#endregion

	public struct IndentInfo
	{
		public int Line;
		public string Prefix;
	}
}
