using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TextPosition = TextBuffer.TextPosition;

/// <summary>
/// The character screen under the terminal controls: a grid of visibleColumns by visibleLines
/// cells at the bottom of the text, with a cursor, character attributes (colors, bold, inverse),
/// a scroll region, tab stops, insert mode and a second (alternate) screen. Lines scrolled off
/// the top of the screen stay above it as scrollback, up to ScrollbackLines and MaxLineCount.
/// Escape sequence parsing is left to derived controls, which call the editing operations here
/// (WriteText, MoveCursor, EraseDisplay...) between BeginUpdate and EndUpdate. The text is kept in
/// the editor's buffer, so selection, searching and copying work on it as on any text; the
/// attributes color it, and a margin can show when each line arrived.
/// </summary>
public class ITerminalOptions : TextEditor
{
	#region Nested types

	/// <summary>Which part of the screen or line an erase command clears.</summary>
	public enum EraseMode
	{
		/// <summary>From the cursor to the end.</summary>
		ToEnd = 0,
		/// <summary>From the start to the cursor, inclusive.</summary>
		ToStart = 1,
		All = 2,
	}

	/// <summary>
	/// How the characters being written look. Colors are palette numbers plus one (1-8 for the
	/// eight ANSI colors; bold makes them bright); 0 is the control's own color. BrushState, when
	/// set, overrides the text color with a brush of its own (used to show echoed input).
	/// </summary>
	public struct InputState
	{
		/// <summary>A brush that overrides the text color.</summary>
		public class DrawBrushState
		{
			public Brush Brush;

			public Brush Foreground
			{
				get => Brush;
				set => Brush = value;
			}

			public Brush a
			{
				get => Brush;
				set => Brush = value;
			}
		}

		public byte Foreground;
		public byte Background;
		public bool Bold;
		public bool Inverse;
		public bool Underline;
		public DrawBrushState BrushState;

		public DrawBrushState Colors
		{
			get => BrushState;
			set => BrushState = value;
		}

		public DrawBrushState a
		{
			get => BrushState;
			set => BrushState = value;
		}

		public bool IsDefault => Foreground == 0 && Background == 0 && !Bold && !Inverse && !Underline && BrushState == null;

		internal bool SameLook(InputState other) => Foreground == other.Foreground && Background == other.Background && Bold == other.Bold
			&& Inverse == other.Inverse && Underline == other.Underline && BrushState == other.BrushState;

		public override string ToString()
		{
			if (IsDefault)
				return "default";
			var parts = new List<string>();
			if (Foreground != 0)
				parts.Add("fg=" + (Foreground - 1));
			if (Background != 0)
				parts.Add("bg=" + (Background - 1));
			if (Bold)
				parts.Add("bold");
			if (Inverse)
				parts.Add("inverse");
			if (Underline)
				parts.Add("underline");
			if (BrushState != null)
				parts.Add("custom brush");
			return string.Join(", ", parts);
		}
	}

	/// <summary>
	/// The tab stops of the screen's columns: every tab width columns until stops are set or
	/// cleared, then exactly the ones set.
	/// </summary>
	public class TabStopList
	{
		readonly ITerminalOptions _Owner;
		SortedSet<int> _Stops;

		internal TabStopList(ITerminalOptions owner)
		{
			_Owner = owner;
		}

		/// <summary>Makes the regular stops explicit, so that single ones can be changed.</summary>
		void Materialize()
		{
			if (_Stops != null)
				return;
			_Stops = new SortedSet<int>();
			int width = Math.Max(1, _Owner.TabWidth);
			for (int column = width; column < Math.Max(_Owner.visibleColumns, 256); column += width)
				_Stops.Add(column);
		}

		/// <summary>Columns from x to the next stop; to the last column when there is none.</summary>
		public int DistanceToNext(int x, int tabWidth)
		{
			int last = Math.Max(0, _Owner.visibleColumns - 1);
			if (_Stops == null)
			{
				tabWidth = Math.Max(1, tabWidth);
				return Math.Min((x / tabWidth + 1) * tabWidth, Math.Max(last, x + 1)) - x;
			}
			foreach (int stop in _Stops)
				if (stop > x)
					return Math.Min(stop, Math.Max(last, x + 1)) - x;
			return Math.Max(0, last - x);
		}

		/// <summary>Columns from x back to the previous stop; to column 0 when there is none.</summary>
		public int DistanceToPrevious(int x)
		{
			if (_Stops == null)
			{
				int width = Math.Max(1, _Owner.TabWidth);
				return x <= 0 ? 0 : x - ((x - 1) / width) * width;
			}
			int previous = 0;
			foreach (int stop in _Stops)
			{
				if (stop >= x)
					break;
				previous = stop;
			}
			return x - previous;
		}

		public void Set(int x)
		{
			Materialize();
			_Stops.Add(x);
		}

		public void Clear(int x)
		{
			Materialize();
			_Stops.Remove(x);
		}

		public void ClearAll()
		{
			_Stops = new SortedSet<int>();
		}

		/// <summary>Goes back to a stop every tab width columns.</summary>
		public void Reset()
		{
			_Stops = null;
		}
	}

	/// <summary>A clickable link in the terminal's text.</summary>
	public class LinkInfo2
	{
		/// <summary>What the link points to (a file name, an address).</summary>
		public string Target;
		/// <summary>What a click does; a link without an action is only highlighted.</summary>
		public Action OpenAction;

		public bool IsClickable => OpenAction != null;

		public void Open() => OpenAction?.Invoke();

		public override string ToString() => Target;
	}

	/// <summary>How one character cell looks and what it links to.</summary>
	public struct CellStyle
	{
		public InputState Attributes;
		public LinkInfo2 Link;
	}

	/// <summary>One character cell of a line.</summary>
	public struct Cell
	{
		public char Character;
		public CellStyle Style;
	}

	/// <summary>The cells of one line of the terminal.</summary>
	public struct LinkData
	{
		public Cell[] Cells;
	}

	/// <summary>
	/// Finds links in the terminal's lines (such as file names in a command's output); a derived
	/// terminal supplies one through CreateHighlighter.
	/// </summary>
	internal abstract class LinkSource
	{
		/// <summary>The link of each character of the line (null where there is none), or null when the line has no links.</summary>
		public abstract LinkInfo2[] FindLinks(int line, string text);
	}

	/// <summary>The lines of the terminal as cells, for hit-testing links.</summary>
	public class LineAccessor
	{
		readonly ITerminalOptions _Owner;

		internal LineAccessor(ITerminalOptions owner)
		{
			_Owner = owner;
		}

		/// <summary>The cells of the line of the text; null for a line that does not exist.</summary>
		public LinkData? GetLine(int line) => _Owner.GetLineCells(line);
	}

	/// <summary>Where the terminal's screen is in its text, and the text's lines as cells.</summary>
	public class TerminalViewport
	{
		readonly ITerminalOptions _Owner;

		internal TerminalViewport(ITerminalOptions owner)
		{
			_Owner = owner;
			Lines = new LineAccessor(owner);
		}

		/// <summary>The line of the text shown in the screen's first row.</summary>
		public int TopLine
		{
			get => _Owner.TopLine;
			set => _Owner.TopLine = value;
		}

		public LineAccessor Lines { get; }
	}

	/// <summary>What is known of each line of the text besides its characters.</summary>
	class LineInfo
	{
		public InputState[] Attributes;
		public LinkInfo2[] Links;
		public DateTime Time = DateTime.Now;
		/// <summary>The line continues the one before it, which was wrapped at the right edge.</summary>
		public bool Wrapped;
	}

	/// <summary>
	/// The editor buffer of a terminal. Its lines are changed in place by the screen operations;
	/// edits made through the editor are noticed, so the screen can follow them.
	/// </summary>
	class ScreenBuffer : EditableTextBuffer
	{
		public bool ChangedOutside;

		public ScreenBuffer()
		{
			Changed += (s, e) => ChangedOutside = true;
		}

		public List<string> LineList => Lines;
	}

	/// <summary>The margin element that shows when each visible line arrived.</summary>
	class TimingBar : ICellRenderer
	{
		readonly ITerminalOptions _Owner;

		public TimingBar(ITerminalOptions owner)
		{
			_Owner = owner;
		}

		string Format => string.IsNullOrEmpty(_Owner.TimeLabelFormat) ? DefaultTimeLabelFormat : _Owner.TimeLabelFormat;

		public void Paint(Graphics graphics, Rectangle bounds, SizeF charSize, int lineCount, int scrollRow, int visibleRows, TextBrowserControl control)
		{
			using (var background = new SolidBrush(SystemColors.Control))
				graphics.FillRectangle(background, bounds);
			int lineHeight = Math.Max(1, (int)Math.Ceiling(charSize.Height));
			DateTime? previous = null;
			for (int row = 0; row <= visibleRows; row++)
			{
				int line = scrollRow + row;
				if (line >= lineCount || line >= _Owner._LineInfo.Count)
					break;
				var time = _Owner._LineInfo[line].Time;
				// A line that arrived in the same instant as the one above it shows no time of its own.
				if (previous.HasValue && previous.Value == time)
					continue;
				previous = time;
				var rect = new Rectangle(bounds.Left, bounds.Top + row * lineHeight, bounds.Width - 2, lineHeight);
				TextRenderer.DrawText(graphics, time.ToString(Format), control.Font, rect, SystemColors.GrayText, TextFormatFlags.Right | TextFormatFlags.NoPadding);
			}
		}

		public int GetRequiredWidth(TextBrowserControl control, Graphics graphics, int line)
		{
			return TextRenderer.MeasureText(graphics, new DateTime(2000, 12, 28, 23, 59, 59, 999).ToString(Format), control.Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Width + 6;
		}

		public bool HandleMouseDown(Point location, TextBrowserControl control, int line, int column, SizeF charSize, int width) => false;
	}

	#endregion

	public const string DefaultTimeLabelFormat = "HH:mm:ss.fff";

	/// <summary>The colors of the xterm palette: the eight normal ANSI colors, then their bright variants.</summary>
	static readonly Color[] DefaultPalette =
	{
		Color.FromArgb(0, 0, 0), Color.FromArgb(205, 0, 0), Color.FromArgb(0, 205, 0), Color.FromArgb(205, 205, 0),
		Color.FromArgb(0, 0, 238), Color.FromArgb(205, 0, 205), Color.FromArgb(0, 205, 205), Color.FromArgb(229, 229, 229),
		Color.FromArgb(127, 127, 127), Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(255, 255, 0),
		Color.FromArgb(92, 92, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(255, 255, 255),
	};

	readonly ScreenBuffer _Screen = new ScreenBuffer();
	readonly List<LineInfo> _LineInfo = new List<LineInfo> { new LineInfo() };
	/// <summary>Screen rows being written, by line of the text; put back into the buffer by FlushTextRun.</summary>
	readonly Dictionary<int, StringBuilder> _PendingRows = new Dictionary<int, StringBuilder>();
	readonly Dictionary<Color, Brush> _Brushes = new Dictionary<Color, Brush>();
	readonly TimingBar _TimingBar;
	/// <summary>Set once the constructor is done; size changes seen while the base controls are built are left for then.</summary>
	readonly bool _Ready;

	/// <summary>The size of the screen in characters.</summary>
	protected int visibleColumns = 80, visibleLines = 24;

	int _ScreenTop;
	Point _Cursor;
	bool _WrapPending;
	int _RegionTop, _RegionBottom = -1;
	int _UpdateDepth;
	bool _LayoutPending;
	char _LastChar = ' ';
	int _ActiveScreen;
	List<string> _SavedMainLines;
	List<LineInfo> _SavedMainInfo;
	Point _SavedMainCursor;
	bool _AllowEditing = true;
	bool _AutoWrap = true;
	bool _DisplayTimingBar;
	string _TimeLabelFormat = DefaultTimeLabelFormat;
	Color[] _Palette = (Color[])DefaultPalette.Clone();
	LinkSource _Highlighter;
	TextWriter _ControlSequenceLog;

	/// <summary>How the characters written next look.</summary>
	public InputState CurrentAttributes;

	public ITerminalOptions()
	{
		_TimingBar = new TimingBar(this);
		TabStops = new TabStopList(this);
		Viewport = new TerminalViewport(this);
		SetBuffer(_Screen);
		_Screen.ChangedOutside = false;
		_Ready = true;
		UpdateVisibleSize();
	}

	#region Appearance and options

	/// <summary>Whether the user may edit the text like in an editor (a terminal sends keys instead).</summary>
	public bool AllowEditing
	{
		get => _AllowEditing;
		set
		{
			_AllowEditing = value;
			IsReadOnly = !value;
		}
	}

	/// <summary>Whether lines started after a line take over its indentation while the text is edited.</summary>
	protected virtual bool TextIndentDisabled => true;

	/// <summary>
	/// Text that reaches the right edge goes on in the next row; otherwise the last column is
	/// overwritten.
	/// </summary>
	public bool AutoWrap
	{
		get => _AutoWrap;
		set => _AutoWrap = value;
	}

	public bool z
	{
		get => AutoWrap;
		set => AutoWrap = value;
	}

	/// <summary>The same as AutoWrap.</summary>
	public bool AutoIndent
	{
		get => AutoWrap;
		set => AutoWrap = value;
	}

	/// <summary>When set, Text joins a line wrapped at the right edge with its continuation.</summary>
	public bool WordWrap { get; set; } = true;

	/// <summary>The most lines kept above the screen; 0 keeps as many as MaxLineCount allows.</summary>
	public int ScrollbackLines { get; set; }

	public int t3
	{
		get => ScrollbackLines;
		set => ScrollbackLines = value;
	}

	/// <summary>The same as ScrollbackLines.</summary>
	public int AsciiLevel
	{
		get => ScrollbackLines;
		set => ScrollbackLines = value;
	}

	/// <summary>The most lines the text keeps; the oldest go first.</summary>
	public int MaxLineCount { get; set; } = int.MaxValue;

	/// <summary>The same as MaxLineCount.</summary>
	public int WheelScroll
	{
		get => MaxLineCount;
		set => MaxLineCount = value;
	}

	/// <summary>When set, the view stays where it is as output arrives instead of following the end.</summary>
	public bool ScrollFromTop { get; set; }

	/// <summary>
	/// When set, the layout (scroll bars, line count) is brought up to date after the output of a
	/// whole batch of updates rather than after each one.
	/// </summary>
	public bool DeferLayout { get; set; }

	/// <summary>The caret follows the terminal's cursor; otherwise the user moves it freely.</summary>
	public bool CaretLocked { get; set; } = true;

	/// <summary>The color of the block drawn at the cursor; Empty draws none.</summary>
	public Color CursorColor { get; set; } = Color.Empty;

	/// <summary>The same as CursorColor.</summary>
	public Color BorderColor
	{
		get => CursorColor;
		set => CursorColor = value;
	}

	/// <summary>How selections look.</summary>
	public HighlightStyle SelectionStyle { get; set; }

	/// <summary>The brush the background is painted with; it sets BackColor.</summary>
	public Brush BackBrush
	{
		get => new SolidBrush(BackColor);
		set
		{
			if (value is SolidBrush solid)
				BackColor = solid.Color;
		}
	}

	/// <summary>The 16 colors of the ANSI color numbers.</summary>
	protected Color[] TerminalPalette
	{
		get => _Palette;
		set
		{
			if (value == null || value.Length < DefaultPalette.Length)
				throw new ArgumentException("A terminal palette has 16 colors");
			_Palette = (Color[])value.Clone();
			ClearBrushCache();
			Redraw();
		}
	}

	void ClearBrushCache()
	{
		foreach (var brush in _Brushes.Values)
			brush.Dispose();
		_Brushes.Clear();
	}

	protected override void OnForeColorChanged(EventArgs e)
	{
		base.OnForeColorChanged(e);
		ClearBrushCache();
	}

	protected override void OnBackColorChanged(EventArgs e)
	{
		base.OnBackColorChanged(e);
		ClearBrushCache();
	}

	/// <summary>The title the remote side gave the terminal (through an escape sequence); the same as Title.</summary>
	public string WindowTitle
	{
		get => Title;
		set => Title = value;
	}

	/// <summary>The same as Title.</summary>
	public string Buffer2
	{
		get => WindowTitle;
		set => WindowTitle = value;
	}

	/// <summary>The same as Title: what the terminal shows it is working on.</summary>
	public string CurrentWorkingMode
	{
		get => WindowTitle;
		set => WindowTitle = value;
	}

	/// <summary>Shows when each line arrived in a margin left of the text.</summary>
	public bool DisplayTimingBar
	{
		get => _DisplayTimingBar;
		set
		{
			if (_DisplayTimingBar == value)
				return;
			_DisplayTimingBar = value;
			ClearInlineElements();
			if (value)
				AddInlineElement(_TimingBar);
		}
	}

	/// <summary>How the timing bar shows times (a DateTime format).</summary>
	public string TimeLabelFormat
	{
		get => _TimeLabelFormat;
		set
		{
			_TimeLabelFormat = string.IsNullOrEmpty(value) ? DefaultTimeLabelFormat : value;
			if (_DisplayTimingBar)
				RecalculateLayout();
		}
	}

	/// <summary>Where each control sequence the terminal handles is written (for diagnostics); null logs nothing.</summary>
	public TextWriter ControlSequenceLog
	{
		get => _ControlSequenceLog;
		set => _ControlSequenceLog = value;
	}

	/// <summary>Notes a control sequence in ControlSequenceLog.</summary>
	protected void LogControlSequence(string text)
	{
		var log = _ControlSequenceLog;
		if (log == null)
			return;
		try
		{
			log.WriteLine(text);
		}
		catch (ObjectDisposedException)
		{
			_ControlSequenceLog = null;
		}
	}

	/// <summary>Whether no command is running in the terminal (a derived terminal that runs commands answers).</summary>
	protected virtual bool IsIdle => true;

	/// <summary>Whether the terminal is showing a prompt of its own (a derived terminal that has one answers).</summary>
	protected virtual bool IsPrompting => false;

	/// <summary>Whether the text ends in such a prompt.</summary>
	protected virtual bool HasPrompt => false;

	/// <summary>
	/// Whether the user is typing into such a prompt; while so, the caret is left where the user
	/// puts it rather than on the screen's cursor.
	/// </summary>
	protected virtual bool HasActivePrompt => false;

	/// <summary>Whether the character belongs to a word (for double-click selection and word moves).</summary>
	protected virtual bool IsWordChar(char a) => char.IsLetterOrDigit(a) || a == '_';

	public override string GetTabPrefixOfLine(int line) => TextIndentDisabled ? "" : base.GetTabPrefixOfLine(line);

	#endregion

	#region Screen state

	public TabStopList TabStops { get; }

	/// <summary>Where the terminal's screen is in its text, with the lines as cells.</summary>
	public TerminalViewport Viewport { get; }

	/// <summary>The size of the screen in characters (Width columns, Height rows).</summary>
	public Size ScreenSize => new Size(visibleColumns, visibleLines);

	/// <summary>The screen's size in characters (see ScreenSize).</summary>
	public Size VisibleSize => ScreenSize;

	/// <summary>The width in pixels of the margin left of the text (line numbers and markers).</summary>
	public int GutterWidth => TextArea.Left;

	public Size TerminalSize => ScreenSize;

	/// <summary>The line of the text shown in the screen's first row.</summary>
	public int TopLine
	{
		get => _ScreenTop;
		set
		{
			FlushTextRun();
			_ScreenTop = Math.Max(0, value);
			_WrapPending = false;
			RequestLayout();
		}
	}

	/// <summary>The cursor: column and row of the screen, from 0.</summary>
	public Point CursorPosition
	{
		get => _Cursor;
		set
		{
			_WrapPending = false;
			int y = Math.Max(0, Math.Min(value.Y, visibleLines - 1));
			_Cursor = new Point(Math.Max(0, Math.Min(value.X, visibleColumns - 1)), y);
			RequestLayout();
		}
	}

	public Point CursorLocation
	{
		get => CursorPosition;
		set => CursorPosition = value;
	}

	public Point e4
	{
		get => CursorPosition;
		set => CursorPosition = value;
	}

	/// <summary>The same as CursorPosition.</summary>
	public Point CaretCell
	{
		get => CursorPosition;
		set => CursorPosition = value;
	}

	public InputState CurrentAppearance
	{
		get => CurrentAttributes;
		set => CurrentAttributes = value;
	}

	public InputState DrawState
	{
		get => CurrentAttributes;
		set => CurrentAttributes = value;
	}

	public InputState e1
	{
		get => CurrentAttributes;
		set => CurrentAttributes = value;
	}

	/// <summary>Characters written push the rest of the line right instead of replacing it.</summary>
	public bool InsertMode { get; set; }

	public bool ScrollRegionActive => _RegionTop != 0 || ScrollRegionBottom != visibleLines - 1;

	/// <summary>The first row of the scroll region.</summary>
	public int ScrollRegionTop => Math.Min(_RegionTop, visibleLines - 1);

	/// <summary>The last row of the scroll region.</summary>
	public int ScrollRegionBottom => _RegionBottom < 0 || _RegionBottom >= visibleLines ? visibleLines - 1 : _RegionBottom;

	/// <summary>Limits scrolling to the rows from top to bottom, and moves the cursor home.</summary>
	public void SetScrollRegion(int top, int bottom)
	{
		top = Math.Max(0, top);
		bottom = Math.Min(visibleLines - 1, bottom);
		if (bottom <= top)
		{
			ResetScrollRegion();
			return;
		}
		_RegionTop = top;
		_RegionBottom = bottom;
		CursorPosition = new Point(0, 0);
	}

	/// <summary>Makes the whole screen scroll again.</summary>
	public void ResetScrollRegion()
	{
		_RegionTop = 0;
		_RegionBottom = -1;
	}

	/// <summary>
	/// 0 for the normal screen, 1 for the alternate one (used by full-screen programs), which has
	/// no scrollback; the normal screen and its cursor come back as they were when it is left.
	/// </summary>
	public int ActiveScreen
	{
		get => _ActiveScreen;
		set
		{
			value = value == 0 ? 0 : 1;
			if (value == _ActiveScreen)
				return;
			FlushTextRun();
			var lines = _Screen.LineList;
			EnsureScreenTopValid();
			if (value == 1)
			{
				_SavedMainLines = lines.GetRange(_ScreenTop, lines.Count - _ScreenTop);
				_SavedMainInfo = _LineInfo.GetRange(_ScreenTop, lines.Count - _ScreenTop);
				_SavedMainCursor = _Cursor;
				TruncateLines(_ScreenTop);
			}
			else
			{
				TruncateLines(_ScreenTop);
				if (_SavedMainLines != null)
				{
					if (_ScreenTop == 0 && lines.Count == 1 && lines[0].Length == 0)
					{
						lines.Clear();
						_LineInfo.Clear();
					}
					lines.AddRange(_SavedMainLines);
					_LineInfo.AddRange(_SavedMainInfo);
					_Cursor = _SavedMainCursor;
				}
				_SavedMainLines = null;
				_SavedMainInfo = null;
			}
			_ActiveScreen = value;
			_WrapPending = false;
			ResetScrollRegion();
			RequestLayout();
		}
	}

	/// <summary>Keeps the screen's first line within the text.</summary>
	void EnsureScreenTopValid()
	{
		_ScreenTop = Math.Max(0, Math.Min(_ScreenTop, _Screen.LineList.Count));
	}

	/// <summary>Removes the lines from the given one on (an empty line stays when none would).</summary>
	void TruncateLines(int from)
	{
		var lines = _Screen.LineList;
		if (from < lines.Count)
			lines.RemoveRange(from, lines.Count - from);
		if (from < _LineInfo.Count)
			_LineInfo.RemoveRange(from, _LineInfo.Count - from);
		if (lines.Count == 0)
		{
			lines.Add("");
			_LineInfo.Add(new LineInfo());
		}
	}

	#endregion

	#region Updates

	/// <summary>
	/// Starts a batch of screen changes: the view is brought up to date at the matching
	/// EndUpdate.
	/// </summary>
	public void BeginUpdate()
	{
		if (_UpdateDepth++ == 0)
			SyncWithBuffer();
	}

	public void EndUpdate()
	{
		if (_UpdateDepth > 0 && --_UpdateDepth == 0)
			ApplyPendingChanges();
	}

	/// <summary>Redraws the screen's rows once the current batch of changes is done.</summary>
	public void RefreshLines()
	{
		RequestLayout();
	}

	/// <summary>
	/// The editor's buffer was edited (through the editor rather than the screen): the line
	/// information is brought back in step and the screen moved to the end of the text.
	/// </summary>
	void SyncWithBuffer()
	{
		if (!_Screen.ChangedOutside)
			return;
		_Screen.ChangedOutside = false;
		_PendingRows.Clear();
		var lines = _Screen.LineList;
		while (_LineInfo.Count < lines.Count)
			_LineInfo.Add(new LineInfo());
		if (_LineInfo.Count > lines.Count)
			_LineInfo.RemoveRange(lines.Count, _LineInfo.Count - lines.Count);
		EnsureScreenTopValid();
		int lastRow = lines.Count - 1 - _ScreenTop;
		if (_Cursor.Y > lastRow + 1 || lastRow >= visibleLines)
		{
			_ScreenTop = Math.Max(0, lines.Count - visibleLines);
			_Cursor = new Point(Math.Min(_Cursor.X, visibleColumns - 1), Math.Min(lines.Count - 1 - _ScreenTop, visibleLines - 1));
		}
	}

	void RequestLayout()
	{
		_LayoutPending = true;
		if (_UpdateDepth == 0 && _Ready)
			ApplyPendingChanges();
	}

	void ApplyPendingChanges()
	{
		FlushTextRun();
		TrimScrollback();
		if (!_LayoutPending)
			return;
		_LayoutPending = false;
		if (DeferLayout && IsHandleCreated)
		{
			BeginInvoke(new Action(UpdateView));
			return;
		}
		UpdateView();
	}

	/// <summary>
	/// Measures the text again, follows the output with the view unless the user scrolled away
	/// (or ScrollFromTop is set) and puts the caret on the cursor while it is locked to it.
	/// </summary>
	void UpdateView()
	{
		bool atBottom = ScrolledToBottom;
		_Screen.ChangedOutside = false;
		RecalculateLayout();
		if (CaretLocked && !HasSelection && !HasActivePrompt)
			UpdateCaret();
		if (atBottom && !ScrollFromTop && !HasSelection)
			MoveToLastLine(false);
		UpdateVisibleSize();
		Redraw();
	}

	/// <summary>Puts the caret where the cursor is.</summary>
	public void UpdateCaret()
	{
		FlushTextRun();
		int line = _ScreenTop + _Cursor.Y;
		if (line < _Screen.LineList.Count)
			MoveCaret(new TextPosition(_Cursor.X, line), CaretDirection.Unspecified);
		else
			MoveCaret(new TextPosition(0, _Screen.LineList.Count - 1), CaretDirection.Unspecified);
		_Screen.ChangedOutside = false;
	}

	/// <summary>Drops the oldest lines beyond ScrollbackLines and MaxLineCount.</summary>
	void TrimScrollback()
	{
		var lines = _Screen.LineList;
		int limit = MaxLineCount;
		if (ScrollbackLines > 0)
			limit = (int)Math.Min((long)limit, (long)ScrollbackLines + Math.Max(visibleLines, lines.Count - _ScreenTop));
		int excess = Math.Min(lines.Count - Math.Max(1, limit), _ScreenTop);
		if (excess <= 0)
			return;
		FlushTextRun();
		lines.RemoveRange(0, excess);
		_LineInfo.RemoveRange(0, Math.Min(excess, _LineInfo.Count));
		_ScreenTop -= excess;
		_LayoutPending = true;
	}

	/// <summary>Puts the rows being written back into the text.</summary>
	protected void FlushTextRun()
	{
		if (_PendingRows.Count == 0)
			return;
		var lines = _Screen.LineList;
		foreach (var row in _PendingRows)
			if (row.Key < lines.Count)
				lines[row.Key] = row.Value.ToString();
		_PendingRows.Clear();
		_Screen.ChangedOutside = false;
		_LayoutPending = true;
	}

	#endregion

	#region Lines

	/// <summary>Adds empty lines until the text has the line.</summary>
	void EnsureLine(int line)
	{
		var lines = _Screen.LineList;
		while (lines.Count <= line)
		{
			lines.Add("");
			_LineInfo.Add(new LineInfo());
		}
		while (_LineInfo.Count < lines.Count)
			_LineInfo.Add(new LineInfo());
	}

	StringBuilder GetRow(int line)
	{
		if (!_PendingRows.TryGetValue(line, out var row))
		{
			EnsureLine(line);
			row = new StringBuilder(_Screen.LineList[line]);
			_PendingRows[line] = row;
		}
		return row;
	}

	InputState[] GetAttributes(int line, int length)
	{
		var info = _LineInfo[line];
		if (info.Attributes == null || info.Attributes.Length < length)
		{
			var attributes = new InputState[Math.Max(length, visibleColumns)];
			info.Attributes?.CopyTo(attributes, 0);
			info.Attributes = attributes;
		}
		return info.Attributes;
	}

	/// <summary>A fresh line for the screen; the time is when it is first written.</summary>
	static LineInfo NewLine() => new LineInfo();

	void InsertLineAt(int line)
	{
		var lines = _Screen.LineList;
		lines.Insert(line, "");
		_LineInfo.Insert(line, NewLine());
	}

	void RemoveLineAt(int line)
	{
		var lines = _Screen.LineList;
		if (line >= lines.Count)
			return;
		lines.RemoveAt(line);
		_LineInfo.RemoveAt(line);
		if (lines.Count == 0)
		{
			lines.Add("");
			_LineInfo.Add(NewLine());
		}
	}

	/// <summary>
	/// Scrolls the rows from top to bottom up by one: the top row goes away (into the scrollback
	/// when it is the screen's first row of the normal screen) and an empty row comes in at the
	/// bottom.
	/// </summary>
	void ScrollUp(int top, int bottom)
	{
		FlushTextRun();
		if (top == 0 && bottom == visibleLines - 1 && _ActiveScreen == 0)
		{
			EnsureLine(_ScreenTop + bottom);
			_ScreenTop++;
			EnsureLine(_ScreenTop + bottom);
			return;
		}
		EnsureLine(_ScreenTop + bottom);
		RemoveLineAt(_ScreenTop + top);
		InsertLineAt(_ScreenTop + bottom);
	}

	/// <summary>Scrolls the rows from top to bottom down by one: an empty row comes in at the top.</summary>
	void ScrollDown(int top, int bottom)
	{
		FlushTextRun();
		EnsureLine(_ScreenTop + bottom);
		RemoveLineAt(_ScreenTop + bottom);
		InsertLineAt(_ScreenTop + top);
	}

	/// <summary>The text's line as cells with their looks and links; null when there is no such line.</summary>
	LinkData? GetLineCells(int line)
	{
		FlushTextRun();
		var lines = _Screen.LineList;
		if (line < 0 || line >= lines.Count)
			return null;
		string text = lines[line];
		var info = line < _LineInfo.Count ? _LineInfo[line] : null;
		var links = GetLinks(line, text, info);
		var cells = new Cell[text.Length];
		for (int i = 0; i < text.Length; i++)
		{
			cells[i].Character = text[i];
			if (info?.Attributes != null && i < info.Attributes.Length)
				cells[i].Style.Attributes = info.Attributes[i];
			if (links != null && i < links.Length)
				cells[i].Style.Link = links[i];
		}
		return new LinkData { Cells = cells };
	}

	/// <summary>
	/// Gives the source of links of the text; null finds none. The terminal asks again after each
	/// batch of output.
	/// </summary>
	internal virtual LinkSource CreateHighlighter() => null;

	LinkInfo2[] GetLinks(int line, string text, LineInfo info)
	{
		if (info == null)
			return null;
		if (info.Links != null && info.Links.Length == text.Length)
			return info.Links;
		var source = _Highlighter ?? (_Highlighter = CreateHighlighter());
		if (source == null)
			return null;
		try
		{
			info.Links = source.FindLinks(line, text);
		}
		catch
		{
			// A link source that fails on a line leaves that line without links.
			info.Links = null;
		}
		return info.Links;
	}

	/// <summary>
	/// The source of the text's links; setting it (null for none) replaces the one CreateHighlighter
	/// gives, and the lines are searched for links again.
	/// </summary>
	internal LinkSource LinkDetector
	{
		get => _Highlighter;
		set
		{
			ResetHighlighter();
			_Highlighter = value;
			Redraw();
		}
	}

	/// <summary>Makes the terminal ask CreateHighlighter for its link source again.</summary>
	protected void ResetHighlighter()
	{
		_Highlighter = null;
		foreach (var info in _LineInfo)
			info.Links = null;
	}

	#endregion

	#region Writing

	/// <summary>
	/// Writes the characters at the cursor with the current attributes, wrapping at the right
	/// edge when AutoWrap is set. With moveCursor the cursor ends after them (as when text is
	/// printed); without it the cursor stays (as when characters are erased).
	/// </summary>
	public void WriteText(string text, bool moveCursor)
	{
		if (string.IsNullOrEmpty(text))
			return;
		bool wrapPending = _WrapPending;
		var cursor = _Cursor;
		foreach (char ch in text)
		{
			if (wrapPending)
			{
				wrapPending = false;
				if (_AutoWrap)
				{
					_Cursor = new Point(0, _Cursor.Y);
					_WrapPending = false;
					MoveCursor(0, 1, true);
					EnsureLine(_ScreenTop + _Cursor.Y);
					_LineInfo[_ScreenTop + _Cursor.Y].Wrapped = true;
				}
			}

			PutChar(ch);
			_LastChar = ch;
			if (_Cursor.X < visibleColumns - 1)
				_Cursor = new Point(_Cursor.X + 1, _Cursor.Y);
			else
				wrapPending = true;
		}

		if (moveCursor)
			_WrapPending = wrapPending;
		else
		{
			_Cursor = cursor;
			_WrapPending = false;
		}
		RequestLayout();
	}

	/// <summary>The same as WriteText.</summary>
	public void Write(string text, bool moveCursor) => WriteText(text, moveCursor);

	void PutChar(char ch)
	{
		int line = _ScreenTop + _Cursor.Y;
		var row = GetRow(line);
		int x = _Cursor.X;
		if (row.Length < x)
			row.Append(' ', x - row.Length);
		var attributes = GetAttributes(line, Math.Max(row.Length, x) + 1);
		if (InsertMode && x < row.Length)
		{
			row.Insert(x, ch);
			if (row.Length > visibleColumns)
				row.Length = visibleColumns;
			Array.Copy(attributes, x, attributes, x + 1, Math.Min(attributes.Length - x - 1, row.Length - x - 1));
		}
		else if (x < row.Length)
			row[x] = ch;
		else
			row.Append(ch);
		attributes[x] = CurrentAttributes;
		var info = _LineInfo[line];
		info.Links = null;
		if (row.Length == 1 && x == 0)
			info.Time = DateTime.Now;
	}

	/// <summary>Writes the last written character count more times.</summary>
	public void RepeatLastChar(int count)
	{
		if (count > 0)
			WriteText(new string(_LastChar, Math.Min(count, 65536)), true);
	}

	/// <summary>Inserts count copies of the character at the cursor, pushing the rest of the line right.</summary>
	public void InsertChars(int count, char ch)
	{
		if (count <= 0)
			return;
		int line = _ScreenTop + _Cursor.Y;
		var row = GetRow(line);
		int x = _Cursor.X;
		if (x >= row.Length)
			return;
		count = Math.Min(count, visibleColumns - x);
		row.Insert(x, ch.ToString(), count);
		if (row.Length > visibleColumns)
			row.Length = visibleColumns;
		var attributes = GetAttributes(line, row.Length + count);
		Array.Copy(attributes, x, attributes, x + count, Math.Max(0, Math.Min(attributes.Length - x - count, row.Length - x - count)));
		for (int i = x; i < x + count && i < attributes.Length; i++)
			attributes[i] = BlankAttributes;
		_LineInfo[line].Links = null;
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>Deletes count characters at the cursor, pulling the rest of the line left.</summary>
	public void DeleteChars(int count)
	{
		if (count <= 0)
			return;
		int line = _ScreenTop + _Cursor.Y;
		var row = GetRow(line);
		int x = _Cursor.X;
		if (x < row.Length)
		{
			count = Math.Min(count, row.Length - x);
			row.Remove(x, count);
			var attributes = GetAttributes(line, row.Length + count);
			Array.Copy(attributes, x + count, attributes, x, attributes.Length - x - count);
			_LineInfo[line].Links = null;
		}
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>The attributes of erased cells: only the background of the current attributes remains.</summary>
	InputState BlankAttributes => new InputState { Background = CurrentAttributes.Background };

	/// <summary>Clears the characters from..to (exclusive) of the screen row.</summary>
	void EraseCells(int screenRow, int from, int to)
	{
		int line = _ScreenTop + screenRow;
		if (line >= _Screen.LineList.Count && !_PendingRows.ContainsKey(line))
			return;
		var row = GetRow(line);
		from = Math.Max(0, from);
		bool coloredBlank = CurrentAttributes.Background != 0;
		if (to >= row.Length && !coloredBlank)
		{
			if (from < row.Length)
				row.Length = from;
		}
		else
		{
			to = coloredBlank ? Math.Max(to, 0) : Math.Min(to, row.Length);
			if (row.Length < to)
				row.Append(' ', to - row.Length);
			for (int i = from; i < to; i++)
				row[i] = ' ';
			var attributes = GetAttributes(line, to);
			for (int i = from; i < to; i++)
				attributes[i] = BlankAttributes;
		}
		_LineInfo[line].Links = null;
	}

	public void EraseInLine(EraseMode mode)
	{
		switch (mode)
		{
			case EraseMode.ToEnd:
				EraseCells(_Cursor.Y, _Cursor.X, CurrentAttributes.Background != 0 ? visibleColumns : int.MaxValue);
				break;
			case EraseMode.ToStart:
				EraseCells(_Cursor.Y, 0, _Cursor.X + 1);
				break;
			case EraseMode.All:
				EraseCells(_Cursor.Y, 0, CurrentAttributes.Background != 0 ? visibleColumns : int.MaxValue);
				break;
		}
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>
	/// Clears part of the screen. Clearing the whole normal screen keeps what it showed in the
	/// scrollback: the screen moves down below it.
	/// </summary>
	public void EraseDisplay(EraseMode mode)
	{
		int blankTo = CurrentAttributes.Background != 0 ? visibleColumns : int.MaxValue;
		switch (mode)
		{
			case EraseMode.ToEnd:
				EraseCells(_Cursor.Y, _Cursor.X, blankTo);
				for (int row = _Cursor.Y + 1; row < visibleLines; row++)
					EraseCells(row, 0, blankTo);
				break;
			case EraseMode.ToStart:
				for (int row = 0; row < _Cursor.Y; row++)
					EraseCells(row, 0, blankTo);
				EraseCells(_Cursor.Y, 0, _Cursor.X + 1);
				break;
			case EraseMode.All:
				FlushTextRun();
				int used = UsedScreenRows();
				if (_ActiveScreen == 0 && used > 0 && CurrentAttributes.Background == 0)
				{
					EnsureLine(_ScreenTop + used - 1);
					_ScreenTop += used;
				}
				else
				{
					for (int row = 0; row < visibleLines; row++)
						EraseCells(row, 0, blankTo);
				}
				break;
		}
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>How many screen rows, from the top, hold text.</summary>
	int UsedScreenRows()
	{
		var lines = _Screen.LineList;
		int used = 0;
		for (int row = 0; row < visibleLines && _ScreenTop + row < lines.Count; row++)
			if (lines[_ScreenTop + row].Length != 0)
				used = row + 1;
		return used;
	}

	/// <summary>
	/// Moves the cursor by dx columns and dy rows. With scroll, moving past the bottom (or top) of
	/// the scroll region scrolls it; without, the cursor stops at the edge of the screen.
	/// </summary>
	public void MoveCursor(int dx, int dy, bool scroll)
	{
		_WrapPending = false;
		int x = Math.Max(0, Math.Min(_Cursor.X + dx, visibleColumns - 1));
		int y = _Cursor.Y + dy;
		if (scroll)
		{
			int top = ScrollRegionTop, bottom = ScrollRegionBottom;
			bool inRegion = _Cursor.Y >= top && _Cursor.Y <= bottom;
			if (inRegion)
			{
				for (; y > bottom; y--)
					ScrollUp(top, bottom);
				for (; y < top; y++)
					ScrollDown(top, bottom);
			}
		}
		y = Math.Max(0, Math.Min(y, visibleLines - 1));
		_Cursor = new Point(x, y);
		if (dy > 0)
			EnsureLine(_ScreenTop + y);
		RequestLayout();
	}

	/// <summary>
	/// Inserts count empty rows at the screen row, pushing the rows below it down; rows pushed
	/// past the bottom of the scroll region (of the screen, without limitToScrollRegion) are lost.
	/// </summary>
	public void InsertLines(int row, int count, bool limitToScrollRegion)
	{
		int bottom = limitToScrollRegion && row >= ScrollRegionTop && row <= ScrollRegionBottom ? ScrollRegionBottom : visibleLines - 1;
		if (row < 0 || row > bottom)
			return;
		for (int i = 0; i < Math.Min(count, bottom - row + 1); i++)
			ScrollDown(row, bottom);
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>
	/// Deletes count rows at the screen row, pulling the rows below it (up to the bottom of the
	/// scroll region) up; empty rows come in at the bottom.
	/// </summary>
	public void DeleteLines(int row, int count)
	{
		int bottom = row >= ScrollRegionTop && row <= ScrollRegionBottom ? ScrollRegionBottom : visibleLines - 1;
		if (row < 0 || row > bottom)
			return;
		for (int i = 0; i < Math.Min(count, bottom - row + 1); i++)
		{
			FlushTextRun();
			EnsureLine(_ScreenTop + bottom);
			RemoveLineAt(_ScreenTop + row);
			InsertLineAt(_ScreenTop + bottom);
		}
		_WrapPending = false;
		RequestLayout();
	}

	/// <summary>
	/// Shows text received as output: a line feed (alone or after a carriage return) starts a new
	/// line. The base shows the characters as they are; a terminal that understands escape
	/// sequences handles them too.
	/// </summary>
	public virtual void ReceiveText(string text)
	{
		if (string.IsNullOrEmpty(text))
			return;
		BeginUpdate();
		try
		{
			var lines = text.Replace("\r\n", "\n").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				if (i > 0)
					MoveCursor(-_Cursor.X, 1, true);
				string line = lines[i];
				int carriageReturn = line.LastIndexOf('\r');
				if (carriageReturn >= 0)
				{
					// A carriage return within the line starts it over: what follows overwrites it.
					_Cursor = new Point(0, _Cursor.Y);
					_WrapPending = false;
					line = line.Substring(carriageReturn + 1);
				}
				WriteText(line, true);
			}
		}
		finally
		{
			EndUpdate();
		}
	}

	/// <summary>The text wrapped in the escape sequences that show it in the ANSI color (0-7).</summary>
	protected static string ColorizeText(string text, int color) => $"\x1b[{30 + color}m{text}\x1b[0m";

	#endregion

	#region Resets

	/// <summary>Resets the attributes, the scroll region, insert mode, tab stops and cursor visibility.</summary>
	public virtual void SoftReset()
	{
		CurrentAttributes = new InputState();
		InsertMode = false;
		AutoWrap = true;
		ResetScrollRegion();
		TabStops.Reset();
		CaretHidden = false;
		_WrapPending = false;
	}

	/// <summary>Also clears the text, the title and the alternate screen and puts the cursor home.</summary>
	public virtual void FullReset()
	{
		SoftReset();
		_SavedMainLines = null;
		_SavedMainInfo = null;
		_ActiveScreen = 0;
		ClearScreen();
		WindowTitle = null;
	}

	/// <summary>Removes all the text and puts the cursor at the top left.</summary>
	public void ClearScreen()
	{
		_PendingRows.Clear();
		var lines = _Screen.LineList;
		lines.Clear();
		lines.Add("");
		_LineInfo.Clear();
		_LineInfo.Add(NewLine());
		_ScreenTop = 0;
		_Cursor = Point.Empty;
		_WrapPending = false;
		_Screen.ChangedOutside = false;
		_LayoutPending = true;
		if (_UpdateDepth == 0)
			UpdateView();
	}

	/// <summary>The same as ClearScreen.</summary>
	public void Clear() => ClearScreen();

	/// <summary>The brush of text grayed out by GrayOutContent.</summary>
	public Brush InactiveTextBrush { get; set; }

	/// <summary>
	/// Shows all the text there is now in InactiveTextBrush (gray when none is set), as text of a
	/// connection that has ended; text written afterwards looks as usual.
	/// </summary>
	public void GrayOutContent()
	{
		FlushTextRun();
		var grayed = new InputState.DrawBrushState { Brush = InactiveTextBrush ?? GetBrush(SystemColors.GrayText) };
		var lines = _Screen.LineList;
		for (int line = 0; line < lines.Count && line < _LineInfo.Count; line++)
		{
			var attributes = GetAttributes(line, lines[line].Length);
			for (int i = 0; i < lines[line].Length; i++)
			{
				attributes[i].BrushState = grayed;
				attributes[i].Inverse = false;
			}
		}
		RequestLayout();
	}

	/// <summary>All the text, lines ending in CR LF; WordWrap joins wrapped lines.</summary>
	public override string Text
	{
		get
		{
			FlushTextRun();
			var lines = _Screen.LineList;
			var sb = new StringBuilder();
			for (int i = 0; i < lines.Count; i++)
			{
				if (i > 0 && !(WordWrap && i < _LineInfo.Count && _LineInfo[i].Wrapped))
					sb.Append("\r\n");
				sb.Append(lines[i]);
			}
			return sb.ToString();
		}
		set
		{
			BeginUpdate();
			try
			{
				ClearScreen();
				ReceiveText(value ?? "");
			}
			finally
			{
				EndUpdate();
			}
		}
	}

	/// <summary>Pastes the clipboard's text at the caret when the text may be edited.</summary>
	public override void Paste()
	{
		if (AllowEditing)
			base.Paste();
	}

	/// <summary>Removes all the text.</summary>
	public override void ClearContent() => ClearScreen();

	#endregion

	#region Size

	/// <summary>Called when the screen's size in characters changed; the base brings the view up to date.</summary>
	protected virtual void OnVisibleSizeChanged()
	{
		RequestLayout();
	}

	/// <summary>
	/// Takes the screen's size from the text area. When it changed, the screen keeps the cursor's
	/// line: a smaller screen moves down to it, a larger one takes lines back from the scrollback.
	/// </summary>
	void UpdateVisibleSize()
	{
		if (!_Ready)
			return;
		int columns = Math.Max(1, VisibleColumnCount);
		int rows = Math.Max(1, VisibleRowCount);
		if (columns == visibleColumns && rows == visibleLines)
			return;
		FlushTextRun();
		int cursorLine = _ScreenTop + _Cursor.Y;
		var lines = _Screen.LineList;
		if (rows < visibleLines)
		{
			if (_Cursor.Y >= rows)
				_ScreenTop = cursorLine - rows + 1;
		}
		else if (_ActiveScreen == 0)
		{
			int lastLine = Math.Max(cursorLine, lines.Count - 1);
			_ScreenTop = Math.Max(0, Math.Min(_ScreenTop, lastLine - rows + 1));
		}
		visibleColumns = columns;
		visibleLines = rows;
		_Cursor = new Point(Math.Min(_Cursor.X, columns - 1), Math.Max(0, Math.Min(cursorLine - _ScreenTop, rows - 1)));
		_WrapPending = false;
		ResetScrollRegion();
		OnVisibleSizeChanged();
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		UpdateVisibleSize();
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		UpdateVisibleSize();
	}

	/// <summary>Measures the font and margins again (after the display's scaling changed).</summary>
	public void ApplyScaling()
	{
		RecalculateLayout();
		UpdateVisibleSize();
	}

	/// <summary>The screen cell under a point of the control: column and row, within the screen.</summary>
	public Point PointToCell(Point point)
	{
		var area = TextArea;
		int column = (int)((point.X - area.Left) / Math.Max(1f, CharSize.Width)) + ScrollColumn;
		int row = (point.Y - area.Top) / LineHeight + ScrollRow - _ScreenTop;
		return new Point(Math.Max(0, Math.Min(column, visibleColumns - 1)), Math.Max(0, Math.Min(row, visibleLines - 1)));
	}

	#endregion

	#region Painting

	Brush GetBrush(Color color)
	{
		if (!_Brushes.TryGetValue(color, out var brush))
			_Brushes[color] = brush = new SolidBrush(color);
		return brush;
	}

	Color PaletteColor(byte number, bool bright)
	{
		int index = number - 1 + (bright && number <= 8 ? 8 : 0);
		return index >= 0 && index < _Palette.Length ? _Palette[index] : ForeColor;
	}

	/// <summary>Colors the line's characters by their attributes.</summary>
	protected override ColoringSpan[] GetLineColoringInfo(int line)
	{
		if (line < 0 || line >= _LineInfo.Count)
			return null;
		var info = _LineInfo[line];
		var attributes = info.Attributes;
		string text = GetLineText(line) ?? "";
		var links = GetLinks(line, text, info);
		if (attributes == null && links == null)
			return null;

		var spans = new List<ColoringSpan>();
		int length = text.Length;
		int start = 0;
		while (start < length)
		{
			var look = attributes != null && start < attributes.Length ? attributes[start] : new InputState();
			var link = links != null && start < links.Length ? links[start] : null;
			int end = start + 1;
			while (end < length && (attributes != null && end < attributes.Length ? attributes[end] : new InputState()).SameLook(look)
				&& (links != null && end < links.Length ? links[end] : null) == link)
				end++;
			if (!look.IsDefault || link != null)
				spans.Add(MakeSpan(look, link, start, end));
			start = end;
		}
		return spans.Count == 0 ? null : spans.ToArray();
	}

	ColoringSpan MakeSpan(InputState look, LinkInfo2 link, int start, int end)
	{
		Color fore = look.Foreground != 0 ? PaletteColor(look.Foreground, look.Bold) : ForeColor;
		Color? back = look.Background != 0 ? PaletteColor(look.Background, false) : (Color?)null;
		Brush foreBrush = null;
		if (look.Inverse)
		{
			var newBack = fore;
			fore = back ?? BackColor;
			back = newBack;
		}
		if (look.BrushState?.Brush != null)
			foreBrush = look.BrushState.Brush;
		else if (look.Foreground != 0 || look.Inverse)
			foreBrush = GetBrush(fore);
		return new ColoringSpan
		{
			Start = start,
			End = end,
			ForegroundBrush = foreBrush,
			BackgroundBrush = back.HasValue ? GetBrush(back.Value) : null,
			Underlined = look.Underline || link != null,
		};
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (CaretHidden || CursorColor.IsEmpty || !Focused)
			return;
		int line = _ScreenTop + _Cursor.Y;
		if (line >= _Screen.LineList.Count)
			return;
		var location = GetCharLocation(new TextPosition(Math.Min(_Cursor.X, GetLineText(line)?.Length ?? 0), line));
		location.X += (int)(Math.Max(0, _Cursor.X - (GetLineText(line)?.Length ?? 0)) * CharSize.Width);
		if (!TextArea.Contains(location))
			return;
		int width = Math.Max(2, (int)CharSize.Width), height = LineHeight, top = location.Y;
		if (CursorShape == CaretShape.Bar)
			width = 2;
		else if (CursorShape == CaretShape.Underline)
		{
			height = Math.Max(2, LineHeight / 6);
			top = location.Y + LineHeight - height;
		}
		using (var brush = new SolidBrush(Color.FromArgb(128, CursorColor)))
			e.Graphics.FillRectangle(brush, location.X, top, width, height);
	}

	/// <summary>How the cursor cell is drawn.</summary>
	public enum CaretShape
	{
		/// <summary>The whole character cell.</summary>
		Block,
		/// <summary>A line under the character.</summary>
		Underline,
		/// <summary>A thin bar before the character.</summary>
		Bar,
	}

	/// <summary>How the cursor is drawn; a block by default.</summary>
	public CaretShape CursorShape { get; set; } = CaretShape.Block;

	#endregion

	#region Caret and mouse

	/// <summary>The column where output goes on in the cursor's row; setting it moves the cursor there.</summary>
	protected int ReadOffset
	{
		get => _Cursor.X;
		set => CursorPosition = new Point(value, _Cursor.Y);
	}

	/// <summary>The end of the selection that moves (the caret).</summary>
	public TextPosition SelectionEnd => CaretPosition;

	/// <summary>Extends the selection from its anchor to the position.</summary>
	public void SetSelectionEnd(TextPosition position)
	{
		var anchor = HasSelection ? SelectionAnchor : CaretPosition;
		SetSelection(true, anchor);
		MoveCaret(position, CaretDirection.Unspecified);
		SetSelection(true, anchor);
	}

	/// <summary>The top-left point of the character cell at the column of the line, in client coordinates.</summary>
	public PointF GetCharLocation(int column, int line)
	{
		string text = GetLineText(line) ?? "";
		var location = GetCharLocation(new TextPosition(Math.Min(column, text.Length), line));
		return new PointF(location.X + Math.Max(0, column - text.Length) * CharSize.Width, location.Y);
	}

	/// <summary>
	/// Where a caret movement key takes the caret from the current position: Home and End to the
	/// ends of the line (of the text with Control), Control with Left and Right by words.
	/// </summary>
	protected virtual TextPosition GetPositionAfterMove(CaretCommand action, Keys modifier, TextPosition current, bool virtualMode = false)
	{
		bool control = (modifier & Keys.Control) != 0;
		int lastLine = Math.Max(0, Buffer.LineCount - 1);
		string line = GetLineText(current.Line) ?? "";
		switch (action)
		{
			case CaretCommand.MoveLineStart:
				return control ? new TextPosition(0, 0) : new TextPosition(0, current.Line);
			case CaretCommand.MoveLineEnd:
				return control ? new TextPosition(Buffer.GetLine(lastLine).Length, lastLine) : new TextPosition(line.Length, current.Line);
			case CaretCommand.MoveWordLeft:
			{
				int column = Math.Min(current.Column, line.Length);
				if (column == 0)
					return current.Line > 0 ? new TextPosition((GetLineText(current.Line - 1) ?? "").Length, current.Line - 1) : current;
				while (column > 0 && !IsWordChar(line[column - 1]))
					column--;
				while (column > 0 && IsWordChar(line[column - 1]))
					column--;
				return new TextPosition(column, current.Line);
			}
			case CaretCommand.MoveWordRight:
			{
				int column = Math.Min(current.Column, line.Length);
				if (column >= line.Length)
					return current.Line < lastLine ? new TextPosition(0, current.Line + 1) : current;
				while (column < line.Length && IsWordChar(line[column]))
					column++;
				while (column < line.Length && !IsWordChar(line[column]))
					column++;
				return new TextPosition(column, current.Line);
			}
		}
		return current;
	}

	/// <summary>Moves the caret where a key or the mouse asked for.</summary>
	protected virtual void ApplyCaretMove(TextPosition position, MoveOrigin origin, CaretDirection direction = CaretDirection.Unspecified)
	{
		MoveCaret(position, direction);
	}

	/// <summary>Where a selection being dragged with the mouse may end; the base keeps it within the text.</summary>
	protected virtual void AdjustDragPosition(ref TextPosition position)
	{
		int line = Math.Max(0, Math.Min(position.Line, Buffer.LineCount - 1));
		position = new TextPosition(Math.Max(0, Math.Min(position.Column, Buffer.GetLine(line).Length)), line);
	}

	/// <summary>
	/// A click that selected nothing; the base puts the caret back on the cursor while it is
	/// locked to it.
	/// </summary>
	protected virtual void HandlePlainClick(Point position)
	{
		if (CaretLocked && !HasActivePrompt && !HasSelection)
			UpdateCaret();
	}

	Point _MouseDownLocation;
	bool _MouseDragged;

	protected override void OnKeyDown(KeyEventArgs e)
	{
		CaretCommand? command = null;
		bool control = e.Control;
		switch (e.KeyCode)
		{
			case Keys.Home:
				command = CaretCommand.MoveLineStart;
				break;
			case Keys.End:
				command = CaretCommand.MoveLineEnd;
				break;
			case Keys.Left:
				if (control)
					command = CaretCommand.MoveWordLeft;
				break;
			case Keys.Right:
				if (control)
					command = CaretCommand.MoveWordRight;
				break;
		}
		if (command.HasValue && (!CaretLocked || HasActivePrompt) && !e.Shift)
		{
			var target = GetPositionAfterMove(command.Value, e.Modifiers, CaretPosition);
			ApplyCaretMove(target, MoveOrigin.Keyboard, command == CaretCommand.MoveLineStart || command == CaretCommand.MoveWordLeft ? CaretDirection.Left : CaretDirection.Right);
			e.Handled = true;
			return;
		}
		base.OnKeyDown(e);
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		_MouseDownLocation = e.Location;
		_MouseDragged = false;
		base.OnMouseDown(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		if (e.Button != MouseButtons.Left)
			return;
		if (Math.Abs(e.X - _MouseDownLocation.X) > SystemInformation.DragSize.Width / 2 || Math.Abs(e.Y - _MouseDownLocation.Y) > SystemInformation.DragSize.Height / 2)
			_MouseDragged = true;
		if (_MouseDragged && HasSelection)
		{
			var end = CaretPosition;
			var adjusted = end;
			AdjustDragPosition(ref adjusted);
			if (adjusted.Line != end.Line || adjusted.Column != end.Column)
				SetSelectionEnd(adjusted);
		}
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (e.Button == MouseButtons.Left && !_MouseDragged && e.Clicks <= 1 && TextArea.Contains(e.Location))
			HandlePlainClick(e.Location);
	}

	#endregion

	protected override void Dispose(bool disposing)
	{
		if (disposing)
			ClearBrushCache();
		base.Dispose(disposing);
	}
}
