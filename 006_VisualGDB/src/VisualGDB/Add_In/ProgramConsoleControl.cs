using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using BSPEngine;
using EditKind = TextBuffer.EditKind;
using TextPosition = TextBuffer.TextPosition;

namespace VisualGDB.Add_In
{
	/// <summary>
	/// Shows one console (a program's output, the debugger stub...) and sends what the user types
	/// or pastes to it. Output is written like on a terminal: CR returns to the start of the line
	/// and overwrites it, LF starts a new line (keeping the column unless TreatLFAsCRLF), backspace
	/// steps back. The console's classifier colors the lines. While Paused, output is held back and
	/// shown when the pause ends.
	/// </summary>
	public class ProgramConsoleControl : ConsoleTextOperations, IConsoleListener
	{
		ITerminalSession _Console;
		IConsoleOutputClassifier _Classifier;
		bool _InputDisabled;
		bool _Paused;
		/// <summary>
		/// How many characters of the console's AllText are shown; text past it is still to be written.
		/// </summary>
		int _ShownLength;
		/// <summary>
		/// The column of the last line where the next output character goes.
		/// </summary>
		int _OutputColumn;
		bool _PendingCR;
		bool _UpdateQueued;
		readonly object _Sync = new object();

		Brush _ErrorBrush, _WarningBrush, _InfoBrush;
		readonly Dictionary<int, TextBrowserControl.ColoringSpan[]> _Coloring = new Dictionary<int, TextBrowserControl.ColoringSpan[]>();

		public ProgramConsoleControl()
		{
			ReadOnly = true;
			MarginsHidden = true;
			HideSelection = false;
			RefreshBrushes();
		}

		/// <summary>
		/// When set, a LF alone also returns to the start of the line.
		/// </summary>
		public bool TreatLFAsCRLF { get; set; }

		/// <summary>
		/// While set, new output is not shown; it appears when the pause ends.
		/// </summary>
		public bool Paused
		{
			get => _Paused;
			set
			{
				_Paused = value;
				if (!value)
					QueueUpdate();
			}
		}

		/// <summary>
		/// Shows another console: the view is filled with its output so far and follows it from
		/// then on. With inputDisabled, typed text is not sent to it.
		/// </summary>
		public void SetConsole(ITerminalSession console, bool inputDisabled, IConsoleOutputClassifier classifier)
		{
			lock (_Sync)
			{
				if (_Console != null)
					_Console.RemoveListener(this);
				_Console = console;
				_Classifier = classifier;
				_InputDisabled = inputDisabled;
				ResetView();
			}

			// The listener is added outside the lock: some consoles send their text at once.
			console?.AddListener(this);
			UpdateFromConsole();
		}

		/// <summary>
		/// Empties the view; the console's later output is shown from here on.
		/// </summary>
		public override void Clear()
		{
			lock (_Sync)
			{
				ResetView();
				_ShownLength = _Console?.AllText?.Length ?? 0;
			}
		}

		void ResetView()
		{
			_ShownLength = 0;
			_OutputColumn = 0;
			_PendingCR = false;
			_Coloring.Clear();
			Buffer.Clear();
			SetSelection(false, new TextPosition(0, 0));
			MoveCaret(new TextPosition(0, 0), CaretDirection.Unspecified);
			ResetLayout();
		}

		#region IConsoleListener

		// The text is read back from the console itself (some consoles send their whole text,
		// others only the new part), so the update only says that there is something to show.
		public void ConsoleTextUpdated(object sender, string text) => QueueUpdate();

		public void ConsoleProgramExited(object sender, int? exitCode) => QueueUpdate();

		#endregion

		/// <summary>
		/// Brings the view up to date on the control's thread; updates that arrive meanwhile are
		/// taken in by the same pass.
		/// </summary>
		void QueueUpdate()
		{
			if (InvokeRequired)
			{
				lock (_Sync)
				{
					if (_UpdateQueued)
						return;
					_UpdateQueued = true;
				}
				try
				{
					BeginInvoke(new Action(UpdateFromConsole));
				}
				catch (InvalidOperationException)
				{
					lock (_Sync)
						_UpdateQueued = false;
				}
			}
			else
				UpdateFromConsole();
		}

		/// <summary>
		/// Writes the console's text that is not shown yet. A console whose text got shorter was
		/// cleared, so the view starts again.
		/// </summary>
		void UpdateFromConsole()
		{
			lock (_Sync)
			{
				_UpdateQueued = false;
				if (_Console == null || _Paused)
					return;

				string all = _Console.AllText ?? "";
				if (all.Length < _ShownLength)
					ResetView();
				if (all.Length == _ShownLength)
					return;

				bool follow = ScrolledToBottom || CaretPosition.Line >= Buffer.LineCount - 1;
				WriteOutput(all.Substring(_ShownLength));
				_ShownLength = all.Length;
				ResetLayout();
				if (follow && !HasSelection)
					MoveToLastLine(true);
			}
		}

		/// <summary>
		/// Writes output at the end of the buffer the way a terminal would.
		/// </summary>
		void WriteOutput(string text)
		{
			var buffer = Buffer;
			int lastLine = buffer.LineCount - 1;
			var line = new StringBuilder(buffer.GetLine(lastLine));
			int firstChangedLine = lastLine;

			foreach (char c in text)
			{
				if (_PendingCR)
				{
					_PendingCR = false;
					if (c == '\n')
					{
						// CR LF: a plain new line.
						FinishLine(buffer, lastLine, line);
						lastLine++;
						line.Clear();
						_OutputColumn = 0;
						continue;
					}
					_OutputColumn = 0;
				}

				switch (c)
				{
					case '\r':
						_PendingCR = true;
						break;
					case '\n':
						{
							int column = TreatLFAsCRLF ? 0 : _OutputColumn;
							FinishLine(buffer, lastLine, line);
							lastLine++;
							line.Clear();
							line.Append(' ', column);
							_OutputColumn = column;
						}
						break;
					case '\b':
						if (_OutputColumn > 0)
							_OutputColumn--;
						break;
					default:
						if (_OutputColumn < line.Length)
							line[_OutputColumn] = c;
						else
						{
							line.Append(' ', _OutputColumn - line.Length);
							line.Append(c);
						}
						_OutputColumn++;
						break;
				}
			}

			// A CR at the very end returns to the start of the line only when more text comes.
			FinishLine(buffer, lastLine, line);
			for (int i = firstChangedLine; i < buffer.LineCount; i++)
				_Coloring.Remove(i);
		}

		/// <summary>
		/// Stores the line being written: the last line of the buffer is replaced, a line past it
		/// is appended.
		/// </summary>
		static void FinishLine(EditableTextBuffer buffer, int lineIndex, StringBuilder line)
		{
			if (lineIndex < buffer.LineCount)
				buffer.ReplaceInLine(lineIndex, 0, -1, line.ToString(), EditKind.Normal);
			else
				buffer.InsertText(new TextPosition(buffer.GetLine(buffer.LineCount - 1).Length, buffer.LineCount - 1), "\n" + line, false);
		}

		#region Input

		bool CanSendInput => !_InputDisabled && _Console != null && _Console.HasInput;

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			if (!e.Handled && CanSendInput)
			{
				char c = e.KeyChar;
				if (c == '\r')
					_Console.SendText("\n");
				else if (c == '\b' || c == '\t' || !char.IsControl(c))
					_Console.SendText(c.ToString());
				else
				{
					base.OnKeyPress(e);
					return;
				}
				e.Handled = true;
				return;
			}
			base.OnKeyPress(e);
		}

		/// <summary>
		/// Sends the clipboard's text to the console as typed input.
		/// </summary>
		public override void Paste()
		{
			if (!CanSendInput || !Clipboard.ContainsText())
				return;
			_Console.SendText(Clipboard.GetText().Replace("\r\n", "\n"));
		}

		#endregion

		#region Coloring

		protected override void OnBackColorChanged(EventArgs e)
		{
			base.OnBackColorChanged(e);
			RefreshBrushes();
		}

		void RefreshBrushes()
		{
			bool dark = BackColor.GetBrightness() < 0.5;
			_ErrorBrush = dark ? Brushes.OrangeRed : Brushes.Red;
			_WarningBrush = dark ? Brushes.LightGoldenrodYellow : Brushes.DarkGoldenrod;
			_InfoBrush = dark ? Brushes.Cyan : Brushes.DarkCyan;
			_Coloring.Clear();
			Redraw();
		}

		/// <summary>
		/// Colors the whole line by the kind the console's classifier gives it.
		/// </summary>
		protected override TextBrowserControl.ColoringSpan[] GetLineColoringInfo(int line)
		{
			var classifier = _Classifier;
			if (classifier == null)
				return null;

			TextBrowserControl.ColoringSpan[] result;
			if (_Coloring.TryGetValue(line, out result))
				return result;

			string text = GetLineText(line);
			if (text == null)
				return null;

			Brush brush;
			try
			{
				switch (classifier.ClassifyOutputLine(text).Kind)
				{
					case ClassifiedLineKind.Error: brush = _ErrorBrush; break;
					case ClassifiedLineKind.Warning: brush = _WarningBrush; break;
					case ClassifiedLineKind.Info: brush = _InfoBrush; break;
					default: brush = null; break;
				}
			}
			catch
			{
				// A failing classifier must not stop the painting.
				brush = null;
			}

			result = brush == null ? null : new[] { new TextBrowserControl.ColoringSpan { Start = 0, End = int.MaxValue, ForegroundBrush = brush } };
			_Coloring[line] = result;
			return result;
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				lock (_Sync)
				{
					_Console?.RemoveListener(this);
					_Console = null;
				}
			}
			base.Dispose(disposing);
		}
	}
}
