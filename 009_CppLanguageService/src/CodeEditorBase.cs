using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// A small code editor control: it shows a TextDocument in a fixed-pitch font with syntax
/// colouring from a tokenizer (SyntaxTokenizer), optional line numbers, the current line, matching
/// braces and other uses of the word under the caret highlighted, and lets the user move the caret
/// and edit (unless ReadOnly). Subclasses colour lines (GetLineColoringInfo) and follow edits and
/// caret moves (OnTextChanged, OnCursorMoved); setting FireOnDocumentOnlyOnErrors in OnCursorMoved
/// sends the caret back where it was.
/// </summary>
public class CodeEditorBase : UserControl
{
	readonly TextDocument _Document = new TextDocument();
	TextDocument.TextPosition _Cursor;
	int _TopLine;
	SyntaxTokenizer.TokenizeHandler _Tokenizer;
	/// <summary>The tokenizer state each line starts in (index 0 is the first line's).</summary>
	readonly List<int> _LineStates = new List<int>();
	readonly HashSet<int> _ChangedLines = new HashSet<int>();
	readonly VScrollBar _ScrollBar = new VScrollBar();
	readonly ToolTip _ToolTip = new ToolTip();
	string _ToolTipWord;
	StubLayoutHelper _LayoutHelper = new StubLayoutHelper();
	bool _ShowLineNumbers;
	bool _ScrollBarsEnabled = true;

	/// <summary>The brushes of the token kinds the tokenizer reports (0 normal text, then keywords, strings, comments...).</summary>
	public Brush[] syntaxHighlightingBrushes = { Brushes.Black, Brushes.Blue, Brushes.DarkRed, Brushes.Green };

	/// <summary>Raised when the mouse rests on a word: the handler gets the word's offset in its line and the word, and returns true when a tooltip is to be shown for it.</summary>
	public event SyntaxTokenizer.TokenizeHandler TooltipNeeded;

	public CodeEditorBase()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
		BackColor = SystemColors.Window;
		Font = new Font(FontFamily.GenericMonospace, 10F);
		_ScrollBar.Dock = DockStyle.Right;
		_ScrollBar.Scroll += (s, e) => { _TopLine = _ScrollBar.Value; Invalidate(); };
		Controls.Add(_ScrollBar);
		_LineStates.Add(0);
		UpdateScrollBar();
	}

	#region Settings
	/// <summary>The document shown.</summary>
	[Browsable(false)]
	public TextDocument Document => _Document;

	/// <summary>The text shown; setting it replaces the document, puts the caret at its start and forgets the changed lines.</summary>
	public override string Text
	{
		get { return _Document?.Text ?? ""; }
		set
		{
			if (_Document == null)
			{
				base.Text = value;
				return;
			}
			var oldEnd = EndOfDocument();
			_Document.Text = value;
			_ChangedLines.Clear();
			_Cursor = new TextDocument.TextPosition(0, 0);
			_TopLine = 0;
			RefreshColoringFromScratch();
			OnTextChanged(new TextDocument.TextPosition(0, 0), oldEnd, EndOfDocument());
		}
	}

	/// <summary>The code shown, as a text buffer.</summary>
	[Browsable(false)]
	public TextSourceBuffer Code
	{
		get { return new TextSourceBuffer { Text = Text }; }
		set { Text = value?.Text ?? ""; }
	}

	/// <summary>Measures the text; a new helper is made when none is set.</summary>
	[Browsable(false)]
	public StubLayoutHelper LayoutHelper
	{
		get { return _LayoutHelper; }
		set { _LayoutHelper = value ?? new StubLayoutHelper(); Invalidate(); }
	}

	public bool ShowLineNumbers
	{
		get { return _ShowLineNumbers; }
		set { _ShowLineNumbers = value; Invalidate(); }
	}

	public void SetShowLineNumbers(bool show)
	{
		ShowLineNumbers = show;
	}

	/// <summary>The tokenizer that colours the lines (null for plain text).</summary>
	public void SetTokenizer(SyntaxTokenizer.TokenizeHandler tokenizer)
	{
		_Tokenizer = tokenizer;
		RefreshColoringFromScratch();
	}

	/// <summary>Extra width (in pixels) left of the line numbers.</summary>
	public int LineNumberMargin { get; set; }
	/// <summary>Extra width (in pixels) left of the text.</summary>
	public int LeftMargin { get; set; }
	/// <summary>Space (in pixels) kept free inside the control's edges: X left, Y top, Width right, Height bottom.</summary>
	public Rectangle BorderPadding { get; set; }
	/// <summary>The user cannot edit the text (programmatic edits still work).</summary>
	public bool ReadOnly { get; set; }
	/// <summary>The Tab key inserts a tab character rather than spaces.</summary>
	public bool Tabs { get; set; } = true;
	/// <summary>The same as Tabs.</summary>
	public bool UseTabs { get { return Tabs; } set { Tabs = value; } }
	public int TabSize { get; set; } = 4;
	/// <summary>Typed characters replace the ones after the caret.</summary>
	public bool OverwriteMode { get; set; }
	/// <summary>The user has edited the text since it was set.</summary>
	public bool IsModified { get; set; }
	/// <summary>The mouse wheel does not scroll.</summary>
	public bool DisableMouseWheel { get; set; }
	/// <summary>Page Up/Down and Ctrl+Up/Down scroll the view.</summary>
	public bool KeyboardScrolling { get; set; } = true;
	public bool HighlightCurrentLine { get; set; }
	/// <summary>The bracket matching the one at the caret is framed.</summary>
	public bool HighlightBraces { get; set; }
	/// <summary>Other uses of the word at the caret are framed.</summary>
	public bool HighlightSymbols { get; set; }
	/// <summary>Lines the user changed get a shaded background.</summary>
	public bool Highlight { get; set; }
	/// <summary>Lines the user changed get a bar in the left margin.</summary>
	public bool ChangedLineMarkers { get; set; }
	/// <summary>No margin markers are drawn, whatever ChangedLineMarkers says.</summary>
	public bool NoMarkerMode { get; set; }
	/// <summary>The tokenizer's colours are used (when false, all text is drawn in the fore colour).</summary>
	public bool TokenColoringEnabled { get; set; } = true;
	/// <summary>The background of the area right of the text (the control's back colour when empty).</summary>
	public Color SpaceBackColor { get; set; }
	/// <summary>The vertical scroll bar is shown.</summary>
	public bool ScrollBarsEnabled
	{
		get { return _ScrollBarsEnabled; }
		set { _ScrollBarsEnabled = value; UpdateScrollBar(); }
	}
	/// <summary>The editor shows a preview (it never takes edits into an undo history; this editor keeps none).</summary>
	public bool IsPreview { get; set; }
	/// <summary>Where the caret was last drawn.</summary>
	public Rectangle CaretBounds { get; set; }

	// Settings of the designer that this editor keeps but does not act on: it draws every line
	// unwrapped and at once, has no folding and no bars around the text.
	public bool WordWrap { get; set; }
	public bool LazyRendering { get; set; }
	public bool LayoutCacheEnabled { get; set; }
	public bool SmoothScrolling { get; set; }
	public bool Transparent { get; set; }
	public bool CodeFoldingEnabled { get; set; }
	public bool BottombarVisible { get; set; }
	public bool FileNameVisible { get; set; }
	public bool InfoBarVisible { get; set; }

	/// <summary>
	/// Set by OnCursorMoved to refuse a caret move: the caret goes back where it was. Cleared again
	/// by the next accepted move.
	/// </summary>
	protected bool FireOnDocumentOnlyOnErrors { get; set; }
	#endregion

	#region Text access
	public TextDocument.TextPosition CursorPosition => _Cursor;

	public string GetLine(int line)
	{
		return _Document.GetText(line);
	}

	/// <summary>The spaces and tabs a line starts with.</summary>
	protected string GetTabPrefixOfLine(int line)
	{
		string text = _Document.GetText(line);
		int i = 0;
		while (i < text.Length && (text[i] == ' ' || text[i] == '\t'))
			i++;
		return text.Substring(0, i);
	}

	TextDocument.TextPosition EndOfDocument()
	{
		int last = _Document.TotalNumberOfLines - 1;
		return new TextDocument.TextPosition(_Document.GetText(last).Length, last);
	}

	/// <summary>
	/// Replaces the text between start and end with text (inserts it at start when end is not
	/// after start); redraw repaints at once. OnTextChanged follows.
	/// </summary>
	public void InsertText(TextDocument.TextPosition start, TextDocument.TextPosition end, bool redraw, string text)
	{
		start = _Document.Clamp(start);
		var oldEnd = start;
		if (end.CompareTo(start) > 0)
		{
			oldEnd = _Document.Clamp(end);
			_Document.Delete(start, oldEnd);
		}
		var newEnd = _Document.Insert(start, text);
		AfterEdit(start, oldEnd, newEnd);
		if (redraw)
			RefreshView();
	}

	void AfterEdit(TextDocument.TextPosition start, TextDocument.TextPosition oldEnd, TextDocument.TextPosition newEnd)
	{
		// The line states after the edit are computed again from the edited line on.
		if (_LineStates.Count > start.line + 1)
			_LineStates.RemoveRange(start.line + 1, _LineStates.Count - start.line - 1);
		UpdateLineStates();
		UpdateScrollBar();
		OnTextChanged(start, oldEnd, newEnd);
	}

	/// <summary>Called after each change of the text, with where it started and where the changed text ended before and after.</summary>
	protected virtual void OnTextChanged(TextDocument.TextPosition start, TextDocument.TextPosition oldEnd, TextDocument.TextPosition newEnd)
	{
		Invalidate();
	}

	/// <summary>Writes a code snippet at the caret, its lines indented with a tab (or TabSize spaces) per level; the caret ends after it.</summary>
	protected void WriteToDesigner(CodeSnippet code)
	{
		string indent = Tabs ? "\t" : new string(' ', TabSize);
		var start = _Cursor;
		var end = _Document.Insert(start, code.ToText(indent, "\n"));
		AfterEdit(start, start, end);
		SetCursorPosition(end, CodeEditorBase2.EditKind.Programmatic);
	}

	/// <summary>Moves the caret; OnCursorMoved may refuse the move (FireOnDocumentOnlyOnErrors).</summary>
	public void SetCursorPosition(TextDocument.TextPosition position, CodeEditorBase2.EditKind kind)
	{
		MoveCursor(_Document.Clamp(position), false, kind);
	}

	void MoveCursor(TextDocument.TextPosition position, bool moveRect, CodeEditorBase2.EditKind kind)
	{
		var old = _Cursor;
		_Cursor = position;
		FireOnDocumentOnlyOnErrors = false;
		OnCursorMoved(old, position, moveRect, new CodeEditorBase2.CursorInfo { Position = position, Bounds = CaretBounds, Kind = kind });
		if (FireOnDocumentOnlyOnErrors)
			_Cursor = old;
		EnsureVisible(_Cursor.line);
		Invalidate();
	}

	/// <summary>Called after the caret moved (moveRect: the view scrolls with it, e.g. Page Up/Down).</summary>
	protected virtual void OnCursorMoved(TextDocument.TextPosition oldPos, TextDocument.TextPosition newPos, bool moveRect, CodeEditorBase2.CursorInfo cursor)
	{
		Invalidate();
	}
	#endregion

	#region Colouring
	class TokenCollector : SyntaxTokenizer.ITokenSink
	{
		public readonly List<CodeEditorBase2.LineColoring> Runs = new List<CodeEditorBase2.LineColoring>();
		public Brush[] Brushes;

		public void AddToken(int kind, int start, int length)
		{
			if (Brushes == null || Brushes.Length == 0)
				return;
			Runs.Add(new CodeEditorBase2.LineColoring { Brush = Brushes[Math.Max(0, Math.Min(kind, Brushes.Length - 1))], pos = start, endOfLine = start + length });
		}
	}

	/// <summary>Forgets the tokenizer states of all lines and colours the text again.</summary>
	public void RefreshColoringFromScratch()
	{
		_LineStates.Clear();
		_LineStates.Add(0);
		UpdateLineStates();
		Invalidate();
	}

	void UpdateLineStates()
	{
		while (_LineStates.Count < _Document.TotalNumberOfLines)
		{
			int line = _LineStates.Count - 1;
			int state = _LineStates[line];
			if (_Tokenizer != null && _Tokenizer(state, _Document.GetText(line), new TokenCollector(), out int next))
				state = next;
			_LineStates.Add(state);
		}
		if (_LineStates.Count > _Document.TotalNumberOfLines)
			_LineStates.RemoveRange(_Document.TotalNumberOfLines, _LineStates.Count - _Document.TotalNumberOfLines);
	}

	/// <summary>The colour runs of a line: the tokenizer's tokens, each in the brush of its kind.</summary>
	protected virtual CodeEditorBase2.LineColoring[] GetLineColoringInfo(int n)
	{
		if (_Tokenizer == null || !TokenColoringEnabled || n < 0 || n >= _Document.TotalNumberOfLines)
			return new CodeEditorBase2.LineColoring[0];
		UpdateLineStates();
		var collector = new TokenCollector { Brushes = syntaxHighlightingBrushes };
		if (!_Tokenizer(_LineStates[n], _Document.GetText(n), collector, out _))
			return new CodeEditorBase2.LineColoring[0];
		return collector.Runs.ToArray();
	}

	/// <summary>Writes what the editor knows about a line (text, tokenizer state, colour runs) to the debug output.</summary>
	public void DumpDebugInfoForLine(int line)
	{
		UpdateLineStates();
		var builder = new StringBuilder();
		builder.AppendFormat("Line {0}: \"{1}\"", line, _Document.GetText(line));
		if (line >= 0 && line < _LineStates.Count)
			builder.AppendFormat(", state {0}", _LineStates[line]);
		foreach (var run in GetLineColoringInfo(line))
			builder.AppendFormat(" [{0}-{1}]", run.pos, run.endOfLine);
		System.Diagnostics.Debug.WriteLine(builder.ToString());
	}
	#endregion

	#region Layout and painting
	Size Cell => _LayoutHelper.GetCellSize(Font);

	int GutterWidth
	{
		get
		{
			int width = LineNumberMargin;
			if (_ShowLineNumbers)
				width += (_Document.TotalNumberOfLines.ToString().Length + 1) * Cell.Width;
			if (ChangedLineMarkers && !NoMarkerMode)
				width += 4;
			return width;
		}
	}

	int TextLeft => BorderPadding.X + GutterWidth + LeftMargin + 2;

	/// <summary>The number of whole lines the control shows.</summary>
	public int VisibleLinesCount => Math.Max(1, (ClientSize.Height - BorderPadding.Y - BorderPadding.Height) / Cell.Height);

	/// <summary>Scrolls so that the line is the first one shown.</summary>
	public void ShowLine(int line)
	{
		_TopLine = Math.Max(0, Math.Min(line, _Document.TotalNumberOfLines - 1));
		UpdateScrollBar();
		Invalidate();
	}

	void EnsureVisible(int line)
	{
		if (line < _TopLine)
			ShowLine(line);
		else if (line >= _TopLine + VisibleLinesCount)
			ShowLine(line - VisibleLinesCount + 1);
	}

	void UpdateScrollBar()
	{
		_ScrollBar.Visible = _ScrollBarsEnabled;
		_ScrollBar.Minimum = 0;
		_ScrollBar.LargeChange = VisibleLinesCount;
		_ScrollBar.Maximum = Math.Max(0, _Document.TotalNumberOfLines - 1 + _ScrollBar.LargeChange - 1);
		_ScrollBar.Value = Math.Max(0, Math.Min(_TopLine, _ScrollBar.Maximum));
	}

	/// <summary>Repaints at once.</summary>
	public void RefreshView()
	{
		UpdateScrollBar();
		Invalidate();
		Update();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		UpdateScrollBar();
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		UpdateScrollBar();
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		var cell = Cell;
		g.Clear(BackColor);
		if (SpaceBackColor != Color.Empty && SpaceBackColor != BackColor)
			using (var brush = new SolidBrush(SpaceBackColor))
				g.FillRectangle(brush, TextLeft, 0, ClientSize.Width - TextLeft, ClientSize.Height);

		var braces = HighlightBraces ? FindBracePair() : null;
		string word = HighlightSymbols ? WordAt(_Cursor) : null;
		int top = BorderPadding.Y;
		using (var foreBrush = new SolidBrush(ForeColor))
		using (var grayBrush = new SolidBrush(SystemColors.GrayText))
		using (var currentLineBrush = new SolidBrush(Color.FromArgb(40, SystemColors.Highlight)))
		using (var changedBrush = new SolidBrush(Color.FromArgb(40, Color.Orange)))
		using (var framePen = new Pen(SystemColors.Highlight))
		{
			for (int line = _TopLine; line < _Document.TotalNumberOfLines; line++)
			{
				int y = top + (line - _TopLine) * cell.Height;
				if (y > ClientSize.Height)
					break;
				string text = _Document.GetText(line);
				int[] columns = _LayoutHelper.GetColumns(text, Math.Max(1, TabSize));
				if (HighlightCurrentLine && line == _Cursor.line)
					g.FillRectangle(currentLineBrush, TextLeft, y, ClientSize.Width, cell.Height);
				if (Highlight && _ChangedLines.Contains(line))
					g.FillRectangle(changedBrush, TextLeft, y, ClientSize.Width, cell.Height);
				if (ChangedLineMarkers && !NoMarkerMode && _ChangedLines.Contains(line))
					g.FillRectangle(Brushes.Orange, BorderPadding.X + GutterWidth - 4, y, 3, cell.Height);
				if (_ShowLineNumbers)
					TextRenderer.DrawText(g, (line + 1).ToString(), Font, new Point(BorderPadding.X + LineNumberMargin, y), SystemColors.GrayText, TextFormatFlags.NoPadding);

				// Each character takes the brush of the last run that covers it.
				var brushes = new Brush[text.Length];
				foreach (var run in GetLineColoringInfo(line))
					for (int i = Math.Max(0, run.pos); i < Math.Min(text.Length, run.endOfLine); i++)
						brushes[i] = run.Brush;
				int start = 0;
				while (start < text.Length)
				{
					int end = start + 1;
					while (end < text.Length && brushes[end] == brushes[start] && text[end] != '\t')
						end++;
					if (text[start] != '\t')
						g.DrawString(text.Substring(start, end - start), Font, brushes[start] ?? foreBrush, TextLeft + columns[start] * cell.Width, y, StringFormat.GenericTypographic);
					start = end;
				}

				if (braces != null)
					foreach (var brace in braces)
						if (brace.line == line)
							g.DrawRectangle(framePen, TextLeft + columns[brace.pos] * cell.Width, y, cell.Width, cell.Height - 1);
				if (!string.IsNullOrEmpty(word))
					foreach (int at in FindWord(text, word))
						if (line != _Cursor.line || _Cursor.pos < at || _Cursor.pos > at + word.Length)
							g.DrawRectangle(framePen, TextLeft + columns[at] * cell.Width, y, (columns[at + word.Length] - columns[at]) * cell.Width, cell.Height - 1);

				if (line == _Cursor.line)
				{
					int x = TextLeft + columns[Math.Min(_Cursor.pos, text.Length)] * cell.Width;
					CaretBounds = new Rectangle(x, y, 2, cell.Height);
					if (Focused)
						g.FillRectangle(foreBrush, CaretBounds);
				}
			}
		}
	}
	#endregion

	#region Words and braces
	static bool IsWordChar(char c)
	{
		return char.IsLetterOrDigit(c) || c == '_';
	}

	/// <summary>The identifier the position is in or right after, or null.</summary>
	string WordAt(TextDocument.TextPosition position)
	{
		string text = _Document.GetText(position.line);
		int start = Math.Min(position.pos, text.Length), end = start;
		while (start > 0 && IsWordChar(text[start - 1]))
			start--;
		while (end < text.Length && IsWordChar(text[end]))
			end++;
		if (end == start || char.IsDigit(text[start]))
			return null;
		return text.Substring(start, end - start);
	}

	static IEnumerable<int> FindWord(string text, string word)
	{
		for (int at = text.IndexOf(word, StringComparison.Ordinal); at >= 0; at = text.IndexOf(word, at + 1, StringComparison.Ordinal))
			if ((at == 0 || !IsWordChar(text[at - 1])) && (at + word.Length >= text.Length || !IsWordChar(text[at + word.Length])))
				yield return at;
	}

	const string OpeningBraces = "([{", ClosingBraces = ")]}";

	/// <summary>The bracket at (or right before) the caret and the one that matches it, or null.</summary>
	TextDocument.TextPosition[] FindBracePair()
	{
		string text = _Document.GetText(_Cursor.line);
		foreach (int at in new[] { _Cursor.pos, _Cursor.pos - 1 })
		{
			if (at < 0 || at >= text.Length)
				continue;
			int open = OpeningBraces.IndexOf(text[at]), close = ClosingBraces.IndexOf(text[at]);
			if (open < 0 && close < 0)
				continue;
			var from = new TextDocument.TextPosition(at, _Cursor.line);
			var match = open >= 0 ? ScanForBrace(from, OpeningBraces[open], ClosingBraces[open], 1) : ScanForBrace(from, ClosingBraces[close], OpeningBraces[close], -1);
			return match.HasValue ? new[] { from, match.Value } : null;
		}
		return null;
	}

	TextDocument.TextPosition? ScanForBrace(TextDocument.TextPosition from, char self, char other, int direction)
	{
		int depth = 0;
		int line = from.line, pos = from.pos;
		while (line >= 0 && line < _Document.TotalNumberOfLines)
		{
			string text = _Document.GetText(line);
			for (; pos >= 0 && pos < text.Length; pos += direction)
			{
				if (text[pos] == self)
					depth++;
				else if (text[pos] == other && --depth == 0)
					return new TextDocument.TextPosition(pos, line);
			}
			line += direction;
			if (line >= 0 && line < _Document.TotalNumberOfLines)
				pos = direction > 0 ? 0 : _Document.GetText(line).Length - 1;
		}
		return null;
	}
	#endregion

	#region Input
	protected override bool IsInputKey(Keys keyData)
	{
		switch (keyData & Keys.KeyCode)
		{
			case Keys.Left:
			case Keys.Right:
			case Keys.Up:
			case Keys.Down:
			case Keys.Tab:
			case Keys.Enter:
				return true;
		}
		return base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled)
			return;
		var c = _Cursor;
		int page = VisibleLinesCount;
		switch (e.KeyCode)
		{
			case Keys.Left:
				MoveBy(c.pos > 0 ? new TextDocument.TextPosition(c.pos - 1, c.line) : new TextDocument.TextPosition(int.MaxValue, c.line - 1), false);
				break;
			case Keys.Right:
				MoveBy(c.pos < _Document.GetText(c.line).Length ? new TextDocument.TextPosition(c.pos + 1, c.line) : new TextDocument.TextPosition(0, c.line + 1), false);
				break;
			case Keys.Up:
				if (e.Control && KeyboardScrolling)
					ShowLine(_TopLine - 1);
				else
					MoveBy(new TextDocument.TextPosition(c.pos, c.line - 1), false);
				break;
			case Keys.Down:
				if (e.Control && KeyboardScrolling)
					ShowLine(_TopLine + 1);
				else
					MoveBy(new TextDocument.TextPosition(c.pos, c.line + 1), false);
				break;
			case Keys.Home:
				MoveBy(e.Control ? new TextDocument.TextPosition(0, 0) : new TextDocument.TextPosition(0, c.line), false);
				break;
			case Keys.End:
				MoveBy(e.Control ? EndOfDocument() : new TextDocument.TextPosition(int.MaxValue, c.line), false);
				break;
			case Keys.PageUp:
				if (KeyboardScrolling)
					ShowLine(_TopLine - page);
				MoveBy(new TextDocument.TextPosition(c.pos, c.line - page), true);
				break;
			case Keys.PageDown:
				if (KeyboardScrolling)
					ShowLine(_TopLine + page);
				MoveBy(new TextDocument.TextPosition(c.pos, c.line + page), true);
				break;
			case Keys.Back:
				if (!ReadOnly)
				{
					var from = c.pos > 0 ? new TextDocument.TextPosition(c.pos - 1, c.line) : c.line > 0 ? new TextDocument.TextPosition(_Document.GetText(c.line - 1).Length, c.line - 1) : c;
					UserEdit(from, c, "");
				}
				break;
			case Keys.Delete:
				if (!ReadOnly)
				{
					var to = c.pos < _Document.GetText(c.line).Length ? new TextDocument.TextPosition(c.pos + 1, c.line) : new TextDocument.TextPosition(0, c.line + 1);
					UserEdit(c, to, "");
				}
				break;
			case Keys.Enter:
				if (!ReadOnly)
					UserEdit(c, c, "\n" + GetTabPrefixOfLine(c.line));
				break;
			case Keys.Tab:
				if (!ReadOnly)
					UserEdit(c, c, Tabs ? "\t" : new string(' ', TabSize - c.pos % TabSize));
				break;
			case Keys.Insert:
				OverwriteMode = !OverwriteMode;
				break;
			default:
				return;
		}
		e.Handled = true;
	}

	protected override void OnKeyPress(KeyPressEventArgs e)
	{
		base.OnKeyPress(e);
		if (e.Handled || ReadOnly || char.IsControl(e.KeyChar))
			return;
		var c = _Cursor;
		var end = OverwriteMode && c.pos < _Document.GetText(c.line).Length ? new TextDocument.TextPosition(c.pos + 1, c.line) : c;
		UserEdit(c, end, e.KeyChar.ToString());
		e.Handled = true;
	}

	void MoveBy(TextDocument.TextPosition target, bool moveRect)
	{
		if (target.line < 0)
			target = new TextDocument.TextPosition(0, 0);
		else if (target.line >= _Document.TotalNumberOfLines)
			target = EndOfDocument();
		MoveCursor(_Document.Clamp(target), moveRect, CodeEditorBase2.EditKind.User);
	}

	void UserEdit(TextDocument.TextPosition start, TextDocument.TextPosition end, string text)
	{
		start = _Document.Clamp(start);
		end = _Document.Clamp(end);
		if (end.CompareTo(start) < 0)
		{
			var t = start;
			start = end;
			end = t;
		}
		if (!end.Equals(start))
			_Document.Delete(start, end);
		var newEnd = _Document.Insert(start, text);
		for (int line = start.line; line <= newEnd.line; line++)
			_ChangedLines.Add(line);
		IsModified = true;
		AfterEdit(start, end, newEnd);
		MoveCursor(newEnd, false, CodeEditorBase2.EditKind.User);
	}

	TextDocument.TextPosition PositionAt(Point point)
	{
		var cell = Cell;
		int line = Math.Max(0, Math.Min(_Document.TotalNumberOfLines - 1, _TopLine + (point.Y - BorderPadding.Y) / cell.Height));
		string text = _Document.GetText(line);
		int[] columns = _LayoutHelper.GetColumns(text, Math.Max(1, TabSize));
		int column = (point.X - TextLeft + cell.Width / 2) / cell.Width;
		int pos = 0;
		while (pos < text.Length && columns[pos + 1] <= column)
			pos++;
		return new TextDocument.TextPosition(pos, line);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		Focus();
		if (e.Button == MouseButtons.Left)
			MoveCursor(PositionAt(e.Location), false, CodeEditorBase2.EditKind.User);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var handler = TooltipNeeded;
		if (handler == null)
			return;
		var position = PositionAt(e.Location);
		string word = WordAt(position);
		if (word == _ToolTipWord)
			return;
		_ToolTipWord = word;
		_ToolTip.Hide(this);
		if (word != null && handler(position.pos, word, new TokenCollector(), out _))
			_ToolTip.Show(word, this, e.X, e.Y + Cell.Height);
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		if (!DisableMouseWheel)
			ShowLine(_TopLine - Math.Sign(e.Delta) * SystemInformation.MouseWheelScrollLines);
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		Invalidate();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Invalidate();
	}
	#endregion

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			_ToolTip.Dispose();
		base.Dispose(disposing);
	}
}
