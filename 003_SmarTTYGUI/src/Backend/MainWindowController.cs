/*
 * Acts as the view-model and command hub behind the main terminal window, holding an ordered list
 * of session wrappers whose tail is a placeholder entry for opening a new session. Terminal and
 * editor controls built here are wired to shared keyboard, mouse, context-menu and focus handlers
 * that route back into the active session and active tab. Tab switches flow through
 * OnActiveTabChanged, which hands per-terminal flags from the old terminal to the new one and
 * defers focus until the dispatcher is idle. ToolStripImpl polls every 250 ms to refresh status
 * text and send keepalives, and MenuCommandHandlersImpl turns menu and shortcut actions into
 * dialogs and session calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Threading;
using SmarTTY;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Net.Sockets;
using VisualTTY;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace SmarTTY.GUI.Backend
{

	public class MainWindowController : INotifyPropertyChanged
	{
		/// <summary>
		/// The window this controller drives; window geometry, resize mode, theme dictionary and
		/// focus are all read and written through it.
		/// </summary>
		private readonly MainWindow _Window;
		/// <summary>
		/// One WinForms context menu shared by every terminal created in CreateNewTerminal; its
		/// items always act on the active session's active tab, not on the control that was
		/// clicked.
		/// </summary>
		private System.Windows.Forms.ContextMenuStrip _TerminalContextMenu;
		private Dock _SessionHeaderLocation;
		private Dock _TabHeaderLocation;
		/// <summary>
		/// One suggestion popup reused for every virtual terminal; it is re-targeted on each
		/// request and closed on tab switch or focus loss.
		/// </summary>
		private Popup _VirtualTerminalPopup;
		/// <summary>
		/// The tab that OnActiveTabChanged last activated, so the next change can undo the old
		/// terminal's active-tab state and event hook.
		/// </summary>
		private ITabContext _ActiveTab;

		public GlobalSettings Settings
		{
			get;
			private set;
		}

		public MenuCommandHandlersImpl MenuCommandHandlers { get; }

		/// <summary>
		/// Opens a shortcut entry from the virtual terminal popup: a directory becomes a new
		/// virtual-mode terminal page rooted at that path, and a file opens in an editor tab. Any
		/// exception is reported in a message box instead of propagating.
		/// </summary>
		public void HandleShortcut(VirtualTerminalPopupSummary.FileOrDirectoryInfo fdi)
		{
			try
			{
				if (fdi.IsDirectory)
					ActiveSession?.CreateNewTerminalPage(virtualMode: true, initialDirForVirtualMode: fdi.FullPath);
				else
					MenuCommandHandlers.CreateNewEditorTab(ActiveSession, fdi.FullPath);
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		/// <summary>
		/// Copies the current full-screen and minimalistic flags into the caller's preferences
		/// object; persisting them is left to the caller.
		/// </summary>
		public void ExportPreferences(CommonGUIPreferences prefs)
		{
			var k = OpenSettingsKey();
			prefs.FullScreen = FullScreenMode;
			prefs.Minimalistic = MinimalisticMode;
		}

		/// <summary>
		/// CreateSubKey opens the per-user settings key, creating it first if it does not exist
		/// yet.
		/// </summary>
		public static RegistryKey OpenSettingsKey()
		{
			return Registry.CurrentUser.CreateSubKey($@"SOFTWARE\Dravidor\SmarTTY\Settings");
		}

		/// <summary>
		/// Full screen disables resizing entirely. Minimalistic mode resizes without the grip,
		/// because the status bar that would hold it is hidden there. Otherwise the grip is shown.
		/// </summary>
		private void UpdateResizeMode()
		{
			if (FullScreenMode)
				_Window.ResizeMode = System.Windows.ResizeMode.NoResize;
			else
				_Window.ResizeMode = MenuCommandHandlers.MinimalisticMode ? ResizeMode.CanResize : ResizeMode.CanResizeWithGrip;
		}

		/// <summary>
		/// Pushes the editor colours for the current theme, the tab size and the line-number
		/// setting into one editor; used both when an editor is created and after the settings
		/// dialog is accepted.
		/// </summary>
		private void ApplyEditorSettings(VirtualTextBox edit)
		{
			var ec = Settings.Editor.GetEffectiveColors(Settings.Theme);

			edit.BackColor = ec.BackColor;
			edit.ForeColor = ec.TextColor;
			edit.LineNumbersBackgroundBrush = new System.Drawing.SolidBrush(ec.LineNumberBackground);
			edit.LineNumbersForegroundBrush = new System.Drawing.SolidBrush(ec.LineNumberForeground);
			edit.SetTabSize(Settings.Editor.TabSize);
			edit.HideLineNumbers = !Settings.Editor.ShowLineNumbers;
			edit.SetTabSize(Settings.Editor.TabSize);
		}

		public ToolStripImpl ToolStrip { get; }

		/// <summary>
		/// One port forwarder imported into every terminal this controller creates, and disposed
		/// once in Dispose.
		/// </summary>
		private TerminalPortForwarder _Worker = new TerminalPortForwarder();

		/// <summary>
		/// Steps run in dependency order: MenuCommandHandlers and ToolStrip must exist before the
		/// preference block, because the FullScreenMode setter calls UpdateResizeMode (which reads
		/// MenuCommandHandlers) and the MinimalisticMode setter writes
		/// ToolStrip.StatusBarVisibility.
		/// </summary>
		public MainWindowController(MainWindow wnd)
		{
			_Window = wnd;
			_VirtualTerminalPopup = new Popup()
			{
				Child = new System.Windows.Controls.Border() { Child = new VirtualTerminalPopup(this) },
				StaysOpen = true,
				Focusable = false
			};

			// A null result from Load falls back to a default settings object, so Settings is
			// never null afterwards.
			Settings = GlobalSettings.Load() ?? new GlobalSettings();
			MenuCommandHandlers = new MenuCommandHandlersImpl(this);
			ToolStrip = new ToolStripImpl(this, wnd.Dispatcher);
			Dispatcher = wnd.Dispatcher;
			_TerminalContextMenu = new ContextMenuStrip();
			_TerminalContextMenu.Items.Add("Copy", Properties.Resources.CopyHS, (s, e) =>
			{
				ActiveSession?.ActiveTab?.EditorControl?.Copy();
			});
			_TerminalContextMenu.Items.Add("Paste", Properties.Resources.PasteHS, (s, e) =>
			{
				ActiveSession?.ActiveTab?.EditorControl?.Paste();
			});
			_TerminalContextMenu.Items.Add("Copy All", null, (s, e) =>
			{
				CopyAll();
			});
			_TerminalContextMenu.Items.Add("New Tab", Properties.Resources.add16, (s, e) =>
			{
				ActiveSession?.CreateNewTerminalPage(false);
			});
			_TerminalContextMenu.Items.Add("Close Tab", Properties.Resources.delete16, (s, e) =>
			{
				CloseActivePage();
			});

			// The entry with no session is the placeholder tab for opening a new connection;
			// AddSession inserts real sessions in front of it so it stays last.
			AllSessions.Add(new SessionWrapper(this, null, null));

			// Saved window preferences are optional; when none exist, both modes keep their false
			// defaults and the window geometry is left untouched.
			var prefs = VisualTTY.CommonGUIPreferences.Load();
			if(prefs != null)
			{
				MinimalisticMode = prefs.Minimalistic;
				FullScreenMode = prefs.FullScreen;
			}

			ApplyGlobalVisualSettings();
		}

		public Dock SessionHeaderLocation
		{
			get
			{
				return _SessionHeaderLocation;
			}

			set
			{
				_SessionHeaderLocation = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionHeaderLocation)));
			}
		}

		public Dock TabHeaderLocation
		{
			get
			{
				return _TabHeaderLocation;
			}

			set
			{
				_TabHeaderLocation = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TabHeaderLocation)));
			}
		}

		bool _HideHeadersAnyway;

		/// <summary>
		/// The header strip is hidden while there are fewer than three entries, i.e. at most one
		/// real session plus the placeholder; for example, two connections and the placeholder give
		/// a count of 3 and show headers. Minimalistic mode can also force hiding through
		/// HideHeadersAnyway.
		/// </summary>
		public bool HideHeaders
		{
			get
			{
				return AllSessions.Count < 3 || _HideHeadersAnyway;
			}
		}
		/// <summary>
		/// Write-only; it raises the change for HideHeaders, since bindings observe the combined
		/// value and not this flag.
		/// </summary>
		public bool HideHeadersAnyway
		{
			set
			{
				_HideHeadersAnyway = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
			}
		}

		/// <summary>
		/// Any orientation value not listed falls through to Dock.Bottom.
		/// </summary>
		static Dock HeaderOrientationToDock(HeaderOrientation orient)
		{
			switch (orient)
			{
				case HeaderOrientation.Top:
					return Dock.Top;
				case HeaderOrientation.Left:
					return Dock.Left;
				case HeaderOrientation.Right:
					return Dock.Right;
				case HeaderOrientation.Bottom:
					return Dock.Bottom;
			}
			return Dock.Bottom;
		}
		private void ApplyGlobalVisualSettings()
		{
			TabHeaderLocation = HeaderOrientationToDock(Settings.TabHeaderOrientation);
			SessionHeaderLocation = HeaderOrientationToDock(Settings.SessionHeaderOrientation);
			// The theme dictionary field is passed by reference so ApplyTheme can swap out the
			// dictionary previously merged into the window.
			MainWindow.ApplyTheme(_Window, Settings.Theme, ref _Window._ThemeDictionary);
		}

		/// <summary>
		/// Only tabs that implement ICloseableElement can be closed this way; otherwise nothing
		/// happens.
		/// </summary>
		private void CloseActivePage()
		{
			var tab = ActiveSession?.ActiveTab as ICloseableElement;
			tab?.Close();
		}

		/// <summary>
		/// Selects the whole content of the active tab's editor control; returns quietly when no
		/// session, tab or editor is active.
		/// </summary>
		private void CopyAll()
		{
			var editor = ActiveSession?.ActiveTab?.EditorControl;
			if (editor == null)
				return;

			editor.SelectAll();
		}

		int _ActiveSessionIndex = 0;

		/// <summary>
		/// Selecting the placeholder entry does not open it as a session: the index is reverted
		/// later, at ContextIdle priority, to the previous index clamped into the real-session
		/// range.
		/// </summary>
		public int ActiveSessionIndex
		{
			get
			{
				return _ActiveSessionIndex;
			}
			set
			{
				// Clamp to [0, FirstPseudoPage - 1]. Example: old index 1 with the placeholder at
				// 2 gives min(1, 1) = 1; with only the placeholder present, min(old, -1) = -1 and
				// the outer max gives 0.
				var oldValue = Math.Max(Math.Min(_ActiveSessionIndex, FirstPseudoPage - 1), 0);
				_ActiveSessionIndex = value;
				var session = ActiveSession;
				if(session != null && session.Session == null)
				{
					//This means that the pseudo-button to create a new session is selected
					Dispatcher.BeginInvoke(new Action(() => ActiveSessionIndex = oldValue), DispatcherPriority.ContextIdle);
				}

				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSessionIndex)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveSession)));
				// Activating a session also activates its current tab, so focus, terminal state
				// and save-command visibility follow.
				OnActiveTabChanged(ActiveSession, ActiveSession?.ActiveTab);
				// Both this and the following call refresh transfer and status-bar data right away
				// instead of waiting for the next timer tick.
				ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics();
				ToolStrip?.RefreshAndSendKeepalives();
			}
		}

		/// <summary>
		/// Null when the index falls outside the list, e.g. -1 or an index left behind after an
		/// entry was removed.
		/// </summary>
		public SessionWrapper ActiveSession
		{
			get
			{
				if (_ActiveSessionIndex < 0 || _ActiveSessionIndex >= AllSessions.Count)
					return null;
				return AllSessions[_ActiveSessionIndex];
			}
		}

		public ObservableCollection<SessionWrapper> AllSessions { get; } = new ObservableCollection<SessionWrapper>();

		public event PropertyChangedEventHandler PropertyChanged;

		public readonly System.Windows.Threading.Dispatcher Dispatcher;

		/// <summary>
		/// Hands the dispatcher, settings and window to the X server helper so the connection can
		/// be set up from whichever thread calls this.
		/// </summary>
		internal TcpClient CreateX11Connection()
		{
			return XServerLaunchWindow.CreateX11ConnectionFromArbitraryThread(Dispatcher, Settings, _Window);
		}

		/// <summary>
		/// Index of the first entry without a session, i.e. the placeholder. FirstOrDefault returns
		/// 0 when there is none, so an empty list or a list with no placeholder both give 0.
		/// </summary>
		int FirstPseudoPage
		{
			get
			{
				return Enumerable.Range(0, AllSessions.Count).FirstOrDefault(i => AllSessions[i].Session == null);
			}
		}
		/// <summary>
		/// Inserts the new wrapper at the placeholder's index, pushing the placeholder one slot
		/// right, then makes the new session active. Example: [A, placeholder] with B added becomes
		/// [A, B, placeholder] and the active index is 1.
		/// </summary>
		internal SessionWrapper AddSession(SshConnectionWorker session, SSHConnectionSettings connectionSettings, bool createFirstPage)
		{
			var pseudoPage = FirstPseudoPage;

			var wrapper = new SessionWrapper(this, session, connectionSettings);

			if (createFirstPage)
				wrapper.CreateNewTerminalPage(false);
			// Count is taken before the insert, so this is true only when the list held just the
			// placeholder, i.e. this is the first real session.
			wrapper.ShowNewSessionTab = AllSessions.Count == 1;
			AllSessions.Insert(pseudoPage, wrapper);
			AllSessions.CollectionChanged += AllSessions_CollectionChanged;
			ActiveSessionIndex = pseudoPage;
			return wrapper;
		}

		/// <summary>
		/// Raises HideHeaders on every change because it depends on the count. With exactly one
		/// real session (count 2) that session shows its own new-session tab; once a second session
		/// exists, the header strip takes over and that tab is turned off.
		/// </summary>
		private void AllSessions_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));

			if (AllSessions.Count == 2 && AllSessions[0].Session != null)
				AllSessions[0].ShowNewSessionTab = true;
			else if (AllSessions.Count > 2 && AllSessions[0].Session != null)
				AllSessions[0].ShowNewSessionTab = false;
		}

		public void BeginInvoke(Action a)
		{
			Dispatcher.BeginInvoke(a);
		}

		/// <summary>
		/// Virtual mode builds a local SmartTerminal with no shell channel. Otherwise an "xterm"
		/// shell channel is opened on the session, switched to true colour, and the control's input
		/// and resize events are routed to it through the TerminalTag. Both kinds then get the same
		/// shared handlers, context menu, settings and font.
		/// </summary>
		public TerminalEmulatorControl2 CreateNewTerminal(SessionWrapper session, InitialCommand initialCommand, bool virtualMode, string initialDirForVirtualMode = null)
		{
			TerminalEmulatorControl2 result;
			if (virtualMode)
			{
				var trm = new SmartTerminal(ActiveSession, initialDirForVirtualMode);
				trm.Tag = new TerminalTag { Session = session };
				// Ctrl+D in a virtual terminal closes its own tab page.
				trm.CtrlDPressed += (s, e) => session.CloseTabPageForControl(trm, false);
				trm.VirtualTerminalPopupRequested += MainWindowController_VirtualTerminalPopupRequested;
				trm.FileOpenRequested += Vt_FileOpenRequested;
				result = trm;
			}
			else
			{
				var terminalEmulatorControl1 = new TerminalEmulatorControl2();
				// Throws when the wrapper has no live session; exceptions here propagate to the
				// caller.
				var channel = session.Session.OpenShellChannel(initialCommand.Command, "xterm", TerminalColorMode.Default);
				channel.SetColorMode(TerminalColorMode.TrueColor);
				terminalEmulatorControl1.HandleTerminalInput += terminalEmulatorControl1_HandleTerminalInput;
				terminalEmulatorControl1.TerminalSizeChanged += terminalEmulatorControl1_TerminalSizeChanged;
				terminalEmulatorControl1.Tag = new TerminalTag { Channel = channel, Session = session };
				// The last argument tells the session whether an initial command was supplied for
				// this channel.
				session.AttachChannelToControl(terminalEmulatorControl1, channel, initialCommand.Command != null);
				result = terminalEmulatorControl1;
			}
			result.IsActiveTab = false;
			result.MouseMove += anyctl_MouseMove;

			result.ImportWorker(_Worker);
			result.ContextMenuStrip = _TerminalContextMenu;
			result.Settings = Settings;
			result.KeyDown += ctl_KeyDown;
			result.MultiDocumentBrowser_CtrlTabPressed(anyctl_CtrlTabPressed);
			result.KeyUp += anyctl_KeyUp;
			// Echo writes the command into the local display only; it is not sent to the channel
			// here.
			if (initialCommand.Echo && !string.IsNullOrEmpty(initialCommand.Command))
				result.AppendLocalText(initialCommand.Command + "\r\n");
			result.AutoWrapLines = Settings.AutoWrapLines;
			ApplyTerminalSettings(result);
			try
			{
				// A missing name or zero size keeps the control's default font; an invalid font
				// description is swallowed for the same result.
				if (Settings.FontName != null && Settings.FontSize != 0)
					result.Font = new System.Drawing.Font(Settings.FontName, (float)Settings.FontSize);
			}
			catch { }
			return result;
		}

		/// <summary>
		/// Opens the requested file in an editor tab at the given position; a missing line or
		/// column becomes 0. Errors are shown, not thrown.
		/// </summary>
		private void Vt_FileOpenRequested(object sender, SmartTerminal.FileOpenRequest e)
		{
			try
			{
				MenuCommandHandlers.CreateNewEditorTab(ActiveSession, e.FileName, new TextLocation(e.Line ?? 0, e.Column ?? 0));
			}
			catch (Exception ex)
			{
				MessageBoxes.Exception(ex);
			}
		}

		/// <summary>
		/// Re-points the shared popup at the window with a fresh SuggestionPopupController for this
		/// request. Selecting an item closes the popup and returns focus to the active tab, and the
		/// controller is handed back through e.Callback so the terminal can drive it.
		/// </summary>
		private void MainWindowController_VirtualTerminalPopupRequested(object sender, PopupRequest e)
		{
			_VirtualTerminalPopup.Placement = PlacementMode.Custom;
			_VirtualTerminalPopup.PlacementTarget = _Window;
			var pc = new SuggestionPopupController(this, e, _VirtualTerminalPopup);
			_VirtualTerminalPopup.DataContext = pc;
			_VirtualTerminalPopup.CustomPopupPlacementCallback = new CustomPopupPlacementCallback(pc.PlacePopup);
			_VirtualTerminalPopup.IsOpen = true;
			pc.ItemSelected += (i, isEnter) =>
			{
				_VirtualTerminalPopup.IsOpen = false;
				FocusMainControlDelayed();
			};
			e.Callback = pc;
		}

		/// <summary>
		/// Copies per-terminal settings into a control; called on creation and again for every open
		/// terminal after the settings dialog is accepted.
		/// </summary>
		private void ApplyTerminalSettings(TerminalEmulatorControl2 trm)
		{
			trm.ShowUnrecognizedCharactersAsHex = Settings.ShowUnrecognizedCharactersAsHex;
			trm.LargeBlockCutoffPoint = Settings.LargeBlockCutoffPoint;
			trm.BellMode = Settings.BeepMode;
			trm.BeepFileName = Settings.BeepFileName;
			trm.CopyOnSelection = Settings.CopyOnSelection;
			// A default text colour with alpha 0 is treated as unset, and the control keeps its
			// own foreground colour.
			if (Settings.DefaultTextColor.Alpha != 0)
				trm.ForeColor = Settings.DefaultTextColor;

			// Without a palette override, the built-in PuTTY palette is used.
			if (Settings.PaletteOverride == null)
				trm.SetPalette(VisualTTY.ConsolePalette.PuTTY);
			else
				trm.SetPalette(Settings.PaletteOverride);
		}

		public event Action OnLastSessionClosed;

		/// <summary>
		/// Removes the wrapper first, so the count excludes it. When no real session is left,
		/// OnLastSessionClosed fires and the index is left alone. Otherwise the active index is
		/// corrected once the dispatcher is idle: if it now points at or past the placeholder, or
		/// below 0, it moves to the last real session. The wrapper is disposed in both cases.
		/// </summary>
		public void CloseSession (SessionWrapper session)
		{
			AllSessions.Remove(session);
			if(AllSessions.Count(s => s.Session != null) == 0)
			{
				OnLastSessionClosed?.Invoke();
			}
			else
			{
				Dispatcher.BeginInvoke(new Action(() => {
					var pp = FirstPseudoPage;
					// Example: [A, B, placeholder] with the active B closed becomes [A,
					// placeholder]; pp is 1 and the stale index 1 is at least pp, so index 0 (A)
					// is selected.
					if (ActiveSessionIndex >= pp || ActiveSessionIndex < 0)
						ActiveSessionIndex = Math.Max(0, pp - 1);
				}), DispatcherPriority.ContextIdle);
			}
			session.Dispose();
		}

		/// <summary>
		/// Releasing Ctrl ends a Ctrl+Tab cycle in the active session.
		/// </summary>
		private void anyctl_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.KeyCode == Keys.ControlKey)
				ActiveSession?.OnCtrlReleased();

		}

		private void anyctl_CtrlTabPressed(IDocker browser, bool bShift)
		{
			ActiveSession?.OnCtrlTabPressed(bShift);
		}

		/// <summary>
		/// Shortcut handler shared by all terminals: Ctrl+W closes the sender's tab page and
		/// Ctrl+Shift+T or Ctrl+Shift+N opens a new terminal page, both only when UseCtrlShortcuts
		/// is on. Alt+Enter toggles full screen whatever the settings are.
		/// </summary>
		private void ctl_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (Settings.UseCtrlShortcuts)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					var ctl = sender as TerminalEmulatorControl2;

					if (e.KeyCode == Keys.W)
						ActiveSession?.CloseTabPageForControl(ctl, false);
				}
				else if (e.Control && !e.Alt && e.Shift)
				{
					if (e.KeyCode == Keys.T || e.KeyCode == Keys.N)
						ActiveSession?.CreateNewTerminalPage(false);
				}
			}
			if (Settings.InterceptCtrlClipboardShortcuts)
			{
				// The clipboard keys are handled here only when the editor has a selection.
				// Without one, Ctrl+C/X/V reach the control's own handling (Ctrl+C interrupts the
				// shell). The cast would throw if the sender were not an EditorControl, but the
				// null-conditional test already yields false for that case.
				if((sender as TextEditor)?.HasSelectedText() == true && e.Control && !e.Alt && !e.Shift)
				{
					switch (e.KeyCode)
					{ 
						case Keys.C:
							((TextEditor)sender).Copy ();
							e.SuppressKeyPress = true;
							break;
						case Keys.X:
							((TextEditor)sender).Cut ();
							e.SuppressKeyPress = true;
							break;
						case Keys.V:
							((TextEditor)sender).Paste ();
							e.SuppressKeyPress = true;
							break;
					}
				}
			}
			if(!e.Control && e.Alt && !e.Shift && e.KeyCode == Keys.Return)
				FullScreenMode = !FullScreenMode;
		}

		/// <summary>
		/// Reports the new terminal size to the remote side over the control's shell channel; only
		/// non-virtual terminals subscribe to this.
		/// </summary>
		void terminalEmulatorControl1_TerminalSizeChanged (TerminalEmulatorControl2 sender, int newWidth, int newHeight)
		{
			var tag = sender.Tag as TerminalTag;
			tag.Channel.WindowChange(newWidth, newHeight, 0, 0);
		}

		/// <summary>
		/// Forwards the raw bytes the terminal control produced straight into the shell channel's
		/// input stream.
		/// </summary>
		void terminalEmulatorControl1_HandleTerminalInput (object sender, byte[] input, TerminalEmulatorControl2.DataEventArgs type)
		{
			var senderEx = sender as TerminalEmulatorControl2;
			var tag = senderEx.Tag as TerminalTag;
			tag.Channel.In.Write(input, 0, input.Length);
		}

		/// <summary>
		/// Runs on every mouse move over a terminal or editor. Edges within 30 pixels of the
		/// pointer decide auto-hide scrollbars (right edge for vertical, bottom edge for
		/// horizontal) and, in minimalistic mode, whether the menu and header strips are shown.
		/// </summary>
		private void anyctl_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			var edges = RectangleEdges.None;
			if (sender is System.Windows.Forms.Control fc)
				edges = NearRectangleEdges.CalculateForControl(fc, e.Location, 30);
			if(sender is TerminalEmulatorControl2 tc)
			{
				switch (Settings.VerticalScrollbarMode)
				{
					case GlobalSettings.ScrollbarMode.AlwaysVisible:
						tc.ShowScrollbarManually = true;
						break;
					case GlobalSettings.ScrollbarMode.NeverVisible:
						tc.ShowScrollbarManually = false;
						break;
					case GlobalSettings.ScrollbarMode.AutoHide:
						tc.ShowScrollbarManually = (edges & RectangleEdges.Right) != 0;
						break;
				}
				switch (Settings.HorizontalScrollbarMode)
				{
					case GlobalSettings.ScrollbarMode.AlwaysVisible:
						tc.ShowHorizontalScrollbarManually = true;
						break;
					case GlobalSettings.ScrollbarMode.NeverVisible:
						tc.ShowHorizontalScrollbarManually = false;
						break;
					case GlobalSettings.ScrollbarMode.AutoHide:
						tc.ShowHorizontalScrollbarManually = (edges & RectangleEdges.Bottom) != 0;
						break;
				}
			}

			if (MinimalisticMode)
			{
				MainMenuVisibility = BoolToVisibility((edges & RectangleEdges.Top) != 0);
				// Each header strip is shown only while the pointer is near the edge it is docked
				// to, e.g. tab headers docked left appear only near the left edge.
				HideTabHeaders = !IsNearRelatedEdge(Settings.TabHeaderOrientation, edges);
				HideHeadersAnyway = !IsNearRelatedEdge(Settings.SessionHeaderOrientation, edges);
			}
			else
			{
				MainMenuVisibility = BoolToVisibility(true);
				HideTabHeaders = false;
				HideHeadersAnyway = false;
			}
		}

		private static Visibility BoolToVisibility(bool v)
		{
			return v ? Visibility.Visible : Visibility.Collapsed;
		}

		bool _HideTabHeaders;

		/// <summary>
		/// Returns early when the value is unchanged, so the frequent calls from mouse moves only
		/// notify and update the session on real transitions.
		/// </summary>
		public bool HideTabHeaders
		{
			set
			{
				if (_HideTabHeaders == value)
					return;

				_HideTabHeaders = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideTabHeaders)));
				ActiveSession?.RaiseHideHeadersChanged();
			}
			get
			{
				return _HideTabHeaders;
			}
		}

		/// <summary>
		/// Maps a header orientation to its matching edge flag; unknown orientations count as not
		/// near.
		/// </summary>
		private bool IsNearRelatedEdge(HeaderOrientation orientation, RectangleEdges edges)
		{
			switch (orientation)
			{
				case HeaderOrientation.Top:
					return (edges & RectangleEdges.Top) != 0;
				case HeaderOrientation.Left:
					return (edges & RectangleEdges.Left) != 0;
				case HeaderOrientation.Right:
					return (edges & RectangleEdges.Right) != 0;
				case HeaderOrientation.Bottom:
					return (edges & RectangleEdges.Bottom) != 0;
				default:
					return false;
			}
		}

		Visibility _MainMenuVisibility;
		public Visibility MainMenuVisibility
		{
			set
			{
				_MainMenuVisibility = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MainMenuVisibility)));
			}
			get
			{
				return _MainMenuVisibility;
			}
		}

		public ConnectionSelectionWindow.ControllerImpl NewConnectionController
		{
			get; private set;
		}

		public Visibility DebugVisibility => Visibility.Collapsed;

		/// <summary>
		/// "Save " plus the file name of the active editor tab's file path; null when the active
		/// tab is not an editor, which also hides the save command.
		/// </summary>
		public string RemoteFileSaveHeader
		{
			get
			{
				var tab = ActiveSession?.ActiveTab as EditorTabContext;
				if (tab == null)
					return null;
				return "Save " + UnixPath.GetFileName(tab.FilePath);
			}
		}

		public Visibility SaveCommandVisibility => !string.IsNullOrEmpty(RemoteFileSaveHeader) ? Visibility.Visible : Visibility.Collapsed;

		/// <summary>
		/// Reads and writes the window's position and size together in device-independent units.
		/// </summary>
		public Rect Bounds
		{
			get
			{
				return new Rect(_Window.Left, _Window.Top, _Window.Width, _Window.Height);
			}
			set
			{
				_Window.Left = value.Left;
				_Window.Top = value.Top;
				_Window.Width = value.Width;
				_Window.Height = value.Height;
			}
		}

		bool _FullScreenMode;

		/// <summary>
		/// Entering full screen saves the current bounds, leaves the maximized state, drops the
		/// border and covers the whole screen that contains the window's top-left corner. Leaving
		/// restores the border and the saved bounds.
		/// </summary>
		public bool FullScreenMode
		{
			get
			{
				return _FullScreenMode;
			}
			set
			{
				_FullScreenMode = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FullScreenMode)));
				if(value)
				{
					_PreFullScreenRect = Bounds;
					var bounds = Screen.FromPoint(new System.Drawing.Point((int)_Window.Left, (int)_Window.Top)).Bounds;

					// The window is set to the normal state before the bounds change so the
					// explicit position and size take effect.
					_Window.WindowState = System.Windows.WindowState.Normal;
					_Window.WindowStyle = System.Windows.WindowStyle.None;

					Bounds = new Rect(bounds.Left, bounds.Top, bounds.Width, bounds.Height);
				}
				else
				{
					_Window.WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
					// The default, empty Rect has zero size, so when full screen was never
					// entered, e.g. the constructor applying a saved FullScreen of false, the
					// window geometry is not touched.
					if (_PreFullScreenRect.Width > 0 && _PreFullScreenRect.Height > 0)
						Bounds = _PreFullScreenRect;
				}
				UpdateResizeMode();
			}
		}
		bool _MinimalisticMode;

		private Rect _PreFullScreenRect;

		/// <summary>
		/// Hiding the status bar and updating the resize mode keep the window chrome in line with
		/// the mode; the menu and headers are handled on mouse moves.
		/// </summary>
		public bool MinimalisticMode
		{
			get
			{
				return _MinimalisticMode;
			}

			set
			{
				_MinimalisticMode = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));

				ToolStrip.StatusBarVisibility = BoolToVisibility(!value);
				UpdateResizeMode();
			}
		}

		bool _SuppressTerminalResizeEvents;
		/// <summary>
		/// The flag is stored here and pushed to the active terminal; OnActiveTabChanged copies it
		/// to each newly activated terminal and clears it on the one being left.
		/// </summary>
		public bool SuppressTerminalResizeEvents
		{
			get
			{
				return _SuppressTerminalResizeEvents;
			}

			set
			{
				_SuppressTerminalResizeEvents = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SuppressTerminalResizeEvents)));
				var vt = (ActiveSession?.ActiveTab as NormalTabContext)?.Terminal;
				if(vt!= null)
				{
					vt.SuppressTerminalSizeChangedEvents = value;
				}
			}
		}

		/// <summary>
		/// Creates the embedded connection list once; later calls do nothing. Only probing and sort
		/// order are taken from the saved preferences, and the list is limited to SSH connections.
		/// </summary>
		public void LoadConnectionList()
		{
			if (NewConnectionController == null)
			{
				var prefs = CommonGUIPreferences.Load() ?? new CommonGUIPreferences();
				NewConnectionController = new ConnectionSelectionWindow.ControllerImpl(Dispatcher, false, null, new CommonGUIPreferences() { ProbeConnections = prefs.ProbeConnections, SortMode = prefs.SortMode, ShownConnections = new ShownConnectionTypes() { SSH = true } }, true);
				NewConnectionController.SessionCreated += NewConnectionController_SessionCreated;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewConnectionController)));
			}
		}
		public event Action CloseNewConnectionPopup;
		/// <summary>
		/// Session creation is marshalled onto the UI thread before the session is added with a
		/// first terminal page and the popup is asked to close.
		/// </summary>
		private void NewConnectionController_SessionCreated()
		{
			BeginInvoke(() =>
			{
				AddSession(NewConnectionController.CreatedSession, NewConnectionController.SelectedSettings, createFirstPage: true);
				CloseNewConnectionPopup?.Invoke();
			});
		}
		/// <summary>
		/// Ignores changes from sessions that are not active and repeats of the current tab. The
		/// previous terminal loses its active-tab flag, resize suppression and focus hook; the new
		/// one gets them, with scrollbars starting visible only in AlwaysVisible mode. The
		/// suggestion popup is closed and focus is moved once the dispatcher is idle.
		/// </summary>
		public void OnActiveTabChanged(SessionWrapper session, ITabContext activeTab)
		{
			if (session != ActiveSession)
				return;
			if (_ActiveTab == activeTab)
				return;

			var lastTerminal = (_ActiveTab as NormalTabContext)?.Terminal;
			var currentTerminal = (activeTab as NormalTabContext)?.Terminal;

			_ActiveTab = activeTab;
			if (lastTerminal != null)
			{
				lastTerminal.IsActiveTab = false;
				lastTerminal.SuppressTerminalSizeChangedEvents = false;
				lastTerminal.LostFocus -= ActiveTerminal_LostFocus;
			}

			if (currentTerminal != null)
			{
				currentTerminal.IsActiveTab = true;
				currentTerminal.ShowScrollbarManually = Settings.VerticalScrollbarMode == GlobalSettings.ScrollbarMode.AlwaysVisible;
				currentTerminal.ShowHorizontalScrollbarManually = Settings.HorizontalScrollbarMode == GlobalSettings.ScrollbarMode.AlwaysVisible;
				currentTerminal.SuppressTerminalSizeChangedEvents = SuppressTerminalResizeEvents;
				currentTerminal.LostFocus += ActiveTerminal_LostFocus;
			}
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RemoteFileSaveHeader)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaveCommandVisibility)));
			_VirtualTerminalPopup.IsOpen = false;
			FocusMainControlDelayed(activeTab);
		}

		/// <summary>
		/// Focusing is deferred to ContextIdle so it runs after pending layout and tab switching. A
		/// null argument means the active session's current tab; with no tab there is nothing to
		/// focus.
		/// </summary>
		void FocusMainControlDelayed(ITabContext activeTab = null)
		{
			if (activeTab == null)
				activeTab = ActiveSession?.ActiveTab;
			if (activeTab == null)
				return;

			Dispatcher.BeginInvoke(new Action(() =>
			{
				if(activeTab?.Control != null)
				{
					var fe0 = System.Windows.Input.FocusManager.GetFocusedElement(_Window);
					// WPF logical focus is set on the hosting control before the tab focuses its
					// own inner control.
					System.Windows.Input.FocusManager.SetFocusedElement(_Window, activeTab.Control);
				}
				activeTab?.FocusMainControl();
				// For a SmartTerminal, keyboard focus goes to its hidden edit control; any failure
				// there is ignored.
				try
				{
					((activeTab.EditorControl as SmartTerminal))?.FocusToHiddenEditControl();
				}
				catch { }
			}), DispatcherPriority.ContextIdle);
		}

		/// <summary>
		/// Closing the popup whenever the active terminal loses focus keeps suggestions from
		/// staying open over another control.
		/// </summary>
		private void ActiveTerminal_LostFocus(object sender, EventArgs e)
		{
			_VirtualTerminalPopup.IsOpen = false;
		}

		/// <summary>
		/// Disposes only the entries that hold a session, so the placeholder is skipped; iterating
		/// over a copy keeps the loop unaffected if disposal changes the collection.
		/// </summary>
		public void Dispose()
		{
			foreach (var s in AllSessions.ToArray())
				if (s.Session != null)
					s.Dispose();
			_Worker.Dispose();
			NewConnectionController?.Dispose();
			ToolStrip?.Dispose();
		}

		/// <summary>
		/// Converts a screen point into coordinates relative to the main window.
		/// </summary>
		public Point PointFromScreen(Point point)
		{
			return _Window.PointFromScreen(point);
		}

		/// <summary>
		/// Status-bar model refreshed by a 250 ms dispatcher timer and also on demand from
		/// ActiveSessionIndex.
		/// </summary>
		public class ToolStripImpl : INotifyPropertyChanged, IDisposable
		{
			public event PropertyChangedEventHandler PropertyChanged;
			string _Status1, _Status2;
			Visibility _ProgressVisibility;
			double _Progress;

			public string Status1
			{
				get
				{
					return _Status1;
				}

				set
				{
					_Status1 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status1)));
				}
			}

			public string Status2
			{
				get
				{
					return _Status2;
				}

				set
				{
					_Status2 = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status2)));
				}
			}

			public Visibility ProgressVisibility
			{
				get
				{
					return _ProgressVisibility;
				}

				set
				{
					_ProgressVisibility = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ProgressVisibility)));
				}
			}

			private readonly MainWindowController _Controller;

			/// <summary>
			/// The timer starts enabled and calls RefreshAndSendKeepalives on each tick until
			/// Dispose turns it off.
			/// </summary>
			public ToolStripImpl(MainWindowController controller, Dispatcher dispatcher)
			{
				_Controller = controller;
				_Timer = new DispatcherTimer()
				{
					Interval = TimeSpan.FromMilliseconds(250),
					IsEnabled = true
				};
				_Timer.Tick += new EventHandler((object s, EventArgs e) => RefreshAndSendKeepalives());
			}
			private readonly DispatcherTimer _Timer;
			Visibility _StatusBarVisibility;

			public Visibility StatusBarVisibility
			{
				get
				{
					return _StatusBarVisibility;
				}

				set
				{
					_StatusBarVisibility = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusBarVisibility)));
				}
			}

			/// <summary>
			/// Rebuilds the window's context menu, shows SCP transfer status and byte counters for
			/// the active session, and sends a keepalive over every open session. Any exception is
			/// shown in Status1 rather than stopping the timer loop.
			/// </summary>
			public void RefreshAndSendKeepalives()
			{
				try
				{
					_Controller._Window.UpdateContextMenu();
					var session = _Controller.ActiveSession;
					if (session == null)
					{
						Status1 = "No active session";
						Status2 = null;
						ProgressVisibility = Visibility.Collapsed;
					}
					else
					{
						// With no SCP controller the default statistics are used, which report
						// zero transfers.
						var stats = _Controller.ActiveSession?.SCPController?.SendUpdateEventsAndGetStatistics() ?? default;
						if (stats.TotalActiveOrQueuedTransfers == 0)
						{
							Status1 = "SCP: No transfers";
							ProgressVisibility = Visibility.Collapsed;
						}
						else
						{
							ProgressVisibility = Visibility.Visible;
							if (session.TransferManager.IsPaused)
								Status1 = $"SCP: paused ({stats.TotalDone.ToMemorySizeString()}/{stats.TotalSize.ToMemorySizeString()})";
							else
							{
								Status1 = $"SCP: {stats.TotalTransfers} transfers ({stats.TotalDone.ToMemorySizeString()}/{stats.TotalSize.ToMemorySizeString()})";
								// Keeps the progress ratio finite and within range: a zero total
								// becomes 1 to avoid dividing by zero, and a done count above the
								// total resets to 0. Example: 3 MB done of 10 MB gives 0.3.
								if (stats.TotalSize == 0)
									stats.TotalSize = 1;
								if (stats.TotalDone > stats.TotalSize)
									stats.TotalDone = 0;
							}
							Progress = ((double)stats.TotalDone) / stats.TotalSize;
						}

						var pair = session.Session.GetTransferredByteCounts();
						Status2 = $"{pair.BytesSent.ToMemorySizeString()}B sent, {pair.BytesReceived.ToMemorySizeString()}B received";
						// Keepalives go to every session, not just the active one; a failure on
						// one session does not stop the others.
						foreach (var s in _Controller.AllSessions)
							try { s.Session?.SendKeepAlive(); } catch { }
					}
				}
				catch (Exception ex)
				{
					Status1 = ex.Message;
					Status2 = null;
					ProgressVisibility = Visibility.Collapsed;
				}
			}

			public double Progress
			{
				get
				{
					return _Progress;
				}

				set
				{
					_Progress = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
				}
			}

			/// <summary>
			/// Stopping the timer ends the periodic refreshes and keepalives.
			/// </summary>
			public void Dispose()
			{
				_Timer.IsEnabled = false;
			}
		}

		/// <summary>
		/// Menu and shortcut actions; each one resolves its target from the controller's active
		/// session and active tab when it runs, and most report errors through a message box.
		/// </summary>
		public class MenuCommandHandlersImpl : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			private MainWindowController _Controller;

			public MenuCommandHandlersImpl(MainWindowController mainWindowController)
			{
				_Controller = mainWindowController;
			}

			/// <summary>
			/// Whether MakeLog has started a log, so the next call stops it instead of asking for a
			/// file.
			/// </summary>
			bool _LogInProgress;

			/// <summary>
			/// Saves the active editor tab; if the active tab is not an editor, that is reported as
			/// an error.
			/// </summary>
			internal void SaveFile()
			{
				try
				{
					var editor = (_Controller.ActiveSession?.ActiveTab as EditorTabContext);
					if (editor == null)
						throw new Exception("No active editor tab");
					editor.Editor.Save();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Shows the modal connection dialog and adds a session with a first terminal page only
			/// when the dialog returned true and actually created one.
			/// </summary>
			internal void NewSession()
			{
				var winController = new ConnectionSelectionWindow(false, null);

				var shouldConnect = winController.ShowDialog();
				if (shouldConnect == true && winController.Controller.CreatedSession != null)
				{
					_Controller.AddSession(winController.Controller.CreatedSession, winController.Controller.SelectedSettings, true);
				}
			}

			internal void CloseTab()
			{
				_Controller.CloseActivePage();
			}

			/// <summary>
			/// Reads the chosen file fully, decodes it as UTF-8 and replays it into the active
			/// terminal in a separate window.
			/// </summary>
			internal void ReplayLog()
			{
				try
				{
					var tab = _Controller.ActiveSession?.ActiveTab as NormalTabContext;
					if (tab?.Terminal == null)
						throw new Exception("No active terminal");
					var fn = new System.Windows.Forms.OpenFileDialog();
					if (fn.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
						using (var fs = File.OpenRead(fn.FileName))
						{
							var data = new byte[fs.Length];
							fs.Read(data, 0, data.Length);
							new LogReplayWindow(Encoding.UTF8.GetString(data), tab.Terminal).Show();
						}
					}
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Toggles logging: when a log is running, Log(null) stops it; otherwise the chosen
			/// file starts one. Cancelling the file dialog returns before the flag flips, so the
			/// state stays unchanged.
			/// </summary>
			internal void MakeLog()
			{
				try
				{
					var tab = _Controller.ActiveSession?.ActiveTab as NormalTabContext;
					if (tab?.Terminal == null)
						throw new Exception("No active terminal");

					var fnd = new System.Windows.Forms.SaveFileDialog();
					if (_LogInProgress)
						tab.Terminal.Log(null);
					else if (fnd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
						tab.Terminal.Log(fnd.FileName);
					else return;
					_LogInProgress = !_LogInProgress;
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Picks the starting directory in order: a virtual terminal's own directory; else the
			/// last directory opened from, if the shell's current directory is the same as at that
			/// open; else the current directory, or the last download directory when that cannot be
			/// read. Example: an open from /etc/nginx while the shell sat in /home/u makes a later
			/// open from /home/u start in /etc/nginx again.
			/// </summary>
			internal void OpenFile(ITabContext tabWithCurrentDir = null)
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session is active");

					tabWithCurrentDir = tabWithCurrentDir ?? session.ActiveTab;

					var ofd = session.CreateRemoteOpenFileDialog();

					var currentDir = session.TryExtractCurrentDir(tabWithCurrentDir) ?? session.LastDownloadDir;
					if(tabWithCurrentDir is NormalTabContext tc && tc.Terminal is SmartTerminal vt)
						ofd.CurrentDirectory = vt.GetCurrentVirtualDir();
					else if(currentDir == session.CurrentDirDuringLastOpen && !string.IsNullOrEmpty(session.LastUsedOpenDir))
						ofd.CurrentDirectory = session.LastUsedOpenDir;
					else 
						ofd.CurrentDirectory = currentDir;

					var fn = ofd.OpenDialog();

					if (fn != null)
					{
						// Both values are remembered so the reuse rule above can apply on the next
						// open.
						session.LastUsedOpenDir = UnixPath.GetDirectoryName(fn);
						session.CurrentDirDuringLastOpen = currentDir;
						CreateNewEditorTab(session, fn);
					}
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// An already open tab for the same file is activated and moved to the requested
			/// location instead of opening a second copy. A new editor starts out of edit mode,
			/// shares the controller's Ctrl+Tab, Ctrl-release and mouse handlers, and gets its tab
			/// context stored in Tag, which the unsaved-change and F3 handlers read back.
			/// </summary>
			public void CreateNewEditorTab(SessionWrapper session, string fn, TextLocation initialLoc = default(TextLocation))
			{
				var existingTab = session.TryActivateEditorForFile(fn);
				if(existingTab != null)
				{
					try
					{
						// A failure while highlighting the location is ignored; the existing tab
						// stays active.
						existingTab.Editor.HighlightLine(initialLoc, FocusMode.FocusEditor);
					}
					catch { }
					return;
				}

				var editor = new VirtualTextBox(session, fn, _Controller.Settings, initialLoc, ex => MessageBoxes.Exception(ex)) { UseEditMode = false };
				editor.MultiDocumentBrowser_CtrlTabPressed(_Controller.anyctl_CtrlTabPressed);
				editor.KeyUp += _Controller.anyctl_KeyUp;
				editor.KeyDown += editor_KeyDown;
				editor.MouseMove += _Controller.anyctl_MouseMove;
				editor.UnsavedChanged += editor_UnsavedChanged;
				// On SaveRequested the page holding this editor is closed, and the session stays
				// open even if it has no pages left.
				editor.SaveRequested += (s, e) => session.CloseFirstMatchingPage(p => p.EditorControl == editor, closeSessionIfEmpty: false);
				_Controller.ApplyEditorSettings(editor);
				// Throws if the session cannot add the editor; callers such as HandleShortcut and
				// the file-open handlers catch and report it.
				editor.Tag = session.AddNewFileEditorOrThrow(editor, fn);
			}

			internal void Search()
			{
				_Controller.ActiveSession?.ActiveTab?.Searcher?.Activate();
			}

			/// <summary>
			/// Strips trailing spaces and asterisks, then adds " *" while the editor has unsaved
			/// changes. Example: "main.c *" becomes "main.c" after saving and "main.c *" again
			/// after the next edit.
			/// </summary>
			private void editor_UnsavedChanged(VirtualTextBox editor, bool newValue)
			{
				var tab = editor.Tag as EditorTabContext;
				if (tab != null)
				{
					var newTitle = tab.Title.TrimEnd(' ', '*');
					if (editor.HasUnsavedChanges())
						tab.Title = newTitle + " *";
					else
						tab.Title = newTitle;
				}
			}

			/// <summary>
			/// Editor-only shortcuts: Ctrl+S saves, Ctrl+O opens, Ctrl+W closes and Ctrl+F starts a
			/// search. F3 repeats the search, passing whether Shift was held.
			/// </summary>
			private void editor_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
			{
				if (e.Control && !e.Alt && !e.Shift)
				{
					switch (e.KeyCode)
					{
						case Keys.S:
							SaveFile();
							break;
						case Keys.O:
							OpenFile();
							break;
						case Keys.W:
							CloseTab();
							break;
						case Keys.F:
							Search();
							break;
					}
				}
				else if (!e.Control && !e.Alt && e.KeyCode == Keys.F3)
				{
					var tab = (sender as VirtualTextBox)?.Tag as EditorTabContext;
					if (tab != null)
						tab.Searcher?.Search(e.Shift);
				}
			}

			/// <summary>
			/// Setting writes the value to the settings and saves them straight away.
			/// </summary>
			public bool AutoCloseTabs
			{
				get => _Controller.Settings.AutoCloseTabs;
				set
				{
					_Controller.Settings.AutoCloseTabs = value;
					_Controller.Settings.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoCloseTabs)));
				}
			}

			internal void Copy()
			{
				_Controller.ActiveSession?.ActiveTab?.EditorControl?.Copy();
			}

			internal void Paste()
			{
				_Controller.ActiveSession?.ActiveTab?.EditorControl?.Paste();
			}

			internal void CopyAll()
			{
				_Controller.CopyAll();
			}

			internal void SCPTransfers()
			{
				_Controller.ActiveSession?.SCPController?.Show();
			}

			/// <summary>
			/// Saves the new value and pushes it to every open terminal in all sessions, so the
			/// change applies without reopening tabs.
			/// </summary>
			public bool AutoWrapLines
			{
				get => _Controller.Settings.AutoWrapLines;
				set
				{
					_Controller.Settings.AutoWrapLines = value;
					_Controller.Settings.Save();
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoWrapLines)));
					foreach(var s in _Controller.AllSessions)
					{
						foreach(var tab in s.Tabs.OfType<NormalTabContext>())
						{
							if(tab.Terminal != null)
								tab.Terminal.AutoWrapLines = value;
						}
					}
				}
			}

			/// <summary>
			/// After a confirmed choice, the directory from the dialog has its home-directory form
			/// expanded by the session, is stored as the upload default and saved, and the file is
			/// then uploaded there.
			/// </summary>
			internal void UploadFile()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var ofd = new CommonFileDialog(session.ExecuteAsyncCommand);
					ofd.InitialDirectory = _Controller.Settings.DefaultUploadDirectory;
					if (ofd.ShowDialog() != DialogResult.OK)
						return;
					_Controller.Settings.DefaultUploadDirectory = ofd.CurrentDirectory;
					var uploadDir = _Controller.Settings.DefaultUploadDirectory;
					session.ExpandHomeDirIfNeeded(ref uploadDir);
					_Controller.Settings.DefaultUploadDirectory = uploadDir;
					_Controller.Settings.Save();
					session.DoUploadFile(ofd.FileName, _Controller.Settings.DefaultUploadDirectory);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Runs only after the settings dialog is accepted: saves the settings, reapplies font,
			/// terminal and editor settings to every tab in every session, then the header
			/// placement and theme.
			/// </summary>
			internal void Settings()
			{
				var w = new GlobalSettingsWindow(_Controller.Settings) { Owner = _Controller._Window };
				var r = w.ShowDialog();

				if (r == true)
				{
					_Controller.Settings.Save();
					// If reading the configured font throws, font stays null and null is what gets
					// assigned to each terminal.
					System.Drawing.Font font = null;
					try
					{
						font = _Controller.Settings.EffectiveFont;
					}
					catch { }

					foreach (var session in _Controller.AllSessions)
					{
						foreach (var tab in session.Tabs)
						{
							if (tab is NormalTabContext ntc)
							{
								var trm = ntc.Terminal;
								trm.Font = font;
								_Controller.ApplyTerminalSettings(trm);
								trm.SettingsChanged();
								trm.UpdateContent();
							}
							else if (tab is EditorTabContext etc)
								_Controller.ApplyEditorSettings(etc.Editor);
						}
					}

					_Controller.ApplyGlobalVisualSettings();
				}
			}

			/// <summary>
			/// Opens the public-key setup dialog for the active session's connection; with no
			/// active session it does nothing.
			/// </summary>
			internal void SetupPublicKey()
			{
				var session = _Controller.ActiveSession;
				if (session == null)
					return;
				var w = new PublicKeySetupWindow(session.Session, session.Settings);
				var r = w.ShowDialog();
			}

			internal void About()
			{
				new AboutWindow().ShowDialog();
			}

			/// <summary>
			/// Opens a non-modal download window that starts in the default download directory;
			/// when it closes, Frm_FormClosed stores the directory it ended on.
			/// </summary>
			internal void DownloadDir ()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var f = new DirectoryTransferWindow(session.Session, toRemote: false);
					f.SetLocalDirectory(_Controller.Settings.DefaultDownloadDirectory);
					f.FormClosed += Frm_FormClosed;
					f.Show();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Shared close handler for both transfer directions: uploads remember the remote
			/// directory, downloads the local one, and the settings are saved either way.
			/// </summary>
			private void Frm_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
			{
				var f = (DirectoryTransferWindow)sender;
				if (f.IsUploadOperation())
					_Controller.Settings.DefaultUploadDirectory = f.GetRemoteDirectory();
				else
					_Controller.Settings.DefaultDownloadDirectory = f.GetLocalDirectory();
				_Controller.Settings.Save();
			}

			internal void UploadDir()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");
					var f = new DirectoryTransferWindow(session.Session, toRemote: true);
					f.SetRemoteDirectory(_Controller.Settings.DefaultUploadDirectory);
					f.FormClosed += Frm_FormClosed;
					f.Show();
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			/// <summary>
			/// Asks for a remote file when none is given, and asks for a local folder only when the
			/// default download directory is empty or missing. A folder chosen here is used for
			/// this download only and is not stored in the settings.
			/// </summary>
			public void QuickDownload(string fn = null)
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");


					if (fn == null)
					{
						fn = session.CreateRemoteOpenFileDialog().OpenDialog();
						if (fn == null)
							return;
					}

					var dir = _Controller.Settings.DefaultDownloadDirectory;

					if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
					{
						var dlg = new FolderBrowserDialog()
						{
							Description = "Select download directory"
						};
						if (dlg.ShowDialog() != DialogResult.OK)
							return;
						dir = dlg.SelectedPath;
					}
					DoDownloadFile(fn, dir, _Controller.Settings.OpenLocalDirAfterDownload);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}
			
			/// <summary>
			/// Opens the download dialog at the shell's current directory, or the last download
			/// directory when that is unknown. On OK it stores the chosen local directory as the
			/// new default and downloads with the open-when-done choice from the dialog.
			/// </summary>
			internal void DownloadFile()
			{
				try
				{
					var session = _Controller.ActiveSession;
					if (session == null)
						throw new Exception("No session active");

					var currentDir = session.TryExtractCurrentDir(null) ?? session.LastDownloadDir;
					var ofd = new DownloadFileDialog(session.ExecuteAsyncCommand, currentDir, isDownloadOperation: true)
					{
						InitialDirectory = _Controller.Settings.DefaultDownloadDirectory
					};
					ofd.OpenWhenDone = _Controller.Settings.OpenLocalDirAfterDownload;
					if (ofd.ShowDialog() != DialogResult.OK)
						return;
					_Controller.Settings.DefaultDownloadDirectory = ofd.CurrentDirectory;

					_Controller.Settings.Save();
					DoDownloadFile(ofd.FileName, ofd.CurrentDirectory, ofd.OpenWhenDone);
				}
				catch (Exception ex)
				{
					MessageBoxes.Exception(ex);
				}
			}

			private void DoDownloadFile(string file, string localDir, bool openWhenDone)
			{
				_Controller.ActiveSession?.DoDownloadFile(file, localDir, openWhenDone);
			}

			/// <summary>
			/// The warning is shown when minimalistic mode is switched on and stops appearing once
			/// the user ticks its box; the mode is applied before the dialog opens.
			/// </summary>
			public bool MinimalisticMode
			{
				get => _Controller.MinimalisticMode;
				set
				{
					_Controller.MinimalisticMode = value;
					if(value && _Controller.Settings.ShowMinimalisticModeWarning)
					{
						using(var f = new MinimalisticModeWarning())
						{
							f.ShowDialog();
							_Controller.Settings.ShowMinimalisticModeWarning = f.IsChecked ? false : true;
							_Controller.Settings.Save();
						}
					}
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MinimalisticMode)));
				}
			}

			public bool FullScreenMode
			{
				get => _Controller.FullScreenMode;
				set => _Controller.FullScreenMode = value;
			}
		}
	}
}
