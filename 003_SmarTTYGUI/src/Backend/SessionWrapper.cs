/*
 * Holds the UI state of one SSH connection: its settings, its connection worker, its SCP transfer
 * manager, and a tab list made of terminal and editor tabs followed by pseudo-tabs that run an
 * action when selected. When the connection closes, a SessionFixer is created. It marks the
 * session inactive, which removes the shortcut tabs, and it can reconnect. On success
 * AttachNewSession swaps in the new worker and transfer manager and tells every tab. Tab inserts
 * and removals are wrapped in _TabUpdateInProgress so that the selection changes they cause do not
 * fire pseudo-tab actions. A separate most-recently-used list drives Ctrl+Tab cycling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;

using VisualTTY;

using Control = System.Windows.Controls.Control;
using DependencyProperty = System.Windows.DependencyProperty;

namespace SmarTTY.GUI.Backend;

public class SessionWrapper : INotifyPropertyChanged, IDisposable, ICloseableElement, TerminalHost,
	VisualTTY.ISSHCommandRunner
{
	/// <summary>
	/// Creating a fixer marks the session inactive straight away. Ignore clears the session's
	/// Fixer, which disposes this fixer, but the session stays inactive.
	/// </summary>
	public class SessionFixer : IDisposable, INotifyPropertyChanged
	{
		private SessionWrapper _Session;

		private ConnectionSelectionWindow.ControllerImpl _ReconnectionController;

		public SessionFixer(SessionWrapper sessionWrapper)
		{
			_Session = sessionWrapper;
			sessionWrapper.IsInactive = true;
		}

		public string HostName => _Session.Title;

		public void Close()
		{
			_Session._Controller.CloseSession(_Session);
		}

		public void Ignore()
		{
			_Session.Fixer = null;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public ConnectionSelectionWindow.ControllerImpl Reconnector => _ReconnectionController;

		public void Reconnect()
		{
			// The reconnection controller is created on the first attempt only and is reused for
			// later attempts. Raising the Reconnector notification lets the UI bind to it once it
			// exists.
			if (_ReconnectionController == null)
			{
				_ReconnectionController = new ConnectionSelectionWindow.ControllerImpl(
					_Session._Controller.Dispatcher, false, null,
					new CommonGUIPreferences { ProbeConnections = false }, true);

				_ReconnectionController.SessionCreated += _MainController_SessionCreated;
			}

			_ReconnectionController.BeginSSHConnection(_Session.Settings);
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Reconnector)));
		}

		private void _MainController_SessionCreated()
		{
			if (_ReconnectionController?.CreatedSession != null)
			{
				// The new session is attached through the controller's BeginInvoke. Clearing Fixer
				// afterwards disposes this fixer, and with it the reconnection controller.
				_Session._Controller.BeginInvoke(new Action(() =>
				{
					_Session.AttachNewSession(_ReconnectionController.CreatedSession);
					_Session.Fixer = null;
				}));
			}
		}

		public void Dispose()
		{
			_ReconnectionController?.Dispose();
		}
	}

	private readonly MainWindowController _Controller;

	public SSHConnectionSettings Settings;
	private int _ActiveTabIndex;

	/// <summary>
	/// Incremented before any operation with tabs count, to avoid incidental ActiveTab switching
	/// </summary>
	int _TabUpdateInProgress = 0;

	public string Title => Settings?.HostName;

	public string TitleWithStatus
	{
		get
		{
			var val = Title;

			if (IsInactive)
				val += " [inactive]";

			return val;
		}
	}

	public IconType Icon => Session == null ? IconType.Add : IconType.Terminal;

	public SCPController SCPController { get; }

	public SshConnectionWorker Session { get; private set; }

	public scp.TransferManager TransferManager { get; private set; }

	public ObservableCollection<ITabContext> Tabs { get; } = new ObservableCollection<ITabContext>();

	/// <summary>
	/// Holds only real tabs, never pseudo-tabs, with the most recently used one at index 0.
	/// Ctrl+Tab cycles through this list.
	/// </summary>
	private List<ITabContext> _PagesInLastUsedOrder = new List<ITabContext>();

	private PseudoTabContext[] _NewTabShortcuts;

	public SessionWrapper(MainWindowController controllerImpl, SshConnectionWorker session,
		SSHConnectionSettings connectionSettings)
	{
		SCPController = new SCPController(this);

		_Controller = controllerImpl;
		// AttachNewSession runs here, before the shortcuts exist. This works because _IsInactive
		// starts false, so its IsInactive = false returns early and never touches the still-null
		// _NewTabShortcuts.
		if (session is not null)
		{
			AttachNewSession(session);
		}
		Settings = connectionSettings;

		Tabs.CollectionChanged += Tabs_CollectionChanged;

		// These shortcuts are appended after every real tab and always sit at the end, which is
		// what FirstPseudoPage relies on to find where new tabs go.
		_NewTabShortcuts = new PseudoTabContext[]
		{
			new PseudoTabContext()
			{
				Icon = IconType.Add,
				ActivationHandler = _ => CreateNewTerminalPage(),
				ToolTip = "Open another terminal tab within session",
			},
			new PseudoTabContext()
			{
				Icon = IconType.AddVirtual,
				ActivationHandler = _ => CreateNewTerminalPage(true),
				ToolTip = "Open another Smart Terminal tab",
			},
			new PseudoTabContext()
			{
				Icon = IconType.Open,
				ActivationHandler = t => _Controller.MenuCommandHandlers.OpenFile(t),
				ToolTip = "Edit a file on the remote machine",
			}
		};

		foreach (var i in _NewTabShortcuts)
			Tabs.Add(i);
	}

	private void AttachNewSession(SshConnectionWorker session)
	{
		// Passing the same worker again does nothing. Otherwise the old worker and transfer
		// manager are disposed and replaced, and a closed-connection handler is hooked up that
		// creates a fixer through the controller's BeginInvoke.
		if (Session == session)
			return;

		Session?.Dispose();

		Session = session;

		TransferManager?.Dispose();
		TransferManager = new scp.TransferManager { Session = session, OverwriteConfirmation = MessageBoxes.AskWarn };

		Session.X11ConnectionCreationHandler = _Controller.CreateX11Connection;
		Session.SessionClosed += (s, e) =>
		{
			_Controller.BeginInvoke(new Action(() =>
			{
				Fixer = new SessionFixer(this);
			}));
		};

		// Notify children of reconnection
		foreach (var tab in Tabs)
			tab.OnSessionReconnected(session);

		// The analyzer is rebuilt only if one already exists, and under the same lock
		// ProvideAnalyzer uses, so that it is bound to the new worker.
		if (_Analyzer != null)
		{
			lock (_Sync)
				_Analyzer = new ShellQuoting(this, session);
		}

		IsInactive = false;
	}

	private bool _IsInactive;

	public bool IsInactive
	{
		get => _IsInactive;
		set
		{
			if (_IsInactive == value)
				return;

			_IsInactive = value;

			// if value == true, remove shortcuts from tabs
			// if value == false, add shortcuts to tabs
			if (!value)
			{
				foreach (var i in _NewTabShortcuts)
					Tabs.Add(i);
			}
			else
			{
				foreach (var i in _NewTabShortcuts)
					Tabs.Remove(i);
			}

			// Update child tabs
			foreach (var tab in Tabs)
				tab.OnSessionInactiveChanged(value);

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInactive)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TitleWithStatus)));
		}
	}

	public event PropertyChangedEventHandler PropertyChanged;

	public bool HideHeaders => this._Controller.HideTabHeaders;

	public void RaiseHideHeadersChanged()
	{
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HideHeaders)));
	}

	public int ActiveTabIndex
	{
		get
		{
			return _ActiveTabIndex;
		}
		set
		{
			// The previous tab is captured before the index changes so that a selected
			// pseudo-tab's handler receives it. That handler runs only when no tab insert or
			// removal is in progress. The value is not range-checked, and ActiveTab returns null
			// when it is out of range.
			ITabContext lastTab = null;
			if (_ActiveTabIndex >= 0 && _ActiveTabIndex < Tabs.Count)
				lastTab = Tabs[_ActiveTabIndex];

			_ActiveTabIndex = value;

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTabIndex)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveTab)));

			if (_TabUpdateInProgress == 0)
				(ActiveTab as PseudoTabContext)?.ActivationHandler?.Invoke(lastTab);

			_Controller.OnActiveTabChanged(this, ActiveTab);
		}
	}

	public ITabContext ActiveTab
	{
		get
		{
			if (_ActiveTabIndex < 0 || _ActiveTabIndex >= Tabs.Count)
				return null;

			return Tabs[_ActiveTabIndex];
		}
	}

	public void AttachChannelToControl(TerminalEmulatorControl2 ctl, SSH.Channel chn, bool isAutoLaunchedCommand)
	{
		// The same decoder instance is reused for every chunk on this channel. Each chunk goes to
		// the control twice: once as decoded text for capture and once as raw bytes for the
		// emulator.
		var reader = new Utf8Decoder();
		chn.StdoutHandler = (s, d, o, l, i) => AppendText(ctl, reader.Decode(d, o, l), d, o, l);

		// Tabs for commands that were launched automatically ask before closing. Other tabs close
		// on exit only when AutoCloseTabs is on.
		if (isAutoLaunchedCommand)
		{
			chn.ExitStatusHandler = s => _Controller.BeginInvoke(new Action(() =>
			{
				if (MessageBoxes.Ask("The command has exited. Close tab?"))
				{
					CloseTabPageForControl(ctl);
				}
			}));
		}
		else
		{
			chn.ExitStatusHandler = s => _Controller.BeginInvoke(new Action(() => CloseTabPageForControl(ctl, true)));
		}

		chn.ExchangeStreamsOnChannel(true);

		// handling window size change manually (ie. after channel is available)
		chn.ResizeTerminal(ctl.GetSizeInChars().Width, ctl.GetSizeInChars().Height, 0, 0);
	}

	public EditorTabContext TryActivateEditorForFile(string fn)
	{
		// The name is passed through NormalizeRemotePath before it is compared with each editor
		// tab's FilePath. The first matching tab is selected.
		fn = fn.NormalizeRemotePath();

		for (int i = 0; i < Tabs.Count; i++)
		{
			var tab = Tabs[i];
			if (tab is EditorTabContext editTab && editTab.FilePath == fn)
			{
				ActiveTabIndex = i;
				return editTab;
			}
		}

		return null;
	}

	private void AppendText(TerminalEmulatorControl2 ctl, string text, byte[] data, int offset, int length)
	{
		// Exceptions from the control are swallowed so that a failing control does not break the
		// channel's stdout handler.
		try
		{
			ctl.AppendCaptureText(text);
			ctl.FeedData(data, offset, length);
		}
		catch
		{
			// ignored
		}
	}

	public void ExpandHomeDirIfNeeded(ref string dir)
	{
		// Only an exact "~" is expanded. It runs pwd in a new command channel and takes the first
		// line of output.
		if (dir == "~")
		{
			try
			{
				using (var chn = Session.RunCommand("pwd"))
				using (var reader = new StreamReader(chn.Stdout))
				{
					dir = reader.ReadLine();
				}
			}
			catch
			{
				// no handling - if error happens, dir won't be updated and original path will be used
			}
		}
	}

	public void DoUploadFile(string file, string remoteDir)
	{
		LastDownloadDir = file.FullNameToPath();
		var localFileName = Path.GetFileName(file);
		// Trailing slashes are trimmed so the separator is not doubled. For example, remoteDir
		// "/home/u/" with local file "b.txt" gives "/home/u/b.txt".
		var remoteName = remoteDir.TrimEnd('/') + '/' + localFileName;

		var ctx = TransferManager.AddUploadRequest(file, remoteName, null, true);
		// When the transfer manager returns no context, no row is added to the transfers panel.
		if (ctx is null)
			return;

		SCPController.AddTransfer(ctx);
	}

	public void ExecuteAsyncCommand(string command, string args, ref ILogSession job)
	{
		// The command and its arguments are joined with a single space. If no channel comes back,
		// job is left unchanged.
		var chn = Session.RunCommand(command + ' ' + args);
		if (chn != null)
			job = new SSHAsyncJob(chn);
	}

	public void CloseTabPageForControl(TerminalEmulatorControl2 ctl, bool autoInvoked = false)
	{
		// Automatic closes are skipped unless AutoCloseTabs is on. A manual close may also close
		// the whole session if it removes the last real tab.
		if (autoInvoked && !_Controller.Settings.AutoCloseTabs)
			return;

		CloseFirstMatchingPage(tab => (tab as NormalTabContext)?.Terminal == ctl, true);
	}

	public void UploadFiles(string[] files)
	{
		// The expanded default directory is stored back into the settings, so later uploads do not
		// need to run pwd again. A directory read from the current terminal takes priority.
		string defaultDir = _Controller.Settings.DefaultUploadDirectory;
		ExpandHomeDirIfNeeded(ref defaultDir);
		_Controller.Settings.DefaultUploadDirectory = defaultDir;

		string remoteDir = TryExtractCurrentDir() ?? _Controller.Settings.DefaultUploadDirectory;

		foreach (var file in files)
			DoUploadFile(file, remoteDir);
	}

	public string TryExtractCurrentDir(ITabContext activeTab = null)
	{
		var ctl = ((activeTab ?? ActiveTab) as NormalTabContext)?.Terminal;

		if (ctl == null)
			return null;

		return RemoteDirHelper.TryGetCurrentDir(ctl, Session, ref _CachedHomeDir);
	}

	public SessionFixer Fixer
	{
		get => _Fixer;
		set
		{
			// Replacing the fixer disposes the previous one. Assigning null disposes the current
			// one.
			_Fixer?.Dispose();
			_Fixer = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Fixer)));
		}
	}

	private SessionFixer _Fixer;

	private void Tabs_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
	{
		switch (e.Action)
		{
			case NotifyCollectionChangedAction.Add:
				// New real tabs go to the front of the most-recently-used list, and pseudo-tabs
				// are left out. Actions other than Add and Remove are ignored.
				foreach (var tab in e.NewItems.OfType<ITabContext>().Where(i => !(i is PseudoTabContext)))
					_PagesInLastUsedOrder.Insert(0, tab);
				break;

			case NotifyCollectionChangedAction.Remove:
				foreach (var tab in e.OldItems.OfType<ITabContext>())
					_PagesInLastUsedOrder.Remove(tab);
				break;
		}
	}

	internal RemoteOpenFileDialog CreateRemoteOpenFileDialog()
	{
		string currentDir = TryExtractCurrentDir() ?? LastDownloadDir;

		var dialog = new RemoteOpenFileDialog();
		dialog.SetInitialDir(currentDir);
		dialog.SetAsyncCommandHandler(ExecuteAsyncCommand);
		return dialog;
	}

	/// <summary>
	/// Counts the real tabs at the start of the list, which gives the index of the first
	/// pseudo-tab, or Tabs.Count if there is none. For example, with [terminal, editor, add,
	/// add-virtual, open] it gives 2.
	/// </summary>
	int FirstPseudoPage => Tabs.TakeWhile(t => !(t is PseudoTabContext)).Count();

	/// <summary>
	/// Gets or sets whether last element on Tabs list should be the 'connect new session' placeholder
	/// </summary>
	public bool ShowNewSessionTab
	{
		get => _ShowNewSessionTab;
		set
		{
			// Turning this on appends the placeholder at the end of the tab list. Turning it off
			// removes the first such placeholder without closing the session.
			if (_ShowNewSessionTab == value)
				return;

			_ShowNewSessionTab = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowNewSessionTab)));

			if (value)
			{
				Tabs.Add(new PseudoTabContext()
				{
					IsNewSessionShortcut = true,
					Icon = IconType.New,
					ToolTip = "Connect to another target",
				});
			}
			else
			{
				CloseFirstMatchingPage(p => (p as PseudoTabContext)?.IsNewSessionShortcut == true, false);
			}
		}
	}

	private bool _ShowNewSessionTab;

	public string TitleWithUserName => Settings?.UserName + "@" + Settings?.HostName;

	public VirtualTerminalSettings VTSettings => _Controller.Settings.VirtualTerminal;

	public bool IsRoot => Settings.UserName == "root";

	public void CreateNewTerminalPage(bool virtualMode = false, InitialCommand command = default, string initialDirForVirtualMode = null)
	{
		// Load new control
		try
		{
			// The counter is raised so that selecting the new tab does not fire a pseudo-tab
			// action. Errors are shown in a message box, and the counter is always lowered in
			// finally.
			_TabUpdateInProgress++;

			var c = _Controller.CreateNewTerminal(this, command, virtualMode, initialDirForVirtualMode);

			var newCtx = new NormalTabContext(this, c);

			// find place for new tab context
			var insertIndex = FirstPseudoPage;

			// insert new tab context as last non-pseudo tab
			Tabs.Insert(insertIndex, newCtx);

			// select tab
			ActiveTabIndex = insertIndex;
		}
		catch (Exception ex)
		{
			MessageBoxes.Exception(ex);
		}
		finally
		{
			_TabUpdateInProgress--;
		}
	}

	public EditorTabContext AddNewFileEditorOrThrow(VirtualTextBox editor, string filePath)
	{
		// Works the same way as CreateNewTerminalPage, except that exceptions reach the caller.
		try
		{
			_TabUpdateInProgress++;

			var newCtx = new EditorTabContext(this, editor, filePath);

			// find place for new tab context
			var insertIndex = FirstPseudoPage;

			// insert new tab context as last non-pseudo tab
			Tabs.Insert(insertIndex, newCtx);

			// select tab
			ActiveTabIndex = insertIndex;

			return newCtx;
		}
		finally
		{
			_TabUpdateInProgress--;
		}
	}

	public void DoDownloadFile(string file, string localDir, bool openWhenDone)
	{
		LastDownloadDir = file.FullNameToPath();
		var remoteFileName = Path.GetFileName(file);
		// Builds the local path from the remote file name. For example, "/var/log/syslog" with
		// localDir "C:\tmp" gives "C:\tmp\syslog". If a file already exists there and the user
		// declines to overwrite it, nothing is queued.
		var fileNameForSaving = Path.Combine(localDir, remoteFileName);

		if (File.Exists(fileNameForSaving) &&
			 !MessageBoxes.AskWarn($"{fileNameForSaving} already exists. Overwrite it?"))
		{
			return;
		}

		var ctx = TransferManager.AddDownloadRequest(file, fileNameForSaving, null, openWhenDone);
		if (ctx is null)
			return;

		SCPController.AddTransfer(ctx);
	}

	public string LastUsedOpenDir;
	public string CurrentDirDuringLastOpen;
	public string LastDownloadDir;

	private string _CachedHomeDir;

	public void CloseFirstMatchingPage(Predicate<ITabContext> pred, bool closeSessionIfEmpty)
	{
		for (int i = 0; i < Tabs.Count; i++)
		{
			var tab = Tabs[i];
			if (pred(tab))
			{
				// If the tab being closed is the active one, the selection first moves one tab to
				// the left, with 0 as the floor.
				if (ActiveTabIndex == i)
				{
					ActiveTabIndex = Math.Max(0, ActiveTabIndex - 1);
				}

				try
				{
					_TabUpdateInProgress++;

					// The removal is done inside the counter so that the selection changes it
					// causes do not fire pseudo-tab actions.
					Tabs.RemoveAt(i);
				}
				finally
				{
					_TabUpdateInProgress--;
				}

				// Only the first matching tab is removed and disposed.
				tab.Dispose();
				break;
			}
		}

		// The session is closed when no real tabs remain, for example after its last terminal tab
		// is closed.
		if (closeSessionIfEmpty && FirstPseudoPage == 0)
			_Controller.CloseSession(this);
	}

	public void Dispose()
	{
		Session?.Dispose();
		TransferManager?.Dispose();
	}

	private bool m_bCtrlTabActive;
	private int m_CtrlTabScrollIndex;

	/// <summary>
	/// Moves through the most-recently-used list, wrapping at both ends. The first press moves from
	/// index 0 to 1, which selects the previously used tab. Shift moves backwards.
	/// </summary>
	internal void OnCtrlTabPressed(bool bShift)
	{
		if (_PagesInLastUsedOrder.Count == 0)
			return;

		if (!bShift)
		{
			if (++m_CtrlTabScrollIndex >= _PagesInLastUsedOrder.Count)
				m_CtrlTabScrollIndex = 0;
		}
		else
		{
			if (--m_CtrlTabScrollIndex < 0)
				m_CtrlTabScrollIndex = _PagesInLastUsedOrder.Count - 1;
		}

		m_bCtrlTabActive = true;

		int newActiveIndex = Tabs.IndexOf(_PagesInLastUsedOrder[m_CtrlTabScrollIndex]);
		if (newActiveIndex != -1)
			ActiveTabIndex = newActiveIndex;
	}

	internal void OnCtrlReleased()
	{
		if (!m_bCtrlTabActive)
			return;

		// When Ctrl is released, the chosen tab moves to the front of the list. For example, [A,
		// B, C] with C chosen at index 2 becomes [C, A, B], so the next Ctrl+Tab returns to A.
		if (_PagesInLastUsedOrder.Count > 0 &&
			m_CtrlTabScrollIndex >= 0 &&
			m_CtrlTabScrollIndex < _PagesInLastUsedOrder.Count)
		{
			var selected = _PagesInLastUsedOrder[m_CtrlTabScrollIndex];
			_PagesInLastUsedOrder.RemoveAt(m_CtrlTabScrollIndex);
			_PagesInLastUsedOrder.Insert(0, selected);
		}

		m_CtrlTabScrollIndex = 0;
		m_bCtrlTabActive = false;
	}

	public void Close()
	{
		_Controller.CloseSession(this);
		_Analyzer?.Dispose();
	}

	private readonly object _Sync = new object();
	private ShellQuoting _Analyzer;

	/// <summary>
	/// Creates the analyzer lazily under the lock that AttachNewSession also uses, so the two
	/// cannot interleave.
	/// </summary>
	public ShellQuoting ProvideAnalyzer()
	{
		lock (_Sync)
		{
			if (_Analyzer == null)
				_Analyzer = new ShellQuoting(this, Session);
		}

		return _Analyzer;
	}

	public string[] RunCommand(string command)
	{
		// Returns null when RunCmd returns null.
		return Session.RunCmd(command, true, null)?.ToArray();
	}

	public SetenvSyntaxType SetenvSyntax => Session.SetenvSyntax;
}
