using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using VisualTTY;

/// <summary>
/// The terminal emulator as the terminal program, the device terminal and the SSH console use it:
/// output added from any thread, local text and echo, a log of the raw data, the program's
/// settings and palette, copy on selection, suspending size reports, Ctrl+Tab between documents,
/// and the names these callers know its options by.
/// </summary>
public partial class TerminalEmulatorControl2 : IDocker
{
	readonly Dictionary<TerminalDataHandler, TerminalDataHandler> _SizeHandlers = new Dictionary<TerminalDataHandler, TerminalDataHandler>();
	Action<IDocker, bool> _CtrlTabHandler;
	bool _SuppressSizeEvents, _IsActiveTab = true, _CopyOnSelection, _LocalEcho;
	Size _LastReportedSize;

	#region Events under other names

	/// <summary>The same as DataSent: what the user typed or pasted, to be sent to the remote side.</summary>
	public event InputEventHandler HandleTerminalInput
	{
		add => DataSent += value;
		remove => DataSent -= value;
	}

	public event InputEventHandler InputReceived
	{
		add => DataSent += value;
		remove => DataSent -= value;
	}

	public event InputEventHandler DataReceived
	{
		add => DataSent += value;
		remove => DataSent -= value;
	}

	/// <summary>
	/// The screen's size in characters changed (as ScreenChanged), unless
	/// SuppressTerminalSizeChangedEvents is set.
	/// </summary>
	public event TerminalDataHandler TerminalSizeChanged
	{
		add
		{
			if (value == null)
				return;
			TerminalDataHandler filtered = (sender, columns, rows) =>
			{
				if (_SuppressSizeEvents)
					return;
				_LastReportedSize = new Size(columns, rows);
				value(sender, columns, rows);
			};
			lock (_SizeHandlers)
				_SizeHandlers[value] = filtered;
			ScreenChanged += filtered;
		}
		remove
		{
			if (value == null)
				return;
			TerminalDataHandler filtered;
			lock (_SizeHandlers)
			{
				if (!_SizeHandlers.TryGetValue(value, out filtered))
					return;
				_SizeHandlers.Remove(value);
			}
			ScreenChanged -= filtered;
		}
	}

	public event TerminalDataHandler TerminalResized
	{
		add => TerminalSizeChanged += value;
		remove => TerminalSizeChanged -= value;
	}

	/// <summary>
	/// Holds back TerminalSizeChanged (while the window is being rearranged); when it is cleared, a
	/// size that changed meanwhile is reported.
	/// </summary>
	public bool SuppressTerminalSizeChangedEvents
	{
		get => _SuppressSizeEvents;
		set
		{
			_SuppressSizeEvents = value;
			if (!value && ScreenSize != _LastReportedSize && _SizeHandlers.Count > 0)
				OnVisibleSizeChanged();
		}
	}

	#endregion

	#region Output

	/// <summary>Shows terminal output (with its escape sequences); from another thread it is queued.</summary>
	public void AddText(string text)
	{
		if (InvokeRequired)
			EnqueueOutput(text);
		else
			ProcessInput(text);
	}

	/// <summary>
	/// Shows text: as typed characters (shown as they are, as a local echo) or as terminal output
	/// with its escape sequences.
	/// </summary>
	public void AddText(string text, bool asTypedText)
	{
		if (!asTypedText)
		{
			AddText(text);
			return;
		}
		BeginUpdate();
		try
		{
			WriteText(text, true);
		}
		finally
		{
			EndUpdate();
		}
	}

	/// <summary>
	/// Shows output of a command that has no terminal: its escape sequences are handled, and a
	/// line feed alone starts a new line.
	/// </summary>
	public override void ReceiveText(string text)
	{
		if (string.IsNullOrEmpty(text))
			return;
		ProcessInput(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
	}

	/// <summary>Queues output that arrived on another thread (with its escape sequences).</summary>
	public void AppendCaptureText(string text) => EnqueueOutput(text);

	/// <summary>Queues terminal output from any thread.</summary>
	public void WriteText(string text) => EnqueueOutput(text);

	/// <summary>Shows text produced here (such as a command being run) as terminal output.</summary>
	public void AppendLocalText(string text) => AddText(text);

	/// <summary>Writes the raw data that arrived into the log opened by Log.</summary>
	public void FeedData(byte[] data, int offset, int length) => WriteLog(data, offset, length);

	/// <summary>Shows the output still queued now, on the control's thread.</summary>
	public void FlushOutput() => FlushQueuedOutput();

	/// <summary>Starts logging the raw output to the file (null stops logging).</summary>
	public void Log(string fileName) => OpenLog(fileName);

	/// <summary>Moves the cursor, as MoveCursor does (used to start a new line).</summary>
	public void SendASCIINewline(int dx, int dy, bool scroll) => MoveCursor(dx, dy, scroll);

	/// <summary>Grays out the text there is, as text of a connection that ended.</summary>
	public void RemoveAllContent() => GrayOutContent();

	/// <summary>Resets the terminal and clears its text.</summary>
	public void ResetTerminal() => FullReset();

	/// <summary>The screen's size in characters.</summary>
	public Size GetSizeInChars() => ScreenSize;

	/// <summary>Shows what is typed on the screen as well as sending it.</summary>
	public bool LocalEcho
	{
		get => _LocalEcho;
		set
		{
			if (_LocalEcho == value)
				return;
			_LocalEcho = value;
			if (value)
				DataSent += EchoInput;
			else
				DataSent -= EchoInput;
		}
	}

	void EchoInput(object sender, byte[] data, DataEventArgs source)
	{
		string text = System.Text.Encoding.UTF8.GetString(data);
		if (InvokeRequired)
			BeginInvoke(new Action(() => ProcessInput(text)));
		else
			ProcessInput(text);
	}

	#endregion

	#region Settings

	/// <summary>The program's settings the terminal follows (keys, mouse wheel, notes).</summary>
	public GlobalSettings Settings
	{
		get => settings;
		set => settings = value;
	}

	/// <summary>Takes settings changed meanwhile into account.</summary>
	public void SettingsChanged()
	{
		ApplyScaling();
		Redraw();
	}

	/// <summary>Draws the text again.</summary>
	public void UpdateContent()
	{
		RefreshLines();
		Redraw();
	}

	/// <summary>Takes the palette's 16 colors for the ANSI color numbers.</summary>
	public void SetPalette(ConsolePalette palette)
	{
		if (palette == null)
			return;
		var colors = new Color[ConsolePalette.ColorCount];
		for (int i = 0; i < colors.Length; i++)
			colors[i] = palette[i];
		TerminalPalette = colors;
	}

	/// <summary>Posts the terminal's work (input, redraws, bells) to the worker shared by the program's terminals.</summary>
	public void ImportWorker(TerminalPortForwarder worker)
	{
		UiDispatcher = worker;
	}

	public TerminalPortForwarder PortForwarder
	{
		get => UiDispatcher;
		set => UiDispatcher = value;
	}

	/// <summary>
	/// Whether the terminal is in the tab shown now; a terminal in a hidden tab brings its view up
	/// to date after each batch of output rather than after each update.
	/// </summary>
	public bool IsActiveTab
	{
		get => _IsActiveTab;
		set
		{
			_IsActiveTab = value;
			DeferLayout = !value;
			if (value)
				UpdateContent();
		}
	}

	/// <summary>The same as AutoWrap.</summary>
	public bool AutoWrapLines
	{
		get => AutoWrap;
		set => AutoWrap = value;
	}

	/// <summary>The same as ShowControlCodes.</summary>
	public bool ShowUnrecognizedCharactersAsHex
	{
		get => ShowControlCodes;
		set => ShowControlCodes = value;
	}

	/// <summary>The same as MaxBufferLength: output blocks longer than this are cut short (0 keeps them).</summary>
	public int LargeBlockCutoffPoint
	{
		get => MaxBufferLength;
		set => MaxBufferLength = value;
	}

	public BeepMode BeepBehavior
	{
		get => BellMode;
		set => BellMode = value;
	}

	public string BeepFileName
	{
		get => BellWaveFile;
		set => BellWaveFile = value;
	}

	/// <summary>The same as EnterSequence: what the Enter key sends.</summary>
	public string LineEnding
	{
		get => EnterSequence;
		set => EnterSequence = value;
	}

	/// <summary>What the Backspace key sends.</summary>
	public string BackspaceSequence
	{
		get => backspaceSequence;
		set => backspaceSequence = value;
	}

	/// <summary>The same as PaddingWidth.</summary>
	public int CellPadding
	{
		get => PaddingWidth;
		set => PaddingWidth = value;
	}

	/// <summary>The same as TranslateDialogKeys: keys the window would take (Escape, Ctrl+letter, F1-F12) go to the session.</summary>
	public bool CaptureGlobalKeys
	{
		get => TranslateDialogKeys;
		set => TranslateDialogKeys = value;
	}

	/// <summary>The escape sequences of the special keys; null for the standard ones.</summary>
	public KeySequenceTable CustomKeyMap
	{
		get => keyMap;
		set => keyMap = value ?? new KeySequenceTable();
	}

	/// <summary>Puts the selected text on the clipboard as soon as the mouse selects it.</summary>
	public bool CopyOnSelection
	{
		get => _CopyOnSelection;
		set
		{
			if (_CopyOnSelection == value)
				return;
			_CopyOnSelection = value;
			if (value)
				MouseUp += CopySelectionOnMouseUp;
			else
				MouseUp -= CopySelectionOnMouseUp;
		}
	}

	void CopySelectionOnMouseUp(object sender, MouseEventArgs e)
	{
		if (e.Button == MouseButtons.Left && HasSelection)
		{
			try
			{
				CopySelection(true);
			}
			catch (System.Runtime.InteropServices.ExternalException)
			{
				// The clipboard is held by another program; the selection stays for a later copy.
			}
		}
	}

	#endregion

	#region Ctrl+Tab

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

	#endregion
}
