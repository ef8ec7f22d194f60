/*
 * A WPF tool window shows a live GDB (or LLDB) console for the current debug session and lets the
 * user type commands into it. Output lines from the debugger arrive on worker threads and pass
 * through DoHandleGDBLineFromWorkerThread, which unpacks quoted MI payloads before appending them
 * to the console view. Typed commands go from fastGDBConsole1_LineSent into a queued worker
 * thread, which runs them against the session and captures any breakpoints they create.
 * SetSessionWrapperFromGUIThread must run on the GUI thread: it swaps the shared _SessionWrapper
 * and rebuilds the bound helper objects (settings wrapper, driver controller, command completer,
 * toolbar items). A background thread started by the constructor checks for an update notice, and
 * nested helper classes serve the search popup, driver load and unload commands, and command
 * completion.
 */
using Dravidor;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex;
using VelmeNex.WPF.SmartTextEditors;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.GUI;
using VisualGDB;
using VisualGDB.Backend;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Threading;
using System.Net;
using System.Diagnostics;
using System.IO;
using VelmeNex.WPF;
using System.Reflection;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for GDBSessionToolControl.xaml
	/// </summary>
	public partial class GDBSessionToolControl : UserControl, INotifyPropertyChanged, IWpfToolWindow, IWpfToolWindowWithFontCallbacks
	{

		/// <summary>
		/// Raised on whatever thread changes a bound property; every setter below raises it for its
		/// own name so the XAML bindings refresh.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised whenever a session is attached or detached, so the host can retitle the window
		/// for the debugger in use.
		/// </summary>
		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		/// <summary>
		/// Current session, or null when the window is detached; methods that run on other threads
		/// copy it into a local first because it can be cleared from the GUI thread at any moment.
		/// </summary>
		DebugSession _SessionWrapper;
		/// <summary>
		/// Exists only between the Loaded and Unloaded events; user commands are queued on it so
		/// they never block the GUI thread.
		/// </summary>
		VisualWorkerThread _EventSendingThread;
		DriverSession _DriverSession;
		/// <summary>
		/// Toolbar items added for the current session; they are kept here so exactly these items
		/// can be removed again when the session changes or ends.
		/// </summary>
		List<object> _DynamicToolbarContents = new List<object>();

		/// <summary>
		/// Posts the action to this control's dispatcher and returns at once without waiting for it
		/// to run.
		/// </summary>
		private void BeginInvoke(ThreadStart action)
		{
			this.Dispatcher.BeginInvoke(action);
		}

		/// <summary>
		/// Attaches a session to the window, or detaches it when given null, and rebuilds every
		/// binding that depends on it.
		/// </summary>
		internal void SetSessionWrapperFromGUIThread(DebugSession wrapper)
		{
			_SessionWrapper = wrapper;

			// The completer is published as a XAML resource, so with no session the command box
			// offers no completions.
			this.Resources["GDBSessionCommandCompleter"] = wrapper == null ? null : new GDBCommandCompleter(wrapper);

			var session = wrapper?.Debugger;

			// The title depends on the debugger's version tag: a tagged version gives the LLDB
			// title, and anything else, including having no session, gives the GDB title.
			var title = session != null && session.Version.IsTagged ? "LLDB Session" : "GDB Session";
			TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = title });

			bool hasSession = session != null;
			_DriverSession = session as DriverSession;

			// The registration button is shown only while unlicensed, and the settings file path
			// is taken from the project when it has saved settings.
			if (hasSession)
			{
				EKVisibility = LicenseManager2.Instance.IsLicensed ? Visibility.Collapsed : Visibility.Visible;
				SettingsFileText = wrapper.Project?.ProjectSettings2?.SavedFileName;
			}
			else
			{
				// On detach the session-specific toolbar items are removed; any failure is
				// ignored, so detaching never throws.
				try
				{
					foreach (var i in _DynamicToolbarContents)
						mainToolBar.Items.Remove(i);
					_DynamicToolbarContents.Clear();
				}
				catch { }
			}

			// The load, unload and reload commands appear only for driver sessions that report
			// lifetime control; in every other case the binding is cleared.
			if (_DriverSession?.SupportsDriverLifetimeControl == true)
				DriverController = new DriverControllerObject(this.Dispatcher, _DriverSession);
			else
				DriverController = null;

			// A wrapper is built even for a null session so the bindings always have a source; its
			// getters return false or Collapsed in that case.
			this.SessionSettings = new SessionSettingsWrapper(wrapper);
			if (wrapper != null)
				CreateDynamicToolbarButtons(wrapper);
		}

		public string SettingsFileText
		{
			get;
			set;
		}

		/// <summary>
		/// Wires load and search events, reads the host's major version for the update query,
		/// listens for debug tips, and starts the update check on its own thread.
		/// </summary>
		public GDBSessionToolControl()
		{
			InitializeComponent();
			this.Loaded += GDBSessionToolControl_Loaded;
			this.Unloaded += GDBSessionToolControl_Unloaded;

			this.SearchState = new SearchStateObject();
			SearchState.PropertyChanged += SearchState_PropertyChanged;

			// If the host version cannot be read, _VSVersion stays null and the update query
			// simply carries an empty value.
			try
			{
				_VSVersion = HostHelpers.AppServices.Major2 + ".0";
			}
			catch { }

			var dbg = HostHelpers.AppServices.ProjectRegistry.DebugContext.TipSource;
			if (dbg != null)
				dbg.OnDebugTipReceived += t => DebugTip = t;
			// The update check runs on a separate thread so a slow or failing network request
			// cannot hold up the window.
			new Thread(UpdateThreadBody).Start();
		}

		/// <summary>
		/// Any change to the search popup re-applies the console filter; turning search off clears
		/// the highlighting by passing null text.
		/// </summary>
		private void SearchState_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (SearchState?.Enabled != true)
				fastGDBConsole1.SetSearchedText(null, false, false);
			else
				fastGDBConsole1.SetSearchedText(SearchState.Text, SearchState.CaseInsensitive, SearchState.ShowMatchesOnly);
		}

		private void resetContent_Click(object sender, RoutedEventArgs e)
		{
			ResetContentFromWorkerThread();
		}
		/// <summary>
		/// Identity token passed with commands the window sends itself;
		/// DoHandleGDBLineFromWorkerThread compares each line's tag against it to set the
		/// explicit-command flag.
		/// </summary>
		object _UserCommandCookie = new object();

		public void ResetContentFromWorkerThread()
		{
			fastGDBConsole1.ResetContentFromWorkerThread();
		}

		/// <summary>
		/// Handles the line received from GDB.
		/// Note that it runs in the GDB listener thread (i.e. it transitions to the GUI thread as needed).
		/// </summary>
		internal void HandleGDBLineFromWorkerThread(TokenKind type, ToggleState direction, string line, object tag, DateTime timestamp)
		{
			DoHandleGDBLineFromWorkerThread(type, direction, line, tag, _UserCommandCookie, fastGDBConsole1, timestamp);
		}

		/// <summary>
		/// Turns one raw debugger line into one or more console entries: the raw text is always
		/// kept, and the decoded text becomes the display detail. Example: `~"a\nb\n"` is parsed to
		/// "a\nb", split into ["a","b"], and appended as a header line with no detail followed by
		/// two detail-only lines. A single-line payload is appended as one entry with that line as
		/// its detail.
		/// </summary>
		internal static void DoHandleGDBLineFromWorkerThread(TokenKind type, ToggleState direction, string line, object tag, object cookie, ConsoleView consoleControl, DateTime timestamp)
		{
			// Stays null when the line has no quoted payload or fails to parse; the raw line is
			// then shown as it is.
			List<string> details = null;
			bool setToNull = false;
			// For these kinds, only console-stream (~) and log-stream (@) records wrapped in
			// quotes are decoded. Index 1 keeps the opening quote that ParseCString expects, and
			// leading and trailing newlines are trimmed so they add no blank detail lines.
			if (type == TokenKind.String || type == TokenKind.Operator)
			{
				if ((line.StartsWith(@"~""") || line.StartsWith(@"@""")) && line.EndsWith(@""""))
				{
					try
					{
						details = new List<string>();
						string content = SizeFormatter.ParseCString(line.Substring(1)).Trim('\n');
						for (int i = 0; i < content.Split('\n').Length; i++)
							details.Add(content.Split('\n')[i].Trim('\r'));
					}
					catch
					{
						details = null;
					}
				}
			}
			else if (type == TokenKind.Number)
			{
				// Error results have the form ^error,msg="..."; taking prefix.Length - 1 starts
				// the parse at the opening quote of the message.
				string prefix = @"^error,msg=""";
				if (line.StartsWith(prefix) && line.EndsWith(@""""))
				{
					try
					{
						details = new List<string>();
						//We need to keep the opening double quote, as the C string parser requires it.
						string content = SizeFormatter.ParseCString(line.Substring(prefix.Length - 1)).Trim('\n');
						for (int i = 0; i < content.Split('\n').Length; i++)
							details.Add(content.Split('\n')[i].Trim('\r'));
						// The error kind is used only when the tag is GdbSession.TokenContext;
						// every other error line is shown as a literal.
						if (tag == GdbSession.TokenContext)
							type = TokenKind.Error;
						else
							type = TokenKind.Literal;
					}
					catch
					{
						details = null;
					}
				}
				else if (line == @"^done")
				{
					// A bare ^done is replaced by a single "OK" detail, so it always takes the
					// single-detail branch below.
					type = TokenKind.Invalid;
					details = new List<string>();
					details.Add("OK");
				}
			}
			else if (type == TokenKind.Newline && line == @"000-data-evaluate-expression 0")
			{
				// This exact request is still appended, but with a null detail.
				setToNull = true;
			}

			// True whenever the tag differs from the cookie, including a null tag such as the one
			// used for license notes.
			bool isExplicitUserCommand = tag != cookie;

			// Single detail: one entry. No details: the raw line itself is used as the detail
			// unless setToNull is set. Several details: one header entry with a null detail, then
			// one entry per detail with a null raw line.
			if (details != null && details.Count == 1)
				consoleControl.AppendLineFromWorkerThread(type, direction, line, details[0], isExplicitUserCommand, timestamp);
			else if (details == null)
				consoleControl.AppendLineFromWorkerThread(type, direction, line, setToNull ? null : line, isExplicitUserCommand, timestamp);
			else
			{
				consoleControl.AppendLineFromWorkerThread(type, direction, line, null, isExplicitUserCommand, timestamp);
				foreach (var detail in details)
					consoleControl.AppendLineFromWorkerThread(type, direction, null, detail, isExplicitUserCommand, timestamp);
			}
		}

		/// <summary>
		/// Replaces the toolbar items that come from the session's virtual-thread evaluator; when
		/// the debugger has none, the old items are removed and nothing new is added.
		/// </summary>
		private void CreateDynamicToolbarButtons(DebugSession wrapper)
		{
			try
			{
				var eis = wrapper?.Debugger?.VirtualThreads as VirtualThreadEvaluator;

				foreach (var i in _DynamicToolbarContents)
					mainToolBar.Items.Remove(i);
				_DynamicToolbarContents.Clear();
				IEnumerable<FrameworkElement> customToolbarButtons = eis?.CreateToolbarItems(wrapper);
				// EnsureNotNull lets a null item list from a missing evaluator pass as empty, so
				// only the removal above takes effect.
				foreach (var db in customToolbarButtons.EnsureNotNull())
				{
					try
					{
						// Only items without their own style get the host's tool-button look; if
						// styling fails the item is still added.
						if (db is Button && ((Button)db).Style == null)
							((Button)db).Style = (Style)Resources["VsToolButtonStyle"];
						else if (db is ToggleButton && ((ToggleButton)db).Style == null)
							((ToggleButton)db).Style = (Style)Resources["VsToggleToolButtonStyle"];
					}
					catch
					{
					}
					mainToolBar.Items.Add(db);
					_DynamicToolbarContents.Add(db);
				}
			}
			catch
			{
			}
		}

		public List<GDBConsoleTextBox.GDBLine> ExportContents()
		{
			return fastGDBConsole1.ExportContents();
		}

		/// <summary>
		/// The worker thread is created again on each Loaded event, because Unloaded disposes it.
		/// </summary>
		private void GDBSessionToolControl_Loaded(object sender, RoutedEventArgs e)
		{
			_EventSendingThread = new VisualWorkerThread() { _Console = this };
			fastGDBConsole1.SendButtonEnabled = true;
			fastGDBConsole1.ShowTimingBar = HostHelpers.AppServices.AppSettings.Common.GDBSession.ShowGDBTimingBar;
		}

		/// <summary>
		/// Disposing and clearing the worker means commands typed while the window is unloaded are
		/// dropped by the null-conditional enqueue in fastGDBConsole1_LineSent.
		/// </summary>
		private void GDBSessionToolControl_Unloaded(object sender, RoutedEventArgs e)
		{
			_EventSendingThread?.Dispose();
			_EventSendingThread = null;
		}

		/// <summary>
		/// Chooses how a typed line is run: signal shortcuts and resuming commands go through the
		/// project registry, compare-sections may be diverted to the memory comparison, and
		/// everything else is queued on the worker thread.
		/// </summary>
		private void fastGDBConsole1_LineSent(GDBSessionControl console, string line)
		{
			var session = _SessionWrapper;
			// Any prefix of "signal" from 3 to 6 letters counts: for "sig 11", rmCmd is "sig" and
			// equals "signal".Substring(0, 3), so "11" becomes the pending signal. Two-letter
			// words never match.
			var rmCmd = session == null ? null : SizeFormatter.GetFirstWord(line, ' ', null);
			if (session != null && rmCmd != null && rmCmd.Length >= 3 && rmCmd.Length <= 6 && rmCmd == "signal".Substring(0, rmCmd.Length))
			{
				string signal = SizeFormatter.GetRemainder(line, ' ', null);
				session.Debugger.SetPendingSignal(signal);

				// After the signal is set as pending, the target is resumed through the registry
				// instead of being sent to the console as text.
				HostHelpers.AppServices.ProjectRegistry?.ExecuteGDBCommand("-exec-continue", false);
			}
			else if (RegularExpressionCollection.Instance.GDB.ResumingCommand.IsMatch(line))
				HostHelpers.AppServices.ProjectRegistry?.ExecuteGDBCommand(line, false);
			else if (line == "compare-sections")
			{
				// The user can choose, and have the answer remembered, between the interactive
				// memory comparison and running the plain command.
				if (HostHelpers.ConfirmWithRemember(ref HostHelpers.AppServices.AppSettings.Embedded.Other.HookCompareSections, "Use the advanced interactive memory comparison instead of the 'compare-sections' command?"))
					VerifyMemory_Click(null, null);
				else
					_EventSendingThread.Enqueue(() => DoExecuteCLICommand(line));
			}
			else
				_EventSendingThread?.Enqueue(() => DoExecuteCLICommand(line));
		}

		/// <summary>
		/// Runs on the worker thread. It returns early for a break-in request or a shortcut,
		/// otherwise runs the command and acts on symbols loaded and breakpoints created during it.
		/// </summary>
		private void DoExecuteCLICommand(string command)
		{
			var wrp = _SessionWrapper;

			if (wrp != null)
			{
				// The single control character \x03 is never sent as text; it requests a break-in
				// on the debugger instead.
				if (command == "\x03")
				{
					wrp.Debugger.RequestBreakIn(true);
					return;
				}
				else
				{
					if (wrp.Debugger.TryRunShortcut(command))
						return;

					// Breakpoints created while this command runs are collected so they can be
					// mirrored in the host afterwards.
					List<GdbSession.BreakpointEventArgs> bkpts = new List<GdbSession.BreakpointEventArgs>();
					EventHandler<GdbSession.BreakpointEventArgs> captureNewBreakpoints = (s, e) =>
					{
						bkpts.Add(e);
					};

					try
					{
						wrp.Debugger.BreakpointChanged += captureNewBreakpoints;

						// Sending the window's own cookie as the tag makes the echoed lines
						// compare equal to it in DoHandleGDBLineFromWorkerThread.
						var er = wrp.Debugger.ExecuteConsoleCommand(_UserCommandCookie, command);
						// A null result means the debugger did not accept the command, and two
						// help lines are printed in its place.
						if (er == null)
						{
							HandleGDBLineFromWorkerThread(TokenKind.Literal, ToggleState.Off, "Cannot execute command. GDB is not ready.", _UserCommandCookie, DateTime.MinValue);
							HandleGDBLineFromWorkerThread(TokenKind.Literal, ToggleState.Off, "Please halt the debugged program by selecting Debug->Break All.", _UserCommandCookie, DateTime.MinValue);
							return;
						}

						// Output that mentions loaded symbols makes the host reload symbols for
						// this session on the GUI thread.
						if (er.OutputLines?.FirstOrDefault(l => l.StartsWith("Loaded symbols for")) != null)
						{
							HostHelpers.TryPostToDispatcher(() => { HostHelpers.AppServices.ProjectRegistry.ReloadSymbols(wrp); });
						}

						// Mapping happens on the GUI thread, and any exception is shown in a
						// dialog so it cannot reach the worker loop.
						if (bkpts.Count > 0)
							HostHelpers.TryPostToDispatcher(() => { try { MapManualBreakpointIfNeeded(wrp, bkpts); } catch (Exception ex) { MessageDialogs.HandleException(ex); } });

						wrp?.CommandLog?.InvokeAfterCommandExecuted(command, er);
					}
					finally
					{
						// Unsubscribing in finally makes sure the capture handler outlives only
						// this one command, even when it throws or returns early.
						wrp.Debugger.BreakpointChanged -= captureNewBreakpoints;
					}
				}
			}
		}

		/// <summary>
		/// Registers breakpoints created from the console with the host, using only entries of type
		/// "breakpoint" that were just created.
		/// </summary>
		private void MapManualBreakpointIfNeeded(DebugSession wrp, List<GdbSession.BreakpointEventArgs> bkpts)
		{
			foreach (var b in bkpts)
				if (b.Type == "breakpoint" && b.Kind == GdbSession.BreakpointChange.Created)
				{
					int nColon = b.OriginalLocation.IndexOf(':');
					var bkptInfo = default(DebuggerSession.BreakpointManager.BreakpointLocation);
					string fileFoundOnLocalPC = null;
					if (nColon != -1 && int.TryParse(b.OriginalLocation.Substring(nColon + 1), out int lineNumber))
					{
						string sourceFile = b.OriginalLocation.Substring(0, nColon);
						bkptInfo = new DebuggerSession.BreakpointManager.BreakpointLocation(sourceFile, lineNumber);
						// The remote file name is resolved only to local paths; when no local file
						// is found, the method returns and no more breakpoints are added.
						fileFoundOnLocalPC = _SessionWrapper.SourceMapper.MapRemotePath(sourceFile, null, _SessionWrapper.PathSettings, SourcePathMapper.SourceLookupMode.LocalOnly);
						if (fileFoundOnLocalPC == null)
							return;
					}
					else
						bkptInfo = new DebuggerSession.BreakpointManager.BreakpointLocation(b.OriginalLocation);

					// The scope created from the event is active while the host adds the
					// breakpoint and ends as soon as the call returns.
					using (wrp.Debugger.Options.CreateScope(b))
						HostHelpers.AppServices.ProjectRegistry.AddBreakpoint(bkptInfo);

				}
		}

		/// <summary>
		/// Remote host settings of the session's connection, or null when there is no session or no
		/// connection.
		/// </summary>
		RemoteHostSettings RemoteHost
		{
			get
			{
				RemoteHostSettings remoteHostSetting = null;
				var session = _SessionWrapper;
				if (session != null && session.HostConnection != null)
					remoteHostSetting = session.HostConnection.RemoteSettings;
				return remoteHostSetting;
			}
		}

		SessionSettingsWrapper _SessionSettings;
		/// <summary>
		/// Setting this property raises PropertyChanged so the settings popup rebinds to the new
		/// session.
		/// </summary>
		public SessionSettingsWrapper SessionSettings
		{
			get { return _SessionSettings; }
			set { _SessionSettings = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionSettings))); }
		}

		/// <summary>
		/// Property that corresponds to Settings->Search popup.
		/// </summary>
		SearchStateObject _SearchState;
		public SearchStateObject SearchState
		{
			get { return _SearchState; }
			set { _SearchState = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchState))); }
		}

		public bool ShowTimings
		{
			get => HostHelpers.AppServices.AppSettings.Common.GDBSession.ShowGDBTimingBar;
			set
			{
				// The value is written in one step to the persisted setting and to the live
				// console, and then saved right away.
				HostHelpers.AppServices.AppSettings.Common.GDBSession.ShowGDBTimingBar = fastGDBConsole1.ShowTimingBar = value;
				HostHelpers.AppServices.AppSettings.Save();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowTimings)));
			}
		}

		/// <summary>
		/// Read by GDBCommandCompleter each time it might start completion, so a change applies to
		/// the next keystroke.
		/// </summary>
		public bool AutoCompleteCommands
		{
			get => HostHelpers.AppServices.AppSettings.Common.GDBSession.EnableCommandCompletion;
			set
			{
				HostHelpers.AppServices.AppSettings.Common.GDBSession.EnableCommandCompletion = value;
				HostHelpers.AppServices.AppSettings.Save();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoCompleteCommands)));
			}
		}

		/// <summary>
		/// Collapsed by default; it is set from the license state only while a session is attached
		/// or after the registration dialog closes.
		/// </summary>
		Visibility _EKVisibility = Visibility.Collapsed;
		public Visibility EKVisibility
		{
			get => _EKVisibility;
			set { _EKVisibility = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EKVisibility))); }
		}

		/// <summary>
		/// Set from the update thread through the dispatcher; it stays null when no update notice
		/// was received.
		/// </summary>
		ParsedUpdate _FoundUpdate;
		public ParsedUpdate FoundUpdate
		{
			get => _FoundUpdate;
			set { _FoundUpdate = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FoundUpdate))); }
		}

		string _DebugTip;
		public string DebugTip
		{
			get => _DebugTip;
			set { _DebugTip = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DebugTip))); }
		}

		DriverControllerObject _DriverController;
		public DriverControllerObject DriverController
		{
			get { return _DriverController; }
			set { _DriverController = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverController))); }
		}

		/// <summary>
		/// Lets the user edit the source directory mappings. The full edited mapping is stored in
		/// the live path mapper, while only user-made entries are passed to the session's settings.
		/// </summary>
		private void editMappings_Click(object sender, RoutedEventArgs e)
		{
			var session = _SessionWrapper;
			if (session == null)
				return;
			var pathMapper = session.SourceMapper;
			if (pathMapper == null)
				return;

			// A clone is edited so that cancelling the dialog leaves the live mapping untouched.
			VisualGDBProjectHelpers.SourceDirMapping mapping = pathMapper.directoryMapping?.Clone();

			// The path style shown comes first from a program quick-debug preset that has source
			// mapping, and otherwise from the project's custom source directories.
			if(session.LaunchOptions?.QuickDebugPreset?.Settings is ProgramQuickDebugSettings programSettings && programSettings.SourceMapping != null)
				mapping.PathStyle = programSettings.SourceMapping.PathStyle;
			else if(((ProjectInfo2)session.Project)?.ProjectConfiguration.Project?.CustomSourceDirectories != null)
				mapping.PathStyle = ((ProjectInfo2)session.Project).ProjectConfiguration.Project.CustomSourceDirectories.PathStyle;

			var pmew = new VisualGDB.WPF.PathMappingEditWindow(session.Project.Toolchain2, null, RemoteHost) { Mapping = mapping };
			if (HostHelpers.ShowWindowDialog(pmew) == true)
			{
				var mapping2 = pmew.Mapping.Clone();
				// If the dialog leaves the style at Default, the previous live style is kept.
				if(mapping2.PathStyle == VisualGDBProjectHelpers.GDBPathStyle.Default && pathMapper.directoryMapping != null)
					mapping2.PathStyle = pathMapper.directoryMapping.PathStyle;
				pathMapper.directoryMapping = mapping2;
				var mapping3 = pmew.Mapping.Clone();
				// Decrementing i after RemoveAt checks again the entry that moved into the freed
				// index, so runs of non-user entries are all removed.
				for (int i = 0; i < mapping3.Directories.Count; i++)
				{
					if (mapping3.Directories[i].Source != VisualGDBProjectHelpers.SourceDirMappingEntry.MappingSource.User)
						mapping3.Directories.RemoveAt(i--);
				}
				session.SetSourceMapping(mapping3, null);
			}

		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		private void ManageToolWindows_Click(object sender, RoutedEventArgs e)
		{
			VisualGDB.Common_GUI.WPF.ToolWindowManagerWindow.Run(HostHelpers.AppServices.ProjectRegistry.WindowManager, typeof(GDBSessionActivationReason));
		}

		/// <summary>
		/// Prepares the console for a new session: clears old output, shows progress, prints the
		/// license text or trial notice, and connects both output streams and diagnostic output.
		/// </summary>
		internal void OnSessionStarting(DebugSession wrapper, DebuggerSession session)
		{
			ResetContentFromWorkerThread();
			ProgressPresenter.IsActive = true;

			// A null tag is used here, so the notice counts as an explicit command in
			// DoHandleGDBLineFromWorkerThread.
			var notes = LicenseManager2.Instance.LicenseText ?? TrialClock.TrialNotice;
			if (notes != null)
				HandleGDBLineFromWorkerThread(TokenKind.Whitespace, ToggleState.Off, notes, null, DateTime.MinValue);

			// Processed and raw output share one handler, so both streams show up in the same
			// console.
			session.OutputReceived += Session_LineTransferred;
			session.RawOutputReceived += Session_LineTransferred;
			wrapper.DiagnosticOutput.Target = fastGDBConsole1;
		}

		private void Session_LineTransferred(GdbSession session, ToggleState direction, TokenKind type, string line, object tag, DateTime timestamp)
		{
			HandleGDBLineFromWorkerThread(type, direction, line, tag, timestamp);
		}

		/// <summary>
		/// Overload for starts with no session object: it only clears the console and shows
		/// progress.
		/// </summary>
		internal void OnSessionStarting()
		{
			ResetContentFromWorkerThread();
			ProgressPresenter.IsActive = true;
		}

		/// <summary>
		/// The visibility is read again after the dialog, so a successful registration hides the
		/// button at once.
		/// </summary>
		private void ek_Click(object sender, RoutedEventArgs e)
		{
			RegistrationKeyForm.ShowRegistrationDialog();
			EKVisibility = LicenseManager2.Instance.IsLicensed ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// Runs queued user commands one at a time on the base class's thread, greying the send
		/// button while each one runs.
		/// </summary>
		class VisualWorkerThread : QueuedWorkerThread
		{
			public GDBSessionToolControl _Console;
			protected override void ThreadBody()
			{
				try
				{
					while (true)
					{
						// Each signal of the event is followed by exactly one dequeue, so one item
						// is handled per wake-up.
						_event.WaitOne();
						ThreadStart evt;
						lock (queueLock) evt = queue.Dequeue();
						// A null item stops the loop; any exception thrown by an item also ends it
						// silently through the outer catch.
						if (evt == null) break;
						// The button updates are posted and not awaited, so the command does not
						// wait for the GUI thread.
						_Console.BeginInvoke(() => _Console.fastGDBConsole1.SendButtonEnabled = false);
						evt();
						_Console.BeginInvoke(() => _Console.fastGDBConsole1.SendButtonEnabled = true);
					}
				}
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Binding source for the per-session settings popup; every member returns false or
		/// Collapsed when there is no session.
		/// </summary>
		public class SessionSettingsWrapper : INotifyPropertyChanged
		{
			private DebugSession _Wrapper;

			public SessionSettingsWrapper(DebugSession wrapper)
			{
				this._Wrapper = wrapper;
				// A change to the memory disassembly setting re-raises both step-over-interrupts
				// properties, so the checkbox and its visibility refresh together.
				if (wrapper != null)
					wrapper.OnEnableMemoryDisassemblyChanged += (s, e) =>
					{
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepOverInterrupts)));
						PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepOverInterruptsVisibility)));
					};
			}

			/// <summary>
			/// Setting this has no effect when no debugger is attached.
			/// </summary>
			public bool DisableDisassembly
			{
				get { return _Wrapper?.Debugger?.DisassemblyDisabled == true; }
				set { if (_Wrapper?.Debugger != null) _Wrapper.Debugger.DisassemblyDisabled = value; }
			}

			/// <summary>
			/// The setter does not check for null and writes straight to the session.
			/// </summary>
			public bool StepOverInterrupts
			{
				get { return _Wrapper?.SupportsStepOverInterrupts == true; }
				set { _Wrapper.SupportsStepOverInterrupts = value; }
			}

			public Visibility KEXTControlsVisibility =>
				_Wrapper?.Debugger is KdpDebugSession ? Visibility.Visible : Visibility.Collapsed;

			public Visibility ResetDeviceVisibility =>
				_Wrapper?.Backend is EspIdfDebugSettings ? Visibility.Visible : Visibility.Collapsed;

			public Visibility StepOverInterruptsVisibility =>
				_Wrapper?.Backend?.StepContext != null ? Visibility.Visible : Visibility.Collapsed;

			public Visibility VerifyMemoryVisibility =>
				_Wrapper?.Backend is EspIdfDebugSettings ? Visibility.Visible : Visibility.Collapsed;

			public event PropertyChangedEventHandler PropertyChanged;
		}

		/// <summary>
		/// Command and binding source for loading, unloading and reloading a driver, tracking the
		/// driver's state through its events.
		/// </summary>
		public class DriverControllerObject : System.Windows.Input.ICommand, INotifyPropertyChanged
		{
			DriverSession _Session;
			System.Windows.Threading.Dispatcher _Dispatcher;
			public event EventHandler CanExecuteChanged;
			public event PropertyChangedEventHandler PropertyChanged;

			/// <summary>
			/// The dispatcher passed in is the one that receives the change notifications, because
			/// driver events can arrive on any thread.
			/// </summary>
			public DriverControllerObject(System.Windows.Threading.Dispatcher dispatcher, DriverSession drv)
			{
				this._Dispatcher = dispatcher;
				this._Session = drv;
				drv.OnDriverEvent += Drv_DriverEvent;
				this.State = drv.State;
			}

			/// <summary>
			/// Builds the text from the driver's start command and the current state; any state not
			/// listed gives "Invalid driver state".
			/// </summary>
			public string DriverStateText
			{
				get
				{
					switch (State)
					{
						case DriverState.Loaded: return _Session.DriverStartCommand + " loaded";
						case DriverState.Unloaded: return _Session.DriverStartCommand + " not loaded";
						case DriverState.LoadedWithoutSymbols: return _Session.DriverStartCommand + " loaded (no symbols)";
					}
					return "Invalid driver state";
				}
			}

			public DriverState State { get; private set; }

			public string DriverName => _Session.DriverStartCommand;

			/// <summary>
			/// State is changed on the event's thread, while the notifications are posted to the
			/// GUI dispatcher.
			/// </summary>
			private void Drv_DriverEvent(object session, DriverEventArgs args)
			{
				this.State = args.NewState;
				_Dispatcher.BeginInvoke(new ThreadStart(() =>
				{
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(State)));
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DriverStateText)));
				}));
			}

			public string LoadText => "Load " + DriverName;
			public string UnloadText => "Unload " + DriverName;
			public string ReloadText => "Reload " + DriverName;

			/// <summary>
			/// The parameter must be a DriverCommand, or the cast throws. The work runs on a new
			/// thread so the GUI stays responsive, and Reload is an unload followed by a load on
			/// that same thread.
			/// </summary>
			public void Execute(object parameter)
			{
				DriverCommand cmd = (DriverCommand)parameter;
				new Thread(() => { switch (cmd) { case DriverCommand.Load: _Session.LoadDriver(); break; case DriverCommand.Unload: _Session.UnloadDriver(); break; case DriverCommand.Reload: _Session.UnloadDriver(); _Session.LoadDriver(); break; } }).Start();
			}

			/// <summary>
			/// Always true, so the buttons are never disabled by the command itself.
			/// </summary>
			public bool CanExecute(object parameter)
			{
				return true;
			}
		}

		/// <summary>
		/// Binding source for the search popup: the case and filter options are stored in the app
		/// settings, while text, enabled state and direction last only for this control.
		/// </summary>
		public class SearchStateObject : INotifyPropertyChanged
		{
			string _Text;
			bool _Enabled;
			bool _SearchUp;

			/// <summary>
			/// Each setter saves the app settings at once, so the choice carries over to later
			/// sessions.
			/// </summary>
			public bool CaseInsensitive
			{
				get => HostHelpers.AppServices.AppSettings.Common.GDBSession.CaseInsensitiveSearchInGDBSession;
				set { HostHelpers.AppServices.AppSettings.Common.GDBSession.CaseInsensitiveSearchInGDBSession = value; HostHelpers.AppServices.AppSettings.Save(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CaseInsensitive))); }
			}

			public bool ShowMatchesOnly
			{
				get => HostHelpers.AppServices.AppSettings.Common.GDBSession.FilterGDBSessionSearchResults;
				set { HostHelpers.AppServices.AppSettings.Common.GDBSession.FilterGDBSessionSearchResults = value; HostHelpers.AppServices.AppSettings.Save(); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ShowMatchesOnly))); }
			}

			public string Text
			{
				get { return _Text; }
				set { _Text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); }
			}

			public bool Enabled
			{
				get { return _Enabled; }
				set { _Enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); }
			}

			public bool SearchUp
			{
				get { return _SearchUp; }
				set { _SearchUp = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SearchUp))); }
			}

			public event PropertyChangedEventHandler PropertyChanged;
		}

		/// <summary>
		/// Offers debugger-provided completions for the command box; completion starts only when
		/// the session accepts commands, the cursor is at the end of the text and the setting is
		/// on.
		/// </summary>
		class GDBCommandCompleter : IBasicCompletionProvider
		{
			DebugSession _Wrapper;

			/// <summary>
			/// Rejects text that completion cannot help with and supplies the message to show
			/// instead; a true result always comes with a null message.
			/// </summary>
			static bool CanCompleteCommand(string text, out string emptyText)
			{
				// Any "$" anywhere in the text turns completion off.
				if (text.Contains("$"))
				{
					emptyText = "GDB does not support completion of the register expressions";
					return false;
				}

				// Only the first word is checked, and only once a space follows it. A listed
				// command matches when it starts with that word, ignoring case, so a short
				// abbreviation blocks every listed command that begins with it.
				int idx = text.IndexOf(' ');
				if (idx != -1)
				{
					string cmd = text.Substring(0, idx);
					foreach (var nonCompletable in RegularExpressionCollection.Instance.GDB.NonCompletableCommands.EnsureNotNull())
					{
						if (nonCompletable.StartsWith(cmd, StringComparison.InvariantCultureIgnoreCase))
						{
							emptyText = "The '" + nonCompletable + "' command has no completion suggestions because it has target-specific arguments";
							return false;
						}
					}
				}

				emptyText = null;
				return true;
			}

			public GDBCommandCompleter(DebugSession wrapper)
			{
				_Wrapper = wrapper;
			}

			/// <summary>
			/// Returns null whenever completion does not apply or fails; a session is created only
			/// when the debugger returns at least one completion.
			/// </summary>
			public IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar)
			{
				if (_Wrapper?.Debugger?.CanAcceptCommands == true && cursorPosition == text.Length && HostHelpers.AppServices.AppSettings.Common.GDBSession.EnableCommandCompletion)
				{
					try
					{
						// The message from the check is not used here, because no session exists
						// yet to show it.
						if (!CanCompleteCommand(text, out string emptyText))
							return null;

						var completions = _Wrapper.Debugger.CompleteExpression(text);
						if (!completions.IsNullOrEmpty())
							return new Session(_Wrapper.Debugger, completions);
					}
					catch
					{
					}
				}
				return null;
			}

			/// <summary>
			/// A live completion session: a background thread asks the debugger again whenever the
			/// filter changes and posts the new selection to the dispatcher that created the
			/// session.
			/// </summary>
			class Session : NotifyPropertyChangedImpl, IBasicCompletionSessionWithBackgroundUpdates, IBasicCompletionSession
			{
				DebuggerSession _Session;
				string[] _RawSuggestions;
				bool _Shutdown;
				string _Filter;
				System.Windows.Threading.Dispatcher _Dispatcher;
				const string DefaultEmptyText = "No GDB commands match the currently entered text";
				BasicCompletionSuggestion[] _FilteredSuggestions;
				/// <summary>
				/// Counts pending filter updates; every UpdateItems call and the final shutdown
				/// release it once.
				/// </summary>
				Semaphore _Update = new Semaphore(0, int.MaxValue);
				string _EmptyText = DefaultEmptyText;

				/// <summary>
				/// Must be built on the GUI thread, because the dispatcher captured here is the one
				/// that receives SelectionUpdated.
				/// </summary>
				public Session(DebuggerSession session, string[] completions)
				{
					_Session = session;
					_Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
					_RawSuggestions = completions;
					new Thread(UpdateThreadBody).Start();
				}

				/// <summary>
				/// Each pass applies the current filter, waits for an update or shutdown, then asks
				/// the debugger again using the text typed so far.
				/// </summary>
				void UpdateThreadBody()
				{
					while (!_Shutdown)
					{
						try
						{
							ApplyFilter();
						}
						catch
						{
						}

						// Cancel and Commit set _Shutdown before releasing, so the thread wakes up
						// and leaves the loop here.
						_Update.WaitOne();
						if (_Shutdown)
							break;

						try
						{
							// Text that cannot be completed clears the suggestions, and its reason
							// replaces the default empty message.
							if (CanCompleteCommand(_Filter ?? "", out string emptyText))
								_RawSuggestions = _Session.CompleteExpression(_Filter ?? "");
							else
								_RawSuggestions = null;

							EmptyText = emptyText ?? DefaultEmptyText;
							var sel = ApplyFilter();
							// ContextIdle priority delays the selection update until the GUI has
							// finished more urgent work such as input.
							_Dispatcher.BeginInvoke(new Action(() =>
							{
								try
								{
									SelectionUpdated?.Invoke(this, new CompletionSelectionUpdatedEventArgs { Result = sel });
								}
								catch
								{
								}
							}), System.Windows.Threading.DispatcherPriority.ContextIdle);
						}
						catch
						{
						}
					}
				}

				public string EmptyText
				{
					get { return _EmptyText; }
					private set { _EmptyText = value; OnPropertyChanged(nameof(EmptyText)); }
				}

				public event EventHandler<CompletionSelectionUpdatedEventArgs> SelectionUpdated;

				public BasicCompletionSuggestion[] FilteredSuggestions
				{
					get { return _FilteredSuggestions; }
					set { _FilteredSuggestions = value; OnPropertyChanged(nameof(FilteredSuggestions)); }
				}

				/// <summary>
				/// Stops the background thread; no further debugger queries or selection updates
				/// follow.
				/// </summary>
				public void Cancel()
				{
					_Shutdown = true;
					_Update.Release();
				}

				/// <summary>
				/// Completion replaces the whole box text with the chosen suggestion and puts the
				/// cursor at its end; a null suggestion leaves the text as it is.
				/// </summary>
				public void Commit(ref string entireTextBoxText, ref int cursorPosition, BasicCompletionSuggestion selectedResult, char commitChar)
				{
					_Shutdown = true;
					_Update.Release();
					if (selectedResult?.RawValue != null)
					{
						entireTextBoxText = selectedResult.RawValue;
						cursorPosition = entireTextBoxText.Length;
					}
				}

				/// <summary>
				/// Keeps the suggestions that start with the filter, ignoring case. An empty match
				/// is stored as null, and the result selects index 0, or -1 when nothing matches.
				/// </summary>
				SuggestionFilteringResult ApplyFilter()
				{
					string filter = _Filter ?? "";
					var suggestions = _RawSuggestions?.Where(s => s.StartsWith(filter, StringComparison.InvariantCultureIgnoreCase)).ArraySelect(s => new BasicCompletionSuggestion { DisplayText = s, RawValue = s });
					if (suggestions != null && suggestions.Length == 0)
						suggestions = null;

					FilteredSuggestions = suggestions;
					return new SuggestionFilteringResult { Index = FilteredSuggestions.IsNullOrEmpty() ? -1 : 0, IsSolidMatch = true };
				}

				public SuggestionFilteringResult UpdateItems(string entireTextBoxText, int cursorPosition, TextChangeCollection textChanges)
				{
					// An out-of-range cursor or null text returns the default result without
					// changing the filter.
					if (entireTextBoxText == null || cursorPosition < 0 || cursorPosition > entireTextBoxText.Length)
						return default(SuggestionFilteringResult);

					// Only the text before the cursor is used as the filter: with "info re" and
					// the cursor at 4, the filter is "info".
					_Filter = entireTextBoxText.Substring(0, cursorPosition);
					// The local filter is applied at once for quick feedback, while the background
					// thread asks the debugger again.
					_Update.Release();
					return ApplyFilter();
				}
			}
		}

		/// <summary>
		/// Ctrl+F opens the search popup by enabling search, and returning true marks the key as
		/// handled.
		/// </summary>
		bool fastGDBConsole1_HandlerCtrlF()
		{
			SearchState.Enabled = true;
			return true;
		}

		private void search_Click(object sender, RoutedEventArgs e)
		{
			fastGDBConsole1.FindNext(SearchState?.SearchUp == true);
		}

		/// <summary>
		/// Each time the search box appears it takes focus and selects all its text, so typing
		/// replaces the previous search.
		/// </summary>
		private void searchTextEdit_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if(searchTextEdit.IsVisible)
			{
				System.Windows.Input.Keyboard.Focus(searchTextEdit);
				searchTextEdit.SelectionStart = 0;
				searchTextEdit.SelectionLength = searchTextEdit.Text?.Length ?? 0;
			}
		}

		/// <summary>
		/// Enter in the search box moves to the next match in the chosen direction.
		/// </summary>
		private void searchBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Return)
				search_Click(null, null);
		}

		public void OnToolWindowActivating()
		{
		}

		private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
		{
		}

		/// <summary>
		/// May be called from any thread; detaching is posted to the GUI thread because
		/// SetSessionWrapperFromGUIThread touches controls.
		/// </summary>
		public void OnWindowDisablingFromArbitraryThread()
		{
			BeginInvoke(() => SetSessionWrapperFromGUIThread(null));
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		/// <summary>
		/// Compares target memory with the project's ELF file on a new thread; every result or
		/// error is shown through the GUI thread.
		/// </summary>
		private void VerifyMemory_Click(object sender, RoutedEventArgs e)
		{
			new Thread(() =>
			{
				try
				{
					// The executable must exist locally; otherwise an exception is thrown and
					// reported as unhandled.
					string path = _SessionWrapper.Project.ExecutablePath;
					if (!File.Exists(path))
						throw new Exception("Missing ELF file: " + path);

					var parser = new ElfFile(path, null);
					// Only sections that are both allocated and have initialised data are
					// compared.
					var sections = parser.Sections.Where(s => s.Header.HasInitData && s.Header.IsAlloc).ToArray();
					// The target is held by a stop lease while its memory is read, and the section
					// names are passed to ExecuteSafe along with the progress text.
					var report = HostHelpers.AppServices.ExecuteSafe<VisualGDB.WPF.MemoryComparisonReport>(r => 
					{
						using (_SessionWrapper.Debugger.RequestStopLease(false))
							return new VisualGDB.WPF.MemoryComparisonReport(parser, sections, _SessionWrapper, r);
					}, "Reading target memory", 0, sections.Select(s => s.Name).ToArray());

					HostHelpers.TryBeginInvoke(() => DisplayMemoryComparisonReport(report), false);
				}
				catch (Exception ex)
				{
					HostHelpers.TryBeginInvoke(() => MessageDialogs.ReportUnhandled(ex, true), false);
				}
			}).Start();
		}

		/// <summary>
		/// Zero mismatches give an info message; otherwise the user is asked before the comparison
		/// window opens.
		/// </summary>
		private void DisplayMemoryComparisonReport(VisualGDB.WPF.MemoryComparisonReport report)
		{
			if (report.Mismatches.Length == 0)
				MessageDialogs.ShowInfo("Device memory contents matches the project output.");
			else if (MessageDialogs.AskYesNo($"Found {report.Mismatches.Length} differences between the project output and the actual memory contents of the device. This could be normal if the firmware already started running. Do you want to review the differences?"))
			{
				var wnd = new VisualGDB.WPF.MemoryComparisonWindow(report, HostHelpers.AppServices.ProjectRegistry.ControlHost.GetMemoryVisualSettings());
				HostHelpers.ShowWindowDialog(wnd);
			}
		}

		public void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider)
		{
			fastGDBConsole1.ApplyVisualSettings(codeVisualSettingsProvider.GetCodeVisualSettings());
		}

		private void TipDetails_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.DebuggingTimingTip);
		}

		private void HideTip_Click(object sender, RoutedEventArgs e)
		{
			HostHelpers.AppServices.AppSettings.Common.Debug.ShowSlowSymbolLoadTip = false;
			HostHelpers.AppServices.AppSettings.Save();
			DebugTip = null;
		}

		string _VSVersion;
		/// <summary>
		/// Runs once, on the thread started by the constructor. It downloads the update notice,
		/// splits it at '|' with the key used as the link and the value as the text, and posts it
		/// to FoundUpdate. Any failure is swallowed and leaves FoundUpdate null.
		/// </summary>
		void UpdateThreadBody()
		{
			try
			{
				WebClient wc = HostHelpers.CreateWebClient();
				string query = "http://updates.example/checkupdate?ver=" + VersionInfo.GetVersion() + "&vsver=" + _VSVersion;
				string res = wc.DownloadString(query);
				var kv = SizeFormatter.SplitPair(res, '|', null, null);
				var update = new ParsedUpdate() { Text = kv.Value, URL = kv.Key };
				BeginInvoke(() => FoundUpdate = update);
			}
			catch
			{
			}
		}

		public class ParsedUpdate
		{
			public string URL { get; set; }
			public string Text { get; set; }
		}

		private void update_Click(object sender, RoutedEventArgs e)
		{
			if (FoundUpdate?.URL?.StartsWith("http://") == true)
				Process.Start(FoundUpdate.URL);
		}

		/// <summary>
		/// Acts only when the debugger is a KdpDebugSession.
		/// </summary>
		private void reloadKext_Click(object sender, RoutedEventArgs e)
		{
			if (_SessionWrapper != null && _SessionWrapper.Debugger is KdpDebugSession)
				(_SessionWrapper.Debugger as KdpDebugSession).ReloadDriver();
		}

		/// <summary>
		/// Source download is offered only for KdpDebugSession debuggers; any other session does
		/// nothing.
		/// </summary>
		private void downloadSources_Click(object sender, RoutedEventArgs e)
		{
			var session = _SessionWrapper;
			if (session == null)
				return;
			KdpDebugSession gdb = session.Debugger as KdpDebugSession;
			if (gdb != null)
				new SourcesDownloader(gdb).Run();
		}

		private void diagnoseBreakpoints_Click(object sender, RoutedEventArgs e)
		{
			_SessionWrapper?.DiagnoseBreakpoints(null);
		}

		/// <summary>
		/// The file list is refused when relative paths only are configured or the target is
		/// running, because both stop the debugger from being asked for source files.
		/// </summary>
		private void viewFiles_Click(object sender, RoutedEventArgs e)
		{
			if (((ProjectInfo2)_SessionWrapper.Project).ProjectConfiguration.Debug.AdditionalGDBSettings.UseRelativePathsOnly)
				MessageDialogs.ShowWarning(string.Format("You have disabled source file querying in {0} Project Settings or via Android debugging options. {0} will not be able to show the source file list.", "VisualKernel"));
			else if (_SessionWrapper.Debugger.IsTargetRunning)
				MessageDialogs.ShowWarning("Cannot query source file list while the target is running. Please stop the target via Debug->Break All.");
			else
			{
				var dlg = new SourceFileListForm(_SessionWrapper);
				var rc = dlg.ShowDialog();
			}
		}

		private void toolStripButton1_Click_1(object sender, EventArgs e)
		{

		}

		/// <summary>
		/// Lets the user edit signal handling and catchpoints, applies the changes to the live
		/// debugger, and saves them in the per-user project settings.
		/// </summary>
		internal void configureSignals_Click(object sender, RoutedEventArgs e)
		{
			// A null signal table means the feature is turned off, so the dialog is never opened.
			if (_SessionWrapper.Debugger.Signals == null)
			{
				MessageDialogs.ShowInfo("Signal functionality disabled by settings");
				return;
			}

			var catchpointSummary = _SessionWrapper.Debugger.Options.Catchpoints;
			var signals = _SessionWrapper.Debugger.Signals.GetSignals();
			var controller = new VisualGDB.WPF.SignalsAndCatchpointsWindow(signals, catchpointSummary, ((ProjectContext4)_SessionWrapper.Project).HasValidPrimaryHost || ((ProjectContext4)_SessionWrapper.Project).HasValidSecondaryHost);
			if (HostHelpers.ShowWindowDialog(controller) == true)
			{
				var wrapper = _SessionWrapper;
				if (wrapper == null)
					return;

				// The session is read again after the modal dialog closes, since it may have been
				// detached while the dialog was open.
				wrapper.Debugger.Signals.MergeSignals(controller.Controller.Signals, true);
				wrapper.Debugger.Options.SetCatchpoints(controller.Controller.Catchpoints);

				// Only changed signals are stored in the preferences, along with the catchpoints
				// currently in effect.
				var newSignals = wrapper.Debugger.Signals.GetChangedSignals(true);
				var prefs = wrapper.Project.ProjectSettings2.GetDebugPreferences(true);
				if (prefs != null)
				{
					prefs.ChangedSignals = newSignals;
					prefs.CatchpointConfiguration = wrapper.Debugger.Options.Catchpoints;
				}
				wrapper.Project.ProjectSettings2.SavePerUserSettings();

				// While the target is running, a stop lease is taken and released at once.
				if (wrapper.Debugger.IsTargetRunning)
				{
					using (wrapper.Debugger.RequestStopLease(false))
					{
					}
				}
			}
		}

		/// <summary>
		/// Does nothing when no session is attached.
		/// </summary>
		private void resetDevice_Click(object sender, RoutedEventArgs e)
		{
			_SessionWrapper?.ResetDeviceFromGUIThreadAsync();
		}
	}
}
