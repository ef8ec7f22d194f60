using System;
using System.Drawing;
using System.Windows.Forms;
using TextPosition = TextBuffer.TextPosition;

/// <summary>
/// The editor under the consoles, logs and script boxes: it shows an editable buffer that the
/// keyboard types into (unless ReadOnly), with cut, copy, paste, undo and redo. Derived controls
/// see each typed character before it goes in (OnSingleCharacterTyped) and after
/// (OnAfterSingleCharacterTyped). Logs and consoles that fill the buffer themselves set ReadOnly
/// and write to Buffer directly.
/// </summary>
public class ConsoleTextOperations : TextEditor
{
	bool _HighlightCurrentLine;

	public ConsoleTextOperations()
	{
		SetBuffer(new EditableTextBuffer());
	}

	#region Buffer and text

	/// <summary>
	/// The buffer shown; SetBuffer must be given an editable one.
	/// </summary>
	public new EditableTextBuffer Buffer => (EditableTextBuffer)base.Buffer;

	/// <summary>The same as Buffer.</summary>
	public EditableTextBuffer TextBuffer => Buffer;

	/// <summary>The same as Buffer.</summary>
	public EditableTextBuffer LineBuffer => Buffer;

	/// <summary>
	/// All the text, lines joined with CR LF. Setting it replaces the whole buffer (not undoable)
	/// and puts the caret at the start.
	/// </summary>
	public override string Text
	{
		get => (base.Buffer as EditableTextBuffer)?.Text ?? string.Join("\r\n", base.Buffer);
		set
		{
			var buffer = Buffer;
			buffer.RemoveLines(0, buffer.LineCount);
			if (!string.IsNullOrEmpty(value))
				buffer.InsertText(new TextPosition(0, 0), value, false);
			SetSelection(false, new TextPosition(0, 0));
			MoveCaret(new TextPosition(0, 0), CaretDirection.Unspecified);
			ResetLayout();
			OnTextChanged(EventArgs.Empty);
		}
	}

	/// <summary>
	/// Empties the buffer.
	/// </summary>
	public virtual void Clear()
	{
		Text = "";
	}

	/// <summary>
	/// Replaces the text between two positions (or inserts it at start when isInserted is set),
	/// as one undoable edit; nothing happens when the control is read-only.
	/// </summary>
	public void Replace(TextPosition start, TextPosition end, bool isInserted, string text)
	{
		ReplaceRange(start, end, isInserted, text ?? "");
	}

	/// <summary>
	/// The top-left point of a character cell in client coordinates.
	/// </summary>
	public PointF GetCharLocation(int column, int line)
	{
		return GetCharLocation(new TextPosition(column, line));
	}

	#endregion

	#region Options

	/// <summary>
	/// When set, the user cannot change the text; the program still can through Buffer and Text.
	/// </summary>
	public bool ReadOnly
	{
		get => IsReadOnly;
		set => IsReadOnly = value;
	}

	/// <summary>The same as ReadOnly.</summary>
	public bool ReadOnlyMode
	{
		get => ReadOnly;
		set => ReadOnly = value;
	}

	/// <summary>
	/// Kept for the designers that set it; this view scrolls long lines sideways and never wraps them.
	/// </summary>
	public bool WordWrap { get; set; }

	/// <summary>
	/// Kept for the designers that set it: the view is laid out again on every change of the text.
	/// </summary>
	public bool DeferLayout { get; set; }

	/// <summary>
	/// Kept for the designers that set it: the caret goes where the user or the program puts it.
	/// </summary>
	public bool CaretLocked { get; set; }

	/// <summary>
	/// How selections look, as the designers set it.
	/// </summary>
	public HighlightStyle SelectionStyle { get; set; }

	/// <summary>
	/// When set, the line holding the caret is framed.
	/// </summary>
	public bool HighlightCurrentLine
	{
		get => _HighlightCurrentLine;
		set
		{
			_HighlightCurrentLine = value;
			Redraw();
		}
	}

	#endregion

	#region Clipboard

	/// <summary>
	/// Copies the selection, or the whole text when nothing is selected.
	/// </summary>
	public virtual void Copy()
	{
		if (HasSelection)
			CopySelection(false);
		else
			CopyAll();
	}

	/// <summary>
	/// Copies the selection and removes it from the text.
	/// </summary>
	public virtual void Cut()
	{
		if (!HasSelection)
			return;
		CopySelection(false);
		if (!ReadOnly)
			ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, "");
	}

	/// <summary>
	/// Puts the clipboard's text in place of the selection, or at the caret.
	/// </summary>
	public virtual void Paste()
	{
		if (ReadOnly || !Clipboard.ContainsText())
			return;
		string text = Clipboard.GetText();
		if (HasSelection)
			ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, text);
		else
			ReplaceRange(CaretPosition, CaretPosition, true, text);
	}

	#endregion

	#region Typing

	/// <summary>
	/// Called before a typed character goes in. insertedString is what will replace the selection
	/// (or go in at the caret) and newLocation is where the caret goes afterwards; a null or empty
	/// string inserts nothing (the caret still moves).
	/// </summary>
	protected virtual void OnSingleCharacterTyped(char character, ref string insertedString, ref TextPosition newLocation)
	{
	}

	/// <summary>
	/// Called after a typed character went in and the caret moved to newLocation.
	/// </summary>
	protected virtual void OnAfterSingleCharacterTyped(char character, TextPosition newLocation)
	{
	}

	/// <summary>
	/// Types a character (or, for Enter, a line break followed by the indentation of the line).
	/// </summary>
	void TypeCharacter(char character)
	{
		var start = HasSelection ? GetSelectionBoundary(false) : CaretPosition;
		var end = HasSelection ? GetSelectionBoundary(true) : CaretPosition;

		string inserted;
		TextPosition newLocation;
		if (character == '\r')
		{
			string prefix = GetTabPrefixOfLine(start.Line);
			inserted = "\r\n" + prefix;
			newLocation = new TextPosition(prefix.Length, start.Line + 1);
		}
		else
		{
			inserted = character.ToString();
			newLocation = new TextPosition(start.Column + 1, start.Line);
			// Overwrite mode takes the character under the caret when nothing is selected.
			if (OverwriteMode && !HasSelection && end.Column < (GetLineText(end.Line) ?? "").Length)
				end = new TextPosition(end.Column + 1, end.Line);
		}

		OnSingleCharacterTyped(character, ref inserted, ref newLocation);

		if (!string.IsNullOrEmpty(inserted))
			ReplaceRange(start, end, false, inserted);
		else if (inserted != null && TextPosition.IsLess(start, end))
			ReplaceRange(start, end, false, "");

		MoveCaret(newLocation, CaretDirection.Unspecified);
		OnAfterSingleCharacterTyped(character, CaretPosition);
	}

	/// <summary>
	/// Removes the selection, or the character before (backwards) or after the caret; at a line's
	/// edge the line break goes.
	/// </summary>
	void DeleteCharacter(bool backwards)
	{
		if (HasSelection)
		{
			ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, "");
			return;
		}

		var caret = CaretPosition;
		string line = GetLineText(caret.Line) ?? "";
		if (backwards)
		{
			if (caret.Column > 0)
				ReplaceRange(new TextPosition(caret.Column - 1, caret.Line), caret, false, "");
			else if (caret.Line > 0)
				ReplaceRange(new TextPosition((GetLineText(caret.Line - 1) ?? "").Length, caret.Line - 1), caret, false, "");
		}
		else
		{
			if (caret.Column < line.Length)
				ReplaceRange(caret, new TextPosition(caret.Column + 1, caret.Line), false, "");
			else if (caret.Line < Buffer.LineCount - 1)
				ReplaceRange(caret, new TextPosition(0, caret.Line + 1), false, "");
		}
	}

	protected override bool IsInputKey(Keys keyData)
	{
		// Tab and Enter are typed into an editable text instead of moving the focus.
		if (!ReadOnly)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Tab:
				case Keys.Enter:
					return true;
			}
		}
		return base.IsInputKey(keyData);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		if (!e.Handled)
		{
			switch (e.KeyCode)
			{
				case Keys.V:
					if (e.Control)
					{
						Paste();
						e.Handled = true;
					}
					break;
				case Keys.X:
					if (e.Control)
					{
						Cut();
						e.Handled = true;
					}
					break;
				case Keys.Z:
					if (e.Control && !ReadOnly)
					{
						Undo();
						e.Handled = true;
					}
					break;
				case Keys.Y:
					if (e.Control && !ReadOnly)
					{
						Redo();
						e.Handled = true;
					}
					break;
				case Keys.Insert:
					if (e.Shift)
					{
						Paste();
						e.Handled = true;
					}
					else if (!e.Control)
					{
						OverwriteMode = !OverwriteMode;
						Redraw();
						e.Handled = true;
					}
					break;
				case Keys.Delete:
					if (e.Shift)
						Cut();
					else if (!ReadOnly)
						DeleteCharacter(false);
					e.Handled = true;
					break;
				case Keys.Tab:
					// Tab over a selection of several lines indents them (Shift+Tab unindents).
					if (!ReadOnly && !e.Control && HasSelection && SelectedRange.Length > 1)
					{
						Indent(e.Shift ? -1 : 1);
						e.Handled = e.SuppressKeyPress = true;
					}
					break;
			}
		}

		base.OnKeyDown(e);
	}

	protected override void OnKeyPress(KeyPressEventArgs e)
	{
		base.OnKeyPress(e);
		if (e.Handled || ReadOnly)
			return;

		char c = e.KeyChar;
		if (c == '\b')
			DeleteCharacter(true);
		else if (c == '\r')
		{
			if (!SingleLine)
				TypeCharacter(c);
		}
		else if (c == '\t' || !char.IsControl(c))
			TypeCharacter(c);
		else
			return;

		e.Handled = true;
	}

	#endregion

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (_HighlightCurrentLine)
		{
			var location = GetCharLocation(new TextPosition(0, CaretPosition.Line));
			var area = TextArea;
			if (location.Y >= area.Top && location.Y < area.Bottom)
			{
				using (var pen = new Pen(Color.FromArgb(96, ForeColor)))
					e.Graphics.DrawRectangle(pen, area.Left, location.Y, area.Width - 1, LineHeight - 1);
			}
		}
	}
}
