using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using SmarTTY.GUI;
using SmarTTY.GUI.Backend;
using TextPosition = TextBuffer.TextPosition;

namespace VisualTTY
{
	/// <summary>
	/// The terminal program's editor of a remote file: the file is read over the session when the
	/// editor is made and written back by Save (keeping its line endings). It edits with the
	/// keyboard (typing, Backspace, Delete, Enter keeping the indentation, Tab, undo and redo),
	/// reports unsaved changes, and Escape asks to save and close.
	/// </summary>
	public class VirtualTextBox : TextEditor, IDocker
	{
		readonly SessionWrapper _Session;
		readonly Action<Exception> _ErrorHandler;
		string _LineEnding = "\n";
		Action<IDocker, bool> _CtrlTabHandler;
		bool _UseEditMode;

		/// <summary>The remote file's full path.</summary>
		public string FilePath { get; }

		public GlobalSettings Settings { get; }

		public delegate void UnsavedChangedHandler(VirtualTextBox editor, bool hasUnsavedChanges);

		/// <summary>Raised when the text becomes modified, and when it is saved.</summary>
		public event UnsavedChangedHandler UnsavedChanged;

		/// <summary>Raised when the user is done with the file (Escape): it was saved or its changes dropped.</summary>
		public event EventHandler SaveRequested;

		/// <summary>
		/// Reads the remote file (a file that does not exist yet starts empty) and shows it at the
		/// location. Errors of later saves go to errorHandler.
		/// </summary>
		public VirtualTextBox(SessionWrapper session, string filePath, GlobalSettings settings, TextLocation initialLocation, Action<Exception> errorHandler)
		{
			_Session = session ?? throw new ArgumentNullException(nameof(session));
			FilePath = filePath;
			Settings = settings;
			_ErrorHandler = errorHandler;
			Font = settings?.EffectiveFont ?? Font;
			if (settings != null)
				SetTabSize(settings.Editor.TabSize);
			ShowLineNumbers = settings?.Editor.ShowLineNumbers ?? true;
			Title = UnixPath.GetFileName(filePath);

			Load();
			ModifiedChanged += (s, modified) => UnsavedChanged?.Invoke(this, modified);
			HighlightLine(initialLocation, FocusMode.KeepFocus);
		}

		static string Quote(string path) => "'" + path.Replace("'", "'\\''") + "'";

		void Load()
		{
			var session = _Session.Session ?? throw new InvalidOperationException("The session is not connected");
			string text = "";
			int exitCode = session.RunCommand("cat " + Quote(FilePath), out string content, out string error);
			if (exitCode == 0)
				text = content ?? "";
			else if (session.RunCommand("test -e " + Quote(FilePath), out _, out _) == 0)
				throw new Exception($"Cannot read {FilePath}: {error?.Trim()}");

			_LineEnding = text.Contains("\r\n") ? "\r\n" : "\n";
			var lines = text.Replace("\r\n", "\n").Split('\n');
			SetBuffer(new EditableTextBuffer(lines));
			IsModified = false;
		}

		/// <summary>
		/// When set, the file opens read-only and is edited only after UseEditMode is cleared; the
		/// editor is editable at once otherwise.
		/// </summary>
		public bool UseEditMode
		{
			get => _UseEditMode;
			set
			{
				_UseEditMode = value;
				IsReadOnly = value;
			}
		}

		public bool HasUnsavedChanges() => IsModified;

		/// <summary>Writes the text back to the remote file; false (after reporting the error) when it could not be written.</summary>
		public bool Save()
		{
			try
			{
				var session = _Session.Session ?? throw new InvalidOperationException("The session is not connected");
				var text = new StringBuilder();
				for (int i = 0; i < Buffer.LineCount; i++)
				{
					if (i > 0)
						text.Append(_LineEnding);
					text.Append(Buffer.GetLine(i));
				}
				var bytes = new UTF8Encoding(false).GetBytes(text.ToString());
				using (var channel = session.StartCommand("cat > " + Quote(FilePath)))
				{
					channel.InputStream.Write(bytes, 0, bytes.Length);
					channel.InputStream.Flush();
					channel.CloseInput();
					channel.WaitForExit();
					if (channel.ExitCode != 0)
						throw new Exception($"Cannot write {FilePath} (exit code {channel.ExitCode})");
				}
				IsModified = false;
				return true;
			}
			catch (Exception ex)
			{
				_ErrorHandler?.Invoke(ex);
				return false;
			}
		}

		/// <summary>Moves the caret to the location, shows its line in the middle of the view and selects the line.</summary>
		public void HighlightLine(TextLocation location, FocusMode focusMode)
		{
			int line = Math.Max(0, Math.Min(location.Line, Buffer.LineCount - 1));
			int column = Math.Max(0, Math.Min(location.Column, Buffer.GetLine(line).Length));
			MoveCaret(new TextPosition(column, line), CaretDirection.Unspecified);
			if (location.Line != 0 || location.Column != 0)
			{
				SetSelection(true, new TextPosition(0, line));
				ScrollRow = line - VisibleRowCount / 2;
			}
			if (focusMode == FocusMode.FocusEditor)
				Focus();
		}

		public void SetTabSize(int size)
		{
			TabWidth = size;
		}

		public bool HideLineNumbers
		{
			get => !ShowLineNumbers;
			set => ShowLineNumbers = !value;
		}

		/// <summary>The brushes of the line number margin; null keeps the control's own.</summary>
		public Brush LineNumbersBackgroundBrush { get; set; }
		public Brush LineNumbersForegroundBrush { get; set; }

		public void MultiDocumentBrowser_CtrlTabPressed(Action<IDocker, bool> handler)
		{
			_CtrlTabHandler = handler;
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if ((keyData & Keys.KeyCode) == Keys.Tab && (keyData & Keys.Control) != 0 && (keyData & Keys.Alt) == 0 && _CtrlTabHandler != null)
			{
				_CtrlTabHandler(this, (keyData & Keys.Shift) != 0);
				return true;
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override bool IsInputKey(Keys keyData)
		{
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Tab:
				case Keys.Enter:
				case Keys.Escape:
					return (keyData & Keys.Control) == 0;
			}
			return base.IsInputKey(keyData);
		}

		/// <summary>Replaces the selection, or inserts at the caret.</summary>
		void TypeText(string text)
		{
			if (HasSelection)
				ReplaceRange(GetSelectionBoundary(false), GetSelectionBoundary(true), false, text);
			else
				ReplaceRange(CaretPosition, CaretPosition, true, text);
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			if (e.Handled || IsReadOnly)
				return;
			if (e.KeyChar >= ' ' || e.KeyChar == '\t')
			{
				TypeText(e.KeyChar.ToString());
				e.Handled = true;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.Handled)
				return;

			if (e.KeyCode == Keys.Escape && !e.Control && !e.Alt && !e.Shift)
			{
				RequestSaveAndClose();
				e.Handled = true;
				return;
			}
			if (IsReadOnly)
				return;

			var caret = CaretPosition;
			switch (e.KeyCode)
			{
				case Keys.Back:
					if (HasSelection)
						TypeText("");
					else if (caret.Column > 0)
						ReplaceRange(new TextPosition(caret.Column - 1, caret.Line), caret, false, "");
					else if (caret.Line > 0)
						ReplaceRange(new TextPosition(Buffer.GetLine(caret.Line - 1).Length, caret.Line - 1), caret, false, "");
					break;
				case Keys.Delete:
					if (e.Shift)
						Cut();
					else if (HasSelection)
						TypeText("");
					else if (caret.Column < Buffer.GetLine(caret.Line).Length)
						ReplaceRange(caret, new TextPosition(caret.Column + 1, caret.Line), false, "");
					else if (caret.Line < Buffer.LineCount - 1)
						ReplaceRange(caret, new TextPosition(0, caret.Line + 1), false, "");
					break;
				case Keys.Enter:
					TypeText("\n" + GetTabPrefixOfLine(caret.Line));
					break;
				case Keys.Z:
					if (!e.Control)
						return;
					Undo();
					break;
				case Keys.Y:
					if (!e.Control)
						return;
					Redo();
					break;
				case Keys.X:
					if (!e.Control)
						return;
					Cut();
					break;
				case Keys.V:
					if (!e.Control)
						return;
					Paste();
					break;
				case Keys.Insert:
					if (!e.Shift)
						return;
					Paste();
					break;
				default:
					return;
			}
			e.Handled = true;
			e.SuppressKeyPress = true;
		}

		/// <summary>Asks to save unsaved changes (or drop them), then tells the window the editor can be closed.</summary>
		void RequestSaveAndClose()
		{
			if (HasUnsavedChanges())
			{
				var answer = MessageBoxes.YesNoCancel($"Save {FilePath}?");
				if (answer == DialogResult.Cancel || (answer == DialogResult.Yes && !Save()))
					return;
			}
			SaveRequested?.Invoke(this, EventArgs.Empty);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int gutter = TextArea.Left;
			if (!ShowLineNumbers || MarginsHidden || gutter <= 0 || (LineNumbersBackgroundBrush == null && LineNumbersForegroundBrush == null))
				return;
			var g = e.Graphics;
			g.FillRectangle(LineNumbersBackgroundBrush ?? SystemBrushes.Control, 0, 0, gutter, TextArea.Height);
			var color = (LineNumbersForegroundBrush as SolidBrush)?.Color ?? SystemColors.GrayText;
			for (int row = 0; row <= VisibleRowCount; row++)
			{
				int line = ScrollRow + row;
				if (line >= Buffer.LineCount)
					break;
				TextRenderer.DrawText(g, (line + 1).ToString(), Font, new Rectangle(0, TextArea.Top + row * LineHeight, gutter - 4, LineHeight), color, TextFormatFlags.Right | TextFormatFlags.NoPadding);
			}
		}
	}
}
