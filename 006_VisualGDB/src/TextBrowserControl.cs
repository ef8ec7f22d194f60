using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using TextPosition = TextBuffer.TextPosition;

/// <summary>
/// Read-only text view of a TextBuffer drawn in a fixed-pitch font: a caret and a selection that
/// the keyboard and the mouse move, scrolling, line numbers and other margin elements, per-line
/// coloring given by derived classes, clickable spans, searching and copying. Sources of virtual
/// lines can hide lines (folds) or insert painted rows below a line (markers). Editors and
/// terminals derive from it.
/// </summary>
public class TextBrowserControl : UserControl
{
	public enum CaretDirection
	{
		Unspecified,
		Left,
		Right,
		Up,
		Down,
	}

	/// <summary>
	/// What moved the caret.
	/// </summary>
	public enum MoveOrigin
	{
		Programmatic,
		Keyboard,
		Mouse,
	}

	public enum SearchMode
	{
		/// <summary>The match is selected; the view scrolls only if it is off screen.</summary>
		SelectOnly,
		/// <summary>The match is selected and its line is brought to the middle of the view.</summary>
		SelectAndCenter,
	}

	/// <summary>
	/// A run of characters [Start, End) of one line drawn with its own brushes; a null brush
	/// means the control's color. End may lie past the end of the line.
	/// </summary>
	public class ColoringSpan
	{
		public int Start;
		public int End;
		public Brush ForegroundBrush;
		public Brush BackgroundBrush;
		public bool Underlined;
	}

	/// <summary>
	/// Something under the mouse that reacts to a click, and the cursor shown over it.
	/// </summary>
	public class ClickTarget
	{
		public Cursor HoverCursor;
		public Action OnClick;
	}

	/// <summary>
	/// A range of whole lines, Start to End inclusive.
	/// </summary>
	public struct LineSpan
	{
		public int Start;
		public int End;

		public LineSpan(int start, int end)
		{
			Start = start;
			End = end;
		}

		public int Length => End - Start + 1;
	}

	/// <summary>
	/// One row of the view: a line of the buffer, or a painted row inserted below that line.
	/// </summary>
	public struct LineSlot
	{
		/// <summary>The buffer line; -1 for rows past the end of the text.</summary>
		public int LineNumber;
		/// <summary>Null for a text row.</summary>
		public IVirtualLinePainter VirtualLine;
	}

	public struct FindResult
	{
		public bool Success;
		public TextPosition Start;
		public TextPosition End;
	}

	/// <summary>
	/// Changes which rows the view shows: lines hidden after a line (folds) and rows inserted
	/// below a line (markers).
	/// </summary>
	public interface IVirtualLineSource
	{
		/// <summary>Total number of rows this source inserts.</summary>
		int GetInsertedLineCount();
		/// <summary>Total number of lines this source hides.</summary>
		int GetHiddenLineCount();
		/// <summary>The first line at or after the given one that this source affects; a value
		/// below the line or int.MaxValue when there is none.</summary>
		int FindNextFoldLine(int line);
		/// <summary>Number of rows inserted below the line.</summary>
		int GetSkippedLineCount(int line);
		/// <summary>Adds the painters of the rows inserted below the line.</summary>
		void CollectVirtualLines(int line, List<IVirtualLinePainter> painters);
		/// <summary>Number of lines hidden after the line.</summary>
		int GetVirtualLineCount(int line);
		/// <summary>How the line itself is drawn instead of its text; null for plain text.</summary>
		ILineColorer GetLineColorer(int line);
		/// <summary>Called when the caret reaches the position; true when the source changed
		/// (for example a fold holding the position was opened).</summary>
		bool UpdateForPosition(int line, int column);
	}

	public interface IVirtualLinePainter
	{
		void PaintVirtualLine(Graphics graphics, TextBrowserControl editor, int row, int scrollColumn, int line, Rectangle bounds, SizeF charSize);
	}

	/// <summary>
	/// Draws a line differently from its text, for example a folded block as a short summary.
	/// </summary>
	public interface ILineColorer
	{
		/// <summary>The text to draw for the line; range and brush mark a part drawn specially.</summary>
		string ColorizeText(string text, out CharacterRange range, out Brush brush);
		void PaintDecoration(Graphics graphics, SizeF charSize, Rectangle bounds, CharacterRange range);
		/// <summary>Maps a caret position in the line to a position in the drawn text.</summary>
		TextPosition AdjustCaretForText(string text, TextPosition position);
	}

	public delegate void CursorMovedHandler(TextBrowserControl sender, TextPosition oldPosition, TextPosition newPosition, bool extending);

	const int GutterPadding = 4;

	TextBuffer _Buffer = new TextBuffer();
	TextPosition _Caret;
	TextPosition _Anchor;
	/// <summary>
	/// Whether the text between the anchor and the caret is selected.
	/// </summary>
	protected bool hasSelection;

	int _ScrollRow, _ScrollColumn;
	SizeF _CharSize;
	int _GutterWidth;
	Rectangle _TextArea;
	List<LineSlot> _Rows;
	LineSlot[] _VisibleSlots = new LineSlot[0];
	readonly List<ICellRenderer> _InlineElements = new List<ICellRenderer>();
	readonly List<Rectangle> _InlineElementBounds = new List<Rectangle>();
	readonly VScrollBar _VScroll = new VScrollBar();
	readonly HScrollBar _HScroll = new HScrollBar();
	bool _ShowLineNumbers, _MarginsHidden, _CaretHidden, _HideSelection = true;
	bool _VerticalScrollBarVisible = true, _HorizontalScrollBarVisible = true;
	int _TabWidth = 4;
	bool _MouseSelecting;
	bool _UpdatingScrollBars;
	ClickTarget _HoverTarget;

	/// <summary>
	/// Sources of hidden and inserted rows; call RebuildVisibleLines after changing them.
	/// </summary>
	public readonly List<IVirtualLineSource> VirtualLineSources = new List<IVirtualLineSource>();

	public event CursorMovedHandler CursorMoved;

	public TextBrowserControl()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.Selectable, true);
		Cursor = Cursors.IBeam;
		BackColor = SystemColors.Window;
		ForeColor = SystemColors.WindowText;
		Font = new Font(FontFamily.GenericMonospace, 9f);
		_VScroll.Dock = DockStyle.Right;
		_HScroll.Dock = DockStyle.Bottom;
		_VScroll.Scroll += (s, e) => { if (!_UpdatingScrollBars) ScrollRow = e.NewValue; OnScroll(e); };
		_HScroll.Scroll += (s, e) => { if (!_UpdatingScrollBars) ScrollColumn = e.NewValue; OnScroll(e); };
		Controls.Add(_VScroll);
		Controls.Add(_HScroll);
		RecalculateLayout();
	}

	#region Buffer and options

	public TextBuffer Buffer => _Buffer;

	/// <summary>
	/// Shows another buffer; the caret goes to its start.
	/// </summary>
	public void SetBuffer(TextBuffer buffer)
	{
		_Buffer = buffer ?? new TextBuffer();
		_Caret = _Anchor = new TextPosition(0, 0);
		hasSelection = false;
		_ScrollRow = _ScrollColumn = 0;
		ResetLayout();
	}

	public string GetLineText(int line) => line >= 0 && line < _Buffer.LineCount ? _Buffer.GetLine(line) : null;

	public bool ShowLineNumbers
	{
		get => _ShowLineNumbers;
		set { _ShowLineNumbers = value; RecalculateLayout(); }
	}

	/// <summary>
	/// Hides the line numbers and every margin element.
	/// </summary>
	public bool MarginsHidden
	{
		get => _MarginsHidden;
		set { _MarginsHidden = value; RecalculateLayout(); }
	}

	public bool VerticalScrollBarVisible
	{
		get => _VerticalScrollBarVisible;
		set { _VerticalScrollBarVisible = value; RecalculateLayout(); }
	}

	public bool HorizontalScrollBarVisible
	{
		get => _HorizontalScrollBarVisible;
		set { _HorizontalScrollBarVisible = value; RecalculateLayout(); }
	}

	public bool CaretHidden
	{
		get => _CaretHidden;
		set { _CaretHidden = value; Redraw(); }
	}

	/// <summary>
	/// When set, the selection is not drawn while the control has no focus.
	/// </summary>
	public bool HideSelection
	{
		get => _HideSelection;
		set { _HideSelection = value; Redraw(); }
	}

	/// <summary>
	/// The caret is drawn as a block, for editors that overwrite the character under it.
	/// </summary>
	public bool OverwriteMode { get; set; }

	/// <summary>
	/// The background of the last coloring span of a line reaches to the right edge of the view.
	/// </summary>
	public bool ExtendHighlightToEnd { get; set; }

	/// <summary>
	/// A one-line view (an input box): editors drop line breaks from inserted text.
	/// </summary>
	public bool SingleLine { get; set; }

	/// <summary>
	/// The indentation (leading blanks) of the line, which a line started after it takes over.
	/// </summary>
	public virtual string GetTabPrefixOfLine(int line)
	{
		string text = GetLineText(line) ?? "";
		int length = 0;
		while (length < text.Length && (text[length] == ' ' || text[length] == '\t'))
			length++;
		return text.Substring(0, length);
	}

	public int TabWidth
	{
		get => _TabWidth;
		set { _TabWidth = Math.Max(1, value); RecalculateLayout(); }
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		RecalculateLayout();
	}

	#endregion

	#region Margin elements

	/// <summary>
	/// Adds an element drawn in the margin left of the text (after the line numbers).
	/// </summary>
	public void AddInlineElement(ICellRenderer element)
	{
		if (element != null)
			_InlineElements.Add(element);
		RecalculateLayout();
	}

	public void ClearInlineElements()
	{
		_InlineElements.Clear();
		RecalculateLayout();
	}

	#endregion

	#region Layout

	public SizeF CharSize => _CharSize;

	public int LineHeight => Math.Max(1, (int)Math.Ceiling(_CharSize.Height));

	/// <summary>
	/// The part of the client area where text is drawn.
	/// </summary>
	public Rectangle TextArea => _TextArea;

	public int VisibleRowCount => Math.Max(1, _TextArea.Height / LineHeight);

	public int VisibleColumnCount => Math.Max(1, (int)(_TextArea.Width / Math.Max(1f, _CharSize.Width)));

	/// <summary>
	/// The rows shown now, from the top of the view.
	/// </summary>
	public LineSlot[] VisibleLineSlots => _VisibleSlots;

	int RowCount => _Rows?.Count ?? _Buffer.LineCount;

	LineSlot GetRow(int row)
	{
		if (_Rows != null)
			return row >= 0 && row < _Rows.Count ? _Rows[row] : new LineSlot { LineNumber = -1 };
		return new LineSlot { LineNumber = row >= 0 && row < _Buffer.LineCount ? row : -1 };
	}

	int RowOfLine(int line)
	{
		if (_Rows == null)
			return line;
		// The last text row at or before the line: a hidden line maps to the row of its fold.
		int lo = 0, hi = _Rows.Count - 1, found = 0;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (_Rows[mid].LineNumber <= line)
			{
				found = mid;
				lo = mid + 1;
			}
			else
				hi = mid - 1;
		}
		while (found > 0 && _Rows[found].VirtualLine != null)
			found--;
		return found;
	}

	/// <summary>
	/// Rebuilds the list of rows from the virtual line sources; with no sources each line is one
	/// row.
	/// </summary>
	public void RebuildVisibleLines()
	{
		if (VirtualLineSources.Count == 0)
			_Rows = null;
		else
		{
			var rows = new List<LineSlot>(_Buffer.LineCount);
			var painters = new List<IVirtualLinePainter>();
			for (int line = 0; line < _Buffer.LineCount; line++)
			{
				rows.Add(new LineSlot { LineNumber = line });
				int hidden = 0;
				painters.Clear();
				foreach (var source in VirtualLineSources)
				{
					hidden = Math.Max(hidden, source.GetVirtualLineCount(line));
					source.CollectVirtualLines(line, painters);
				}
				foreach (var painter in painters)
					rows.Add(new LineSlot { LineNumber = line, VirtualLine = painter });
				line += hidden;
			}
			_Rows = rows;
		}
		UpdateVisibleSlots();
	}

	void UpdateVisibleSlots()
	{
		int count = VisibleRowCount;
		var slots = new LineSlot[count];
		for (int i = 0; i < count; i++)
			slots[i] = GetRow(_ScrollRow + i);
		_VisibleSlots = slots;
	}

	/// <summary>
	/// Measures the font and the margins again and places the text area and the scroll bars.
	/// </summary>
	public void RecalculateLayout()
	{
		using (var bitmap = new Bitmap(1, 1))
		using (var g = Graphics.FromImage(bitmap))
		{
			var size = TextRenderer.MeasureText(g, new string('M', 10), Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
			_CharSize = new SizeF(size.Width / 10f, size.Height);

			int gutter = 0;
			_InlineElementBounds.Clear();
			if (!_MarginsHidden)
			{
				if (_ShowLineNumbers)
					gutter += (int)Math.Ceiling(_CharSize.Width * Math.Max(3, _Buffer.LineCount.ToString().Length)) + GutterPadding;
				foreach (var element in _InlineElements)
				{
					int width = Math.Max(0, element.GetRequiredWidth(this, g, _Buffer.LineCount));
					_InlineElementBounds.Add(new Rectangle(gutter, 0, width, 0));
					gutter += width;
				}
			}
			_GutterWidth = gutter;
		}

		_VScroll.Visible = _VerticalScrollBarVisible;
		_HScroll.Visible = _HorizontalScrollBarVisible;
		int right = ClientSize.Width - (_VScroll.Visible ? _VScroll.Width : 0);
		int bottom = ClientSize.Height - (_HScroll.Visible ? _HScroll.Height : 0);
		_TextArea = new Rectangle(_GutterWidth, 0, Math.Max(0, right - _GutterWidth), Math.Max(0, bottom));
		for (int i = 0; i < _InlineElementBounds.Count; i++)
		{
			var r = _InlineElementBounds[i];
			_InlineElementBounds[i] = new Rectangle(r.X, 0, r.Width, _TextArea.Height);
		}

		ClampScroll();
		UpdateScrollBars();
		UpdateVisibleSlots();
		Redraw();
	}

	/// <summary>
	/// Called when the whole text was replaced: rows, measurements and scroll limits are computed
	/// again.
	/// </summary>
	protected virtual void ResetLayout()
	{
		_Caret = ClampPosition(_Caret);
		_Anchor = ClampPosition(_Anchor);
		RebuildVisibleLines();
		RecalculateLayout();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		RecalculateLayout();
	}

	int LongestLineLength()
	{
		int longest = 0;
		int first = Math.Max(0, GetRow(_ScrollRow).LineNumber);
		int last = Math.Min(_Buffer.LineCount, first + VisibleRowCount * 4 + 1000);
		for (int i = first; i < last; i++)
			longest = Math.Max(longest, GetDisplayColumn(i, _Buffer.GetLine(i).Length));
		return longest;
	}

	void ClampScroll()
	{
		_ScrollRow = Math.Max(0, Math.Min(_ScrollRow, Math.Max(0, RowCount - VisibleRowCount)));
		_ScrollColumn = Math.Max(0, _ScrollColumn);
	}

	void UpdateScrollBars()
	{
		_UpdatingScrollBars = true;
		try
		{
			_VScroll.Minimum = 0;
			_VScroll.LargeChange = VisibleRowCount;
			_VScroll.Maximum = Math.Max(0, RowCount - 1);
			_VScroll.Value = Math.Min(_ScrollRow, _VScroll.Maximum);
			_HScroll.Minimum = 0;
			_HScroll.LargeChange = VisibleColumnCount;
			_HScroll.Maximum = Math.Max(_ScrollColumn, LongestLineLength());
			_HScroll.Value = Math.Min(_ScrollColumn, _HScroll.Maximum);
		}
		finally
		{
			_UpdatingScrollBars = false;
		}
	}

	/// <summary>
	/// The first row shown at the top of the view.
	/// </summary>
	public int ScrollRow
	{
		get => _ScrollRow;
		set
		{
			int old = _ScrollRow;
			_ScrollRow = value;
			ClampScroll();
			if (old != _ScrollRow)
			{
				UpdateScrollBars();
				UpdateVisibleSlots();
				Redraw();
			}
		}
	}

	public int ScrollColumn
	{
		get => _ScrollColumn;
		set
		{
			int old = _ScrollColumn;
			_ScrollColumn = Math.Max(0, value);
			if (old != _ScrollColumn)
			{
				UpdateScrollBars();
				Redraw();
			}
		}
	}

	/// <summary>
	/// Whether the last row is in view.
	/// </summary>
	public bool ScrolledToBottom => _ScrollRow + VisibleRowCount >= RowCount;

	public void Redraw() => Invalidate();

	public void InvalidateLine(int line)
	{
		int row = RowOfLine(line) - _ScrollRow;
		if (row < 0 || row >= VisibleRowCount)
			return;
		Invalidate(new Rectangle(0, _TextArea.Top + row * LineHeight, ClientSize.Width, LineHeight));
	}

	void ScrollToCaret()
	{
		int row = RowOfLine(_Caret.Line);
		if (row < _ScrollRow)
			ScrollRow = row;
		else if (row >= _ScrollRow + VisibleRowCount)
			ScrollRow = row - VisibleRowCount + 1;

		int column = GetDisplayColumn(_Caret.Line, _Caret.Column);
		if (column < _ScrollColumn)
			ScrollColumn = column;
		else if (column >= _ScrollColumn + VisibleColumnCount)
			ScrollColumn = column - VisibleColumnCount + 1;
	}

	/// <summary>
	/// Scrolls to the last line; with moveCaret the caret goes to its end.
	/// </summary>
	public void MoveToLastLine(bool moveCaret)
	{
		int last = Math.Max(0, _Buffer.LineCount - 1);
		if (moveCaret)
			MoveCaretInternal(new TextPosition(_Buffer.GetLine(last).Length, last), MoveOrigin.Programmatic, false);
		ScrollRow = RowCount - VisibleRowCount;
	}

	#endregion

	#region Positions

	/// <summary>
	/// The column a character of the line is drawn at, with tabs expanded.
	/// </summary>
	public int GetDisplayColumn(int line, int column)
	{
		string text = GetLineText(line) ?? "";
		int display = 0;
		for (int i = 0; i < column && i < text.Length; i++)
			display = text[i] == '\t' ? (display / _TabWidth + 1) * _TabWidth : display + 1;
		if (column > text.Length)
			display += column - text.Length;
		return display;
	}

	int GetCharacterIndex(string text, int displayColumn)
	{
		int display = 0;
		for (int i = 0; i < text.Length; i++)
		{
			int next = text[i] == '\t' ? (display / _TabWidth + 1) * _TabWidth : display + 1;
			if (displayColumn < next)
				return i;
			display = next;
		}
		return text.Length;
	}

	string ExpandTabs(string text)
	{
		if (text.IndexOf('\t') < 0)
			return text;
		var sb = new StringBuilder();
		foreach (char c in text)
		{
			if (c == '\t')
				sb.Append(' ', _TabWidth - sb.Length % _TabWidth);
			else
				sb.Append(c);
		}
		return sb.ToString();
	}

	TextPosition ClampPosition(TextPosition position)
	{
		int line = Math.Max(0, Math.Min(position.Line, _Buffer.LineCount - 1));
		int column = Math.Max(0, Math.Min(position.Column, _Buffer.GetLine(line).Length));
		return new TextPosition(column, line);
	}

	/// <summary>
	/// The buffer position under a point of the client area. A point below the text, on an
	/// inserted row or (unless clampToLineEnd is set) right of the line's end gives (-1, -1).
	/// </summary>
	public TextPosition GetPositionAt(Point point, bool clampToLineEnd)
	{
		int row = _ScrollRow + (int)Math.Floor((point.Y - _TextArea.Top) / (double)LineHeight);
		var slot = GetRow(row);
		if (slot.LineNumber < 0 || slot.VirtualLine != null)
			return new TextPosition(-1, -1);
		string text = _Buffer.GetLine(slot.LineNumber);
		int displayColumn = _ScrollColumn + (int)Math.Round((point.X - _TextArea.Left) / Math.Max(1f, _CharSize.Width));
		if (displayColumn < 0)
			displayColumn = 0;
		int column = GetCharacterIndex(text, displayColumn);
		if (column >= text.Length && displayColumn > GetDisplayColumn(slot.LineNumber, text.Length) && !clampToLineEnd)
			return new TextPosition(-1, -1);
		return new TextPosition(column, slot.LineNumber);
	}

	/// <summary>
	/// The top-left point of the character cell at the position, in client coordinates.
	/// </summary>
	public Point GetCharLocation(TextPosition position)
	{
		int row = RowOfLine(position.Line) - _ScrollRow;
		int column = GetDisplayColumn(position.Line, position.Column) - _ScrollColumn;
		return new Point(_TextArea.Left + (int)(column * _CharSize.Width), _TextArea.Top + row * LineHeight);
	}

	#endregion

	#region Caret and selection

	public TextPosition CaretPosition => _Caret;

	public TextPosition SelectionAnchor => _Anchor;

	public bool HasSelection => hasSelection && !PositionsEqual(_Anchor, _Caret);

	/// <summary>
	/// The lines the selection touches, or the caret line without a selection.
	/// </summary>
	public LineSpan SelectedRange
	{
		get
		{
			if (!HasSelection)
				return new LineSpan(_Caret.Line, _Caret.Line);
			var start = GetSelectionBoundary(false);
			var end = GetSelectionBoundary(true);
			// A selection ending at the start of a line does not take that line.
			int endLine = end.Column == 0 && end.Line > start.Line ? end.Line - 1 : end.Line;
			return new LineSpan(start.Line, endLine);
		}
	}

	static bool PositionsEqual(TextPosition a, TextPosition b) => a.Line == b.Line && a.Column == b.Column;

	/// <summary>
	/// The start (end = false) or the end of the selection; the caret without a selection.
	/// </summary>
	public TextPosition GetSelectionBoundary(bool end)
	{
		if (!HasSelection)
			return _Caret;
		bool caretFirst = TextPosition.IsLess(_Caret, _Anchor);
		return end == caretFirst ? _Anchor : _Caret;
	}

	/// <summary>
	/// Sets whether there is a selection and where it starts; it ends at the caret.
	/// </summary>
	public void SetSelection(bool selected, TextPosition anchor)
	{
		hasSelection = selected;
		_Anchor = ClampPosition(anchor);
		Redraw();
	}

	public void MoveCaret(TextPosition position, CaretDirection direction)
	{
		MoveCaretInternal(position, MoveOrigin.Programmatic, hasSelection);
	}

	/// <summary>
	/// Moves the caret within its line.
	/// </summary>
	public void SetCaretColumn(int column)
	{
		MoveCaretInternal(new TextPosition(column, _Caret.Line), MoveOrigin.Programmatic, hasSelection);
	}

	void MoveCaretInternal(TextPosition position, MoveOrigin origin, bool selecting)
	{
		var old = _Caret;
		_Caret = ClampPosition(position);
		if (!selecting)
		{
			hasSelection = false;
			_Anchor = _Caret;
		}
		else
			hasSelection = true;

		bool changed = false;
		foreach (var source in VirtualLineSources)
			changed |= source.UpdateForPosition(_Caret.Line, _Caret.Column);
		if (changed)
			RebuildVisibleLines();

		ScrollToCaret();
		Redraw();
		OnCursorMoved(old, _Caret, selecting, origin);
	}

	/// <summary>
	/// Called after every caret move; the base raises CursorMoved.
	/// </summary>
	protected virtual void OnCursorMoved(TextPosition oldPosition, TextPosition newPosition, bool isSelecting, MoveOrigin origin)
	{
		CursorMoved?.Invoke(this, oldPosition, newPosition, isSelecting);
	}

	protected virtual void SelectAll()
	{
		int last = _Buffer.LineCount - 1;
		_Anchor = new TextPosition(0, 0);
		MoveCaretInternal(new TextPosition(_Buffer.GetLine(last).Length, last), MoveOrigin.Programmatic, true);
	}

	/// <summary>
	/// The text between two positions, lines joined with CRLF.
	/// </summary>
	public string GetText(TextPosition start, TextPosition end)
	{
		start = ClampPosition(start);
		end = ClampPosition(end);
		if (TextPosition.IsLess(end, start))
		{
			var t = start;
			start = end;
			end = t;
		}
		if (start.Line == end.Line)
			return _Buffer.GetLine(start.Line).Substring(start.Column, end.Column - start.Column);
		var sb = new StringBuilder();
		sb.Append(_Buffer.GetLine(start.Line).Substring(start.Column));
		for (int line = start.Line + 1; line < end.Line; line++)
			sb.Append("\r\n").Append(_Buffer.GetLine(line));
		sb.Append("\r\n").Append(_Buffer.GetLine(end.Line).Substring(0, end.Column));
		return sb.ToString();
	}

	/// <summary>
	/// Puts the selected text on the clipboard; trimTrailingSpaces removes the blanks at the end
	/// of each line (terminal and log lines are often padded).
	/// </summary>
	public void CopySelection(bool trimTrailingSpaces)
	{
		if (!HasSelection)
			return;
		string text = GetText(GetSelectionBoundary(false), GetSelectionBoundary(true));
		if (trimTrailingSpaces)
		{
			var lines = text.Split(new[] { "\r\n" }, StringSplitOptions.None);
			for (int i = 0; i < lines.Length; i++)
				lines[i] = lines[i].TrimEnd(' ', '\t');
			text = string.Join("\r\n", lines);
		}
		if (text.Length > 0)
			Clipboard.SetText(text);
	}

	public void CopyAll()
	{
		int last = _Buffer.LineCount - 1;
		string text = GetText(new TextPosition(0, 0), new TextPosition(_Buffer.GetLine(last).Length, last));
		if (text.Length > 0)
			Clipboard.SetText(text);
	}

	#endregion

	#region Search

	/// <summary>
	/// Looks for the text from the start position forwards (or backwards with searchUp), going
	/// round the end of the buffer with wrap, and selects the match.
	/// </summary>
	public FindResult FindText(TextPosition start, string text, bool searchUp, bool caseInsensitive, bool wrap, SearchMode mode)
	{
		var result = new FindResult();
		if (string.IsNullOrEmpty(text) || _Buffer.LineCount == 0)
			return result;

		start = ClampPosition(start);
		var comparison = caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
		int lineCount = _Buffer.LineCount;
		for (int step = 0; step <= lineCount; step++)
		{
			int line = searchUp ? start.Line - step : start.Line + step;
			if (line < 0 || line >= lineCount)
			{
				if (!wrap)
					break;
				line = ((line % lineCount) + lineCount) % lineCount;
			}

			string lineText = _Buffer.GetLine(line);
			int index;
			if (!searchUp)
			{
				int from = step == 0 ? start.Column : 0;
				index = from <= lineText.Length ? lineText.IndexOf(text, from, comparison) : -1;
				if (step == lineCount && index >= start.Column)
					index = -1;
			}
			else
			{
				int until = step == 0 ? start.Column : lineText.Length;
				index = -1;
				if (until - text.Length >= 0)
					index = lineText.LastIndexOf(text, Math.Min(lineText.Length - 1, until - 1), comparison);
				if (index >= 0 && index + text.Length > until)
					index = -1;
			}

			if (index >= 0)
			{
				result.Success = true;
				result.Start = new TextPosition(index, line);
				result.End = new TextPosition(index + text.Length, line);
				_Anchor = searchUp ? result.End : result.Start;
				MoveCaretInternal(searchUp ? result.Start : result.End, MoveOrigin.Programmatic, true);
				_Anchor = searchUp ? result.End : result.Start;
				if (mode == SearchMode.SelectAndCenter)
					ScrollRow = RowOfLine(line) - VisibleRowCount / 2;
				Redraw();
				return result;
			}
		}
		return result;
	}

	#endregion

	#region Coloring and clicks

	/// <summary>
	/// How the line is colored; null draws it in the control's colors.
	/// </summary>
	protected virtual ColoringSpan[] GetLineColoringInfo(int line) => null;

	/// <summary>
	/// What reacts to a click at the point of the line; null for plain text.
	/// </summary>
	protected virtual ClickTarget GetClickTargetAt(int line, Point point) => null;

	/// <summary>
	/// Handles a triple click; returns false to let the base select the whole line.
	/// </summary>
	protected virtual bool HandleTripleClick(MouseEventArgs e) => false;

	#endregion

	#region Painting

	protected override void OnPaint(PaintEventArgs e)
	{
		var g = e.Graphics;
		g.Clear(BackColor);
		int lineHeight = LineHeight;
		int rows = VisibleRowCount + 1;
		var selStart = GetSelectionBoundary(false);
		var selEnd = GetSelectionBoundary(true);
		bool drawSelection = HasSelection && (Focused || !_HideSelection);

		if (_GutterWidth > 0)
		{
			using (var gutterBrush = new SolidBrush(SystemColors.Control))
				g.FillRectangle(gutterBrush, 0, 0, _GutterWidth, _TextArea.Height);
		}

		using (var foreBrush = new SolidBrush(ForeColor))
		using (var numberBrush = new SolidBrush(SystemColors.GrayText))
		using (var selectionBrush = new SolidBrush(Focused ? SystemColors.Highlight : SystemColors.InactiveCaption))
		using (var selectedTextBrush = new SolidBrush(SystemColors.HighlightText))
		{
			for (int i = 0; i < rows; i++)
			{
				var slot = GetRow(_ScrollRow + i);
				if (slot.LineNumber < 0)
					break;
				var rowBounds = new Rectangle(_TextArea.Left, _TextArea.Top + i * lineHeight, _TextArea.Width, lineHeight);

				if (_ShowLineNumbers && !_MarginsHidden && slot.VirtualLine == null)
					TextRenderer.DrawText(g, (slot.LineNumber + 1).ToString(), Font, new Rectangle(0, rowBounds.Top, _GutterWidth - GutterPadding, lineHeight), SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.NoPadding);

				var clip = g.Clip;
				g.SetClip(_TextArea);
				if (slot.VirtualLine != null)
					slot.VirtualLine.PaintVirtualLine(g, this, _ScrollRow + i, _ScrollColumn, slot.LineNumber, rowBounds, _CharSize);
				else
					PaintLine(g, slot.LineNumber, rowBounds, foreBrush, drawSelection ? selectionBrush : null, selectedTextBrush, selStart, selEnd);
				g.Clip = clip;
			}
		}

		if (!_MarginsHidden)
		{
			for (int i = 0; i < _InlineElements.Count && i < _InlineElementBounds.Count; i++)
				_InlineElements[i].Paint(g, _InlineElementBounds[i], _CharSize, _Buffer.LineCount, _ScrollRow, VisibleRowCount, this);
		}

		if (!_CaretHidden && Focused)
		{
			var location = GetCharLocation(_Caret);
			if (_TextArea.Contains(location))
			{
				if (OverwriteMode)
				{
					using (var caretBrush = new SolidBrush(Color.FromArgb(128, ForeColor)))
						g.FillRectangle(caretBrush, location.X, location.Y, Math.Max(2, _CharSize.Width), lineHeight);
				}
				else
				{
					using (var caretPen = new Pen(ForeColor, 2))
						g.DrawLine(caretPen, location.X, location.Y, location.X, location.Y + lineHeight - 1);
				}
			}
		}

		base.OnPaint(e);
	}

	void DrawRun(Graphics g, string text, int start, int end, Rectangle row, Brush fore, Brush back, bool underlined)
	{
		if (end <= start)
			return;
		float x = row.Left + (start - _ScrollColumn) * _CharSize.Width;
		float width = (end - start) * _CharSize.Width;
		if (x + width < row.Left || x > row.Right)
			return;
		if (back != null)
			g.FillRectangle(back, x, row.Top, width, row.Height);
		if (start < text.Length)
		{
			string part = text.Substring(start, Math.Min(end, text.Length) - start);
			using (var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap })
			using (var font = underlined ? new Font(Font, Font.Style | FontStyle.Underline) : null)
				g.DrawString(part, font ?? Font, fore, x, row.Top, format);
		}
	}

	void PaintLine(Graphics g, int line, Rectangle row, Brush foreBrush, Brush selectionBrush, Brush selectedTextBrush, TextPosition selStart, TextPosition selEnd)
	{
		string raw = _Buffer.GetLine(line);
		ILineColorer colorer = null;
		foreach (var source in VirtualLineSources)
		{
			colorer = source.GetLineColorer(line);
			if (colorer != null)
				break;
		}

		if (colorer != null)
		{
			CharacterRange range;
			Brush brush;
			string shown = ExpandTabs(colorer.ColorizeText(raw, out range, out brush) ?? raw);
			DrawRun(g, shown, 0, shown.Length, row, foreBrush, null, false);
			if (range.Length > 0)
			{
				DrawRun(g, shown, range.First, Math.Min(shown.Length, range.First + range.Length), row, brush ?? foreBrush, null, false);
				colorer.PaintDecoration(g, _CharSize, new Rectangle(row.Left + (int)((range.First - _ScrollColumn) * _CharSize.Width), row.Top, (int)(range.Length * _CharSize.Width), row.Height), range);
			}
			return;
		}

		string text = ExpandTabs(raw);
		var spans = GetLineColoringInfo(line);
		if (spans == null || spans.Length == 0)
			DrawRun(g, text, 0, text.Length, row, foreBrush, null, false);
		else
		{
			int drawn = 0;
			for (int i = 0; i < spans.Length; i++)
			{
				var span = spans[i];
				if (span == null)
					continue;
				int start = GetDisplayColumn(line, Math.Max(0, span.Start));
				int end = span.End >= raw.Length ? text.Length : GetDisplayColumn(line, span.End);
				if (start > drawn)
					DrawRun(g, text, drawn, start, row, foreBrush, null, false);
				if (ExtendHighlightToEnd && i == spans.Length - 1 && span.BackgroundBrush != null)
				{
					int visibleEnd = _ScrollColumn + VisibleColumnCount + 1;
					g.FillRectangle(span.BackgroundBrush, row.Left + (end - _ScrollColumn) * _CharSize.Width, row.Top, Math.Max(0, visibleEnd - end) * _CharSize.Width, row.Height);
				}
				DrawRun(g, text, start, end, row, span.ForegroundBrush ?? foreBrush, span.BackgroundBrush, span.Underlined);
				drawn = Math.Max(drawn, end);
			}
			if (drawn < text.Length)
				DrawRun(g, text, drawn, text.Length, row, foreBrush, null, false);
		}

		if (selectionBrush != null && line >= selStart.Line && line <= selEnd.Line)
		{
			int from = line == selStart.Line ? GetDisplayColumn(line, selStart.Column) : 0;
			int to = line == selEnd.Line ? GetDisplayColumn(line, selEnd.Column) : text.Length + 1;
			DrawRun(g, text, from, to, row, selectedTextBrush, selectionBrush, false);
		}
	}

	#endregion

	#region Mouse and keyboard

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		Focus();

		if (e.X < _GutterWidth)
		{
			int clickedRow = (e.Y - _TextArea.Top) / LineHeight;
			for (int i = 0; i < _InlineElements.Count && i < _InlineElementBounds.Count; i++)
			{
				var bounds = _InlineElementBounds[i];
				if (bounds.Contains(e.Location))
				{
					if (_InlineElements[i].HandleMouseDown(new Point(e.X - bounds.Left, e.Y - bounds.Top), this, _ScrollRow, VisibleRowCount, _CharSize, clickedRow))
						Redraw();
					return;
				}
			}
			return;
		}

		if (e.Button != MouseButtons.Left)
			return;

		var slot = GetRow(_ScrollRow + (e.Y - _TextArea.Top) / LineHeight);
		if (slot.LineNumber >= 0 && slot.VirtualLine == null && e.Clicks == 1)
		{
			var target = GetClickTargetAt(slot.LineNumber, e.Location);
			if (target?.OnClick != null)
			{
				target.OnClick();
				return;
			}
		}

		var position = GetPositionAt(e.Location, true);
		if (position.Line < 0)
		{
			int last = _Buffer.LineCount - 1;
			position = slot.LineNumber >= 0 ? new TextPosition(_Buffer.GetLine(slot.LineNumber).Length, slot.LineNumber) : new TextPosition(_Buffer.GetLine(last).Length, last);
		}

		if (e.Clicks >= 3)
		{
			if (!HandleTripleClick(e))
			{
				_Anchor = new TextPosition(0, position.Line);
				int next = position.Line + 1;
				var end = next < _Buffer.LineCount ? new TextPosition(0, next) : new TextPosition(_Buffer.GetLine(position.Line).Length, position.Line);
				MoveCaretInternal(end, MoveOrigin.Mouse, true);
				_Anchor = new TextPosition(0, position.Line);
			}
			return;
		}

		if (e.Clicks == 2)
		{
			string text = _Buffer.GetLine(position.Line);
			int start = position.Column, end = position.Column;
			while (start > 0 && IsWordCharacter(text[start - 1]))
				start--;
			while (end < text.Length && IsWordCharacter(text[end]))
				end++;
			_Anchor = new TextPosition(start, position.Line);
			MoveCaretInternal(new TextPosition(end, position.Line), MoveOrigin.Mouse, true);
			_Anchor = new TextPosition(start, position.Line);
			return;
		}

		bool extend = (ModifierKeys & Keys.Shift) != 0;
		if (!extend)
			_Anchor = position;
		MoveCaretInternal(position, MoveOrigin.Mouse, extend);
		_MouseSelecting = true;
	}

	static bool IsWordCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (e == null)
			return;

		if (_MouseSelecting && e.Button == MouseButtons.Left)
		{
			var position = GetPositionAt(new Point(Math.Max(e.X, _TextArea.Left), Math.Max(_TextArea.Top, Math.Min(e.Y, _TextArea.Bottom - 1))), true);
			if (position.Line >= 0)
			{
				var anchor = _Anchor;
				MoveCaretInternal(position, MoveOrigin.Mouse, true);
				_Anchor = anchor;
			}
			return;
		}

		if (e.X >= _TextArea.Left)
		{
			var slot = GetRow(_ScrollRow + (e.Y - _TextArea.Top) / LineHeight);
			_HoverTarget = slot.LineNumber >= 0 && slot.VirtualLine == null ? GetClickTargetAt(slot.LineNumber, e.Location) : null;
			Cursor = _HoverTarget?.HoverCursor ?? Cursors.IBeam;
		}
		else
			Cursor = Cursors.Default;
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		_MouseSelecting = false;
	}

	protected override void OnMouseWheel(MouseEventArgs e)
	{
		base.OnMouseWheel(e);
		ScrollRow -= e.Delta / 120 * SystemInformation.MouseWheelScrollLines;
	}

	protected override void OnGotFocus(EventArgs e)
	{
		base.OnGotFocus(e);
		Redraw();
	}

	protected override void OnLostFocus(EventArgs e)
	{
		base.OnLostFocus(e);
		Redraw();
	}

	protected override bool IsInputKey(Keys keyData)
	{
		switch (keyData & Keys.KeyCode)
		{
			case Keys.Left:
			case Keys.Right:
			case Keys.Up:
			case Keys.Down:
			case Keys.Home:
			case Keys.End:
			case Keys.PageUp:
			case Keys.PageDown:
				return true;
		}
		return base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		base.OnKeyDown(e);
		if (e.Handled)
			return;

		bool shift = e.Shift;
		var caret = _Caret;
		string line = _Buffer.GetLine(caret.Line);
		TextPosition? target = null;
		switch (e.KeyCode)
		{
			case Keys.Left:
				if (caret.Column > 0)
					target = new TextPosition(caret.Column - 1, caret.Line);
				else if (caret.Line > 0)
					target = new TextPosition(_Buffer.GetLine(caret.Line - 1).Length, caret.Line - 1);
				break;
			case Keys.Right:
				if (caret.Column < line.Length)
					target = new TextPosition(caret.Column + 1, caret.Line);
				else if (caret.Line < _Buffer.LineCount - 1)
					target = new TextPosition(0, caret.Line + 1);
				break;
			case Keys.Up:
				target = MoveVertically(caret, -1);
				break;
			case Keys.Down:
				target = MoveVertically(caret, 1);
				break;
			case Keys.PageUp:
				target = MoveVertically(caret, -VisibleRowCount);
				break;
			case Keys.PageDown:
				target = MoveVertically(caret, VisibleRowCount);
				break;
			case Keys.Home:
				target = e.Control ? new TextPosition(0, 0) : new TextPosition(0, caret.Line);
				break;
			case Keys.End:
				if (e.Control)
				{
					int last = _Buffer.LineCount - 1;
					target = new TextPosition(_Buffer.GetLine(last).Length, last);
				}
				else
					target = new TextPosition(line.Length, caret.Line);
				break;
			case Keys.C:
			case Keys.Insert:
				if (e.Control && !e.Shift)
				{
					CopySelection(false);
					e.Handled = true;
				}
				return;
			case Keys.A:
				if (e.Control)
				{
					SelectAll();
					e.Handled = true;
				}
				return;
			default:
				return;
		}

		if (target.HasValue)
		{
			var anchor = shift ? (hasSelection ? _Anchor : caret) : target.Value;
			MoveCaretInternal(target.Value, MoveOrigin.Keyboard, shift);
			if (shift)
				_Anchor = anchor;
			e.Handled = true;
		}
	}

	TextPosition MoveVertically(TextPosition caret, int rows)
	{
		int displayColumn = GetDisplayColumn(caret.Line, caret.Column);
		int row = RowOfLine(caret.Line) + rows;
		row = Math.Max(0, Math.Min(row, RowCount - 1));
		while (row > 0 && GetRow(row).VirtualLine != null)
			row--;
		int line = Math.Max(0, GetRow(row).LineNumber);
		return new TextPosition(GetCharacterIndex(_Buffer.GetLine(line), displayColumn), line);
	}

	#endregion
}
