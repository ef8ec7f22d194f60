using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.VSPackage;
using ErrorHandler = Microsoft.VisualStudio.ErrorHandler;

/// <summary>
/// The IDE-side host is the session host that the add-in's code reaches through
/// HostHelpers.AppServices.ProjectRegistry: the members the host offers under other names are
/// mapped here to its own.
/// </summary>
internal partial class DebuggerToolHost : IGdbSessionHost
{
	private readonly TipSource tipSource = new TipSource();
	private readonly JsonServerManager jsonServerManager;
	private readonly HostDebugContext debugContext;

	/// <summary>
	/// Created by the add-in controller once the IDE is up (on the main thread): hooks the IDE
	/// debugger's events, creates the add-in's output panes (their ids are the four pane GUIDs
	/// above, in the order of the pane fields), the session manager, the solution adapter and the
	/// running-document tracker, and starts the timer that flushes buffered pane output.
	/// </summary>
	public DebuggerToolHost(AddInController host, VisualGDBPackageCommon package)
	{
		DTEHost = host ?? throw new ArgumentNullException(nameof(host));
		m_Shell = package ?? throw new ArgumentNullException(nameof(package));
		dispatcher = Dispatcher.CurrentDispatcher;
		modalWindows = new Stack<System.Windows.Window>();
		languageSettings = new LanguageSettings();
		sessionNotifier = package.Host?.SshSessions;
		messageFilter = new ComMessageFilter();
		m_Statusbar = package.GetService<SVsStatusbar, IVsStatusbar>();

		IVsOutputWindow outputWindow = package.VSOutputWindow;
		if (outputWindow != null)
		{
			DiagnosticLogsPane = CreateOwnPane(outputWindow, TelemetryHookGUID, "VisualKernel", false);
			RemoteDebugLogPane = CreateOwnPane(outputWindow, AnalyticsPaneGuid, "VisualKernel Remote Debugging", true);
			BuildLogPane = CreateOwnPane(outputWindow, FilesToRegenerateGuid, "VisualKernel Build", false);
			SessionLogPane = CreateOwnPane(outputWindow, ExitHookGuid, "VisualKernel Debug Session", true);
		}

		Session = new DebugSessionManager(package, host);
		solutionHost = new SolutionHostAdapter(this);
		documentTracker = new DocumentTracker(package, host, this);

		jsonServerManager = new JsonServerManager(tipSource);
		debugContext = new HostDebugContext(tipSource);

		// The debugger events object is kept in a field: the IDE drops the handlers of an events
		// object that is collected.
		Events = host.HostDte.Events.DebuggerEvents;
		Events.OnEnterDesignMode += OnEnterDesignMode;
		Events.OnEnterRunMode += OnEnterRunMode;
		Events.OnEnterBreakMode += OnEnterBreakMode;

		flushTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher) { Interval = TimeSpan.FromMilliseconds(200) };
		flushTimer.Tick += FlushPanes;
		flushTimer.Start();
	}

	/// <summary>
	/// Creates the pane (the output window keeps one pane per id, so a second call finds the
	/// first) and wraps it.
	/// </summary>
	private OutputPane CreateOwnPane(IVsOutputWindow outputWindow, string paneId, string title, bool hideWhenNotUsed)
	{
		Guid guid = new Guid(paneId);
		outputWindow.GetPane(ref guid, out IVsOutputWindowPane existing);
		if (existing == null)
			ErrorHandler.ThrowOnFailure(outputWindow.CreatePane(ref guid, title, 1, 0));
		return CreatePane(outputWindow, guid, hideWhenNotUsed);
	}

	#region IGdbSessionHost members the host has under other names

	event ThreadStart IGdbSessionHost.DebugStarted
	{
		add { RunModeEntered += value; }
		remove { RunModeEntered -= value; }
	}

	event ThreadStart IGdbSessionHost.DebugStopped
	{
		add { BreakModeEntered += value; }
		remove { BreakModeEntered -= value; }
	}

	event ThreadStart IGdbSessionHost.DebugReset
	{
		add { Shutdown += value; }
		remove { Shutdown -= value; }
	}

	void IGdbSessionHost.ExecuteCommand(string command, string arguments)
	{
		ExecuteCommand2(command, arguments);
	}

	void IGdbSessionHost.ExecuteGDBCommand(string command, bool waitForCompletion)
	{
		RunWithExpressionContext(command, waitForCompletion);
	}

	IProjectConfiguration IGdbSessionHost.FindProject(string projectPath)
	{
		if (string.IsNullOrEmpty(projectPath))
			return null;
		return GetProjectEntry(projectPath);
	}

	/// <summary>
	/// Unlike GetProjectOrThrow, a settings file that no project of the solution uses gives null.
	/// </summary>
	IProjectConfiguration IGdbSessionHost.FindProjectBySettingsFile(string settingsFile)
	{
		if (string.IsNullOrEmpty(settingsFile))
			return null;
		Project project = ProjectSettingsLocator.FindProjectBySettingsName(DTEHost.HostDte, settingsFile);
		if (project == null)
			return null;
		return DTEHost.WrapProject(project, false);
	}

	IKeyValueStore IGdbSessionHost.OpenFile(string path, int line, int column, ExportFlags flags)
	{
		return OpenDocumentAt(path, line, column, (ReportKind)flags);
	}

	/// <summary>
	/// A text with a positive total shows in the status bar's progress; anything else ends the
	/// progress and shows the text alone (a null text clears it).
	/// </summary>
	void IGdbSessionHost.SetStatusText(string text, int done, int total)
	{
		if (text != null && total > 0)
		{
			ReportProgress(text, done, total);
			return;
		}
		if (m_Statusbar != null)
			ReportProgress(null, 0, 0);
		SetStatusText(text);
	}

	ICppLanguageService IGdbSessionHost.GetLanguageService()
	{
		return GetActiveCppService();
	}

	IProgressPresenter IGdbSessionHost.ActiveToolchain => ProgressPresenter;

	void IGdbSessionHost.ShowGDBSession(GDBSessionActivationReason reason)
	{
		ActivateGdbSession(reason);
	}

	IAdvancedControlHost IGdbSessionHost.ControlHost => AdvancedControlHost.Instance;

	/// <summary>
	/// The ids of the host's auxiliary windows show that window and hand it back (the code explorer
	/// is also the symbol navigator); the memory explorer is a view of the build log window, and the
	/// no-data answer is told in the status bar. The chronometer has no window in this host, so its
	/// id, like any other, gives null.
	/// </summary>
	object IGdbSessionHost.InvokeCommand(AnnotationCommandIds id)
	{
		switch (id)
		{
			case AnnotationCommandIds.LiveWatch:
				return GetToolWindow(AuxiliaryWindowType.LiveWatch);
			case AnnotationCommandIds.Disassembly:
				return GetToolWindow(AuxiliaryWindowType.Disassembly);
			case AnnotationCommandIds.CodeExplorer:
				return GetToolWindow(AuxiliaryWindowType.CodeExplorer);
			case AnnotationCommandIds.MemoryExplorer:
				ShowProjectBrowser();
				return null;
			case AnnotationCommandIds.NoData:
				SetStatusText("No data is available for this item yet");
				return null;
			default:
				return null;
		}
	}

	/// <summary>
	/// The IDE binds a breakpoint again when it is re-enabled, so every enabled breakpoint is
	/// switched off and on; their locations are then resolved with the session's current path
	/// mapping.
	/// </summary>
	void IGdbSessionHost.RefreshBreakpoints(DebugSession session)
	{
		RebindBreakpoints();
	}

	/// <summary>
	/// Breakpoints that were pending because their module had no symbols yet bind once the
	/// breakpoints are set again, which is what the IDE needs after gdb loaded new symbols.
	/// </summary>
	void IGdbSessionHost.ReloadSymbols(DebugSession session)
	{
		RebindBreakpoints();
	}

	private void RebindBreakpoints()
	{
		foreach (Breakpoint breakpoint in DTEHost.HostDte.Debugger.Breakpoints)
		{
			try
			{
				if (!breakpoint.Enabled)
					continue;
				breakpoint.Enabled = false;
				breakpoint.Enabled = true;
			}
			catch (Exception ex)
			{
				Diagnostics2.DebugLog.LogException(ex, "failed to rebind a breakpoint");
			}
		}
	}

	/// <summary>
	/// Adds the gdb breakpoint to the IDE's breakpoints: a file and line, a function, an address
	/// or a data breakpoint on the watched expression.
	/// </summary>
	void IGdbSessionHost.AddBreakpoint(DebuggerSession.BreakpointManager.BreakpointLocation location)
	{
		var breakpoints = DTEHost.HostDte.Debugger.Breakpoints;
		switch (location.Kind)
		{
			case DebuggerSession.BreakpointManager.BreakpointKind.FileLine:
				breakpoints.Add("", location.FileName, (int)location.Position, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			case DebuggerSession.BreakpointManager.BreakpointKind.Function:
				breakpoints.Add(location.Expression, "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			case DebuggerSession.BreakpointManager.BreakpointKind.Address:
				breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, string.Format("0x{0:x8}", location.Position), 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			case DebuggerSession.BreakpointManager.BreakpointKind.ReadWatchpoint:
			case DebuggerSession.BreakpointManager.BreakpointKind.WriteWatchpoint:
			case DebuggerSession.BreakpointManager.BreakpointKind.AccessWatchpoint:
				breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", location.Expression, 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
				break;
			default:
				throw new Exception("Unsupported breakpoint type: " + location.Kind);
		}
	}

	bool? IGdbSessionHost.ShowDialog(System.Windows.Window window)
	{
		return ShowModalDialog(window);
	}

	void IGdbSessionHost.Refresh()
	{
		OnIdle();
	}

	ICommandOutput IGdbSessionHost.Resolve(BuildLogRequest request)
	{
		return CreateTrackedWatch(request);
	}

	IProjectDescriptor IGdbSessionHost.ProjectCollection => solutionHost;

	IToolWindowActivationSettings IGdbSessionHost.WindowManager => Commands;

	IEventSource2 IGdbSessionHost.Diagnostics => documentTracker;

	/// <summary>
	/// Uses the IDE's file change service, which watches the files of open documents and project
	/// items; a cookie of 0 applies to every watcher of the file.
	/// </summary>
	void IGdbSessionHost.IgnoreFileChange(string path, bool notify)
	{
		if (string.IsNullOrEmpty(path))
			return;
		var fileChange = m_Shell.GetService<SVsFileChangeEx, IVsFileChangeEx>();
		if (fileChange == null)
			return;
		ErrorHandler.ThrowOnFailure(fileChange.IgnoreFile(0, path, notify ? 0 : 1));
		if (notify)
			fileChange.SyncFile(path);
	}

	/// <summary>
	/// The report goes to the reports window, under the project whose directory holds it. The
	/// report's source paths were already made relative to baseDirectory when it was built, so the
	/// window needs only the file.
	/// </summary>
	void IGdbSessionHost.OpenCoverageReport(string reportFile, string baseDirectory)
	{
		if (reportFile == null || !File.Exists(reportFile))
			return;
		Session.OpenProjectReport(new ProjectReportFileInfo
		{
			FullPath = reportFile,
			Type = ProjectReportType.Profiling,
			Title = "Code coverage: " + Path.GetFileNameWithoutExtension(reportFile),
		}, false);
	}

	bool IGdbSessionHost.IsEnabled => CommandsAvailable;

	public JsonServerManager JsonServerManager => jsonServerManager;

	public HostDebugContext DebugContext => debugContext;

	#endregion

	private partial class TextViewEditor
	{
		/// <summary>The whole text of the document.</summary>
		string IKeyValueStore.GetCurrentName() => GetText();

		string[] IKeyValueStore.ListNames() => GetAllLines();

		/// <summary>An index of -1 appends the line at the end of the document.</summary>
		void IKeyValueStore.SetValueAt(int index, string value)
		{
			if (index < 0)
			{
				ErrorHandler.ThrowOnFailure(textLines.GetLineCount(out int count));
				index = count;
			}
			InsertLine(index, value);
		}

		string IKeyValueStore.GetValueAt(int index) => GetLine(index);

		void IKeyValueStore.SetName(int index, string name) => AppendToLine(index, name);

		/// <summary>Replaces the text of the line.</summary>
		void IKeyValueStore.SetComment(int index, string comment) => PrependToLine(index, comment);
	}

	private partial class OutputPaneScope
	{
		void IScopedLog.Write(string line) => WriteLine(line);

		void IScopedLog.Flush() => ServiceLocator.Invoke(pane.Flush, false);
	}

	private partial class WaitDialogHandle
	{
		/// <summary>The category is the dialog's title, the name its text and the value the progress (0 to 1).</summary>
		void IMetricSink.Record(string category, string name, double value) => UpdateProgress(category, name, value);
	}

	private partial class SolutionConfigEntry
	{
		ConfigurationId IProjectNode.NodeKind => new ConfigurationId(Key.Name, Key.Platform);

		/// <summary>Deletes the solution configuration.</summary>
		void IProjectNode.Refresh() => Delete();

		/// <summary>Makes the solution configuration the active one.</summary>
		void IProjectNode.Save() => Activate();
	}

	private partial class DocumentTracker
	{
		string IEventSource2.Caption => ActiveDocumentPath;

		event EventHandler IEventSource2.Changed
		{
			add { ActiveDocumentChanged += value; }
			remove { ActiveDocumentChanged -= value; }
		}

		IDisposable IEventSource2.CreateSubscription(IServiceFactory factory) => RegisterWatch(factory);
	}

	private partial class BuildSubscription
	{
		/// <summary>
		/// Hooks the build-done event; the events object is kept in a field, since the IDE drops
		/// the handlers of an events object that is collected.
		/// </summary>
		public void Subscribe()
		{
			buildEvents = dte.Events.BuildEvents;
			buildEvents.OnBuildDone += OnBuildDone;
		}

		public void Unsubscribe()
		{
			if (buildEvents == null)
				return;
			buildEvents.OnBuildDone -= OnBuildDone;
			buildEvents = null;
		}

		/// <summary>The subscription is for one build: it ends before onDone runs.</summary>
		private void OnBuildDone(vsBuildScope scope, vsBuildAction action)
		{
			Unsubscribe();
			onDone?.Invoke();
		}
	}

	private partial class SolutionHostAdapter
	{
		IEnumerable<IProjectConfiguration> IProjectDescriptor.GetProjects(bool skipExcluded) => GetProjects(skipExcluded);

		IProjectNode IProjectDescriptor.FindConfiguration(ConfigurationId id) => FindConfiguration(new ConfigurationKey(id.Name, id.Platform));

		void IProjectDescriptor.SetProjectBuildFlag(ConfigurationId id, IProjectConfiguration project, bool shouldBuild, out bool changed)
		{
			var handle = project as ProjectHandle ?? throw new ArgumentException("The project is not a project of the solution", nameof(project));
			SetProjectBuildFlag(new ConfigurationKey(id.Name, id.Platform), handle, shouldBuild, out changed);
		}

		IAsyncLifecycle IProjectDescriptor.GetOrAddProject(string projectFile) => GetOrAddProject(projectFile) as IAsyncLifecycle;

		ConfigurationId[] IProjectDescriptor.Configurations => Array.ConvertAll(Configurations, c => new ConfigurationId(c.Name, c.Platform));
	}
}
