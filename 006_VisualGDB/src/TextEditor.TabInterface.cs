using System;
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;

/// <summary>
/// What the terminal program's tabs do with their text controls (terminals and file editors
/// alike): a title, the tab's scroll bars, clipboard commands, searching from the last match, and
/// the grayed look of a tab whose session was lost.
/// </summary>
public partial class TextEditor
{
	string _Title;
	bool _IsSessionInactive;
	IScrollableViewport _VerticalViewport, _HorizontalViewport;
	bool _SyncingViewports;

	/// <summary>The title of the tab the control is shown in.</summary>
	public virtual string Title
	{
		get => _Title;
		set
		{
			if (_Title == value)
				return;
			_Title = value;
			TitleChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	public event EventHandler TitleChanged;

	/// <summary>Shows the text grayed out, while the session behind it is not connected.</summary>
	public bool IsSessionInactive
	{
		get => _IsSessionInactive;
		set
		{
			_IsSessionInactive = value;
			Invalidate();
		}
	}

	/// <summary>
	/// Lets the tab's own scroll bars scroll the text in place of the control's: they follow the
	/// view, and moving them moves it.
	/// </summary>
	public void RegisterScrollableViewport(IScrollableViewport vertical, IScrollableViewport horizontal)
	{
		if (_VerticalViewport != null)
			_VerticalViewport.ValueChanged -= Viewport_ValueChanged;
		if (_HorizontalViewport != null)
			_HorizontalViewport.ValueChanged -= Viewport_ValueChanged;
		_VerticalViewport = vertical;
		_HorizontalViewport = horizontal;
		if (vertical != null)
		{
			vertical.ValueChanged += Viewport_ValueChanged;
			VerticalScrollBarVisible = false;
		}
		if (horizontal != null)
		{
			horizontal.ValueChanged += Viewport_ValueChanged;
			HorizontalScrollBarVisible = false;
		}
		SyncViewports();
	}

	/// <summary>Shows or hides the registered vertical scroll bar.</summary>
	public bool ShowScrollbarManually
	{
		get => _VerticalViewport?.Visible ?? VerticalScrollBarVisible;
		set
		{
			if (_VerticalViewport != null)
				_VerticalViewport.Visible = value;
			else
				VerticalScrollBarVisible = value;
		}
	}

	/// <summary>Shows or hides the registered horizontal scroll bar.</summary>
	public bool ShowHorizontalScrollbarManually
	{
		get => _HorizontalViewport?.Visible ?? HorizontalScrollBarVisible;
		set
		{
			if (_HorizontalViewport != null)
				_HorizontalViewport.Visible = value;
			else
				HorizontalScrollBarVisible = value;
		}
	}

	void Viewport_ValueChanged(object sender, EventArgs e)
	{
		if (_SyncingViewports)
			return;
		if (sender == _VerticalViewport)
			ScrollRow = _VerticalViewport.DimensionPosition;
		else if (sender == _HorizontalViewport)
			ScrollColumn = _HorizontalViewport.DimensionPosition;
	}

	/// <summary>Puts the registered scroll bars where the view is.</summary>
	void SyncViewports()
	{
		if (_SyncingViewports || (_VerticalViewport == null && _HorizontalViewport == null))
			return;
		_SyncingViewports = true;
		try
		{
			if (_VerticalViewport != null)
			{
				int rows = Math.Max(1, VisibleRowCount);
				int max = Math.Max(0, Buffer.LineCount - rows);
				var limits = new Limits { Min = 0, Max = max, Page = rows };
				var old = _VerticalViewport.Limits;
				if (old.Min != limits.Min || old.Max != limits.Max || old.Page != limits.Page)
					_VerticalViewport.Limits = limits;
				if (_VerticalViewport.DimensionPosition != ScrollRow)
					_VerticalViewport.DimensionPosition = Math.Min(ScrollRow, max);
			}
			if (_HorizontalViewport != null)
			{
				int columns = Math.Max(1, VisibleColumnCount);
				int longest = 0;
				int last = Math.Min(Buffer.LineCount, ScrollRow + VisibleRowCount + 1);
				for (int line = ScrollRow; line < last; line++)
					longest = Math.Max(longest, GetDisplayColumn(line, Buffer.GetLine(line).Length));
				int max = Math.Max(ScrollColumn, longest - columns + 1);
				var limits = new Limits { Min = 0, Max = Math.Max(0, max), Page = columns };
				var old = _HorizontalViewport.Limits;
				if (old.Min != limits.Min || old.Max != limits.Max || old.Page != limits.Page)
					_HorizontalViewport.Limits = limits;
				if (_HorizontalViewport.DimensionPosition != ScrollColumn)
					_HorizontalViewport.DimensionPosition = ScrollColumn;
			}
		}
		finally
		{
			_SyncingViewports = false;
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (_IsSessionInactive)
		{
			using (var veil = new SolidBrush(Color.FromArgb(128, BackColor)))
				e.Graphics.FillRectangle(veil, ClientRectangle);
		}
		SyncViewports();
	}

	/// <summary>Removes all the text.</summary>
	public virtual void ClearContent()
	{
		SetBuffer(new EditableTextBuffer());
	}

	public bool HasSelectedText() => HasSelection;

	/// <summary>Puts the selected text on the clipboard.</summary>
	public virtual void Copy()
	{
		CopySelection(false);
	}

	/// <summary>Puts the selected text on the clipboard and removes it, when the text may be edited.</summary>
	public virtual void Cut()
	{
		if (!HasSelection)
			return;
		CopySelection(false);
		ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, "");
	}

	/// <summary>Puts the clipboard's text in place of the selection, or at the caret, when the text may be edited.</summary>
	public virtual void Paste()
	{
		if (IsReadOnly || !Clipboard.ContainsText())
			return;
		string text = Clipboard.GetText();
		if (HasSelection)
			ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, text);
		else
			ReplaceRange(CaretPosition, CaretPosition, true, text);
	}

	/// <summary>Selects the whole text (for callers outside the control).</summary>
	internal void SelectAllText() => SelectAll();

	/// <summary>Where the last match of FindText starts and ends; undefined before the first search.</summary>
	public TextPos LastSearchBegin, LastSearchEnd;

	/// <summary>
	/// Finds and selects the text from the position on (backwards with searchUp), and remembers
	/// the match as LastSearchBegin and LastSearchEnd; an undefined position when there is none.
	/// </summary>
	public TextPos FindText(TextPos start, string text, bool searchUp, bool caseInsensitive, bool wrap, SearchMode mode)
	{
		var from = start.Defined ? new TextBuffer.TextPosition(start.Column, start.Line) : new TextBuffer.TextPosition(0, 0);
		var result = FindText(from, text, searchUp, caseInsensitive, wrap, mode);
		if (!result.Success)
			return TextPos.Undefined;
		LastSearchBegin = new TextPos(result.Start.Line, result.Start.Column);
		LastSearchEnd = new TextPos(result.End.Line, result.End.Column);
		return searchUp ? LastSearchBegin : LastSearchEnd;
	}
}

/// <summary>Text control commands for callers that hold a text control.</summary>
public static class TextEditorCommands
{
	/// <summary>Selects the whole text of the control.</summary>
	public static void SelectAll(this TextEditor editor) => editor.SelectAllText();
}
