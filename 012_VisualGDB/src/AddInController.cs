using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlviVia;
using BSPEngine;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.VSPackage;

/// <summary>
/// The add-in proper, created by the kernel host once the IDE is up (second level of
/// initialization): it owns the tool window hosts and their activation rules, wraps the
/// solution's projects for the build and debug code, starts debug sessions and keeps the
/// solution saved when the wizards ask for it. f3 finishes the setup that needs the controller to
/// exist already.
/// </summary>
internal partial class AddInController : IDisposable
{
	public readonly DTE HostDte;
	public readonly VisualGDBPackageCommon Package;
	private readonly VisualKernelHost _Host;

	/// <summary>How each tool window reacts to its activation reasons.</summary>
	internal readonly ActivationMapper toolWindowHost;

	/// <summary>The IDE-side host of panes and tool windows, once it has been attached.</summary>
	internal AdvancedControlHostProvider outputPaneManager;

	internal ToolWindowHost2<GDBSessionToolControl, GDBSessionToolWindow, GDBSessionActivationReason> gdbSessionWindow;
	internal ToolWindowHost2<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason> liveWatchWindow;
	internal ToolWindowHost2<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason> visualWatchWindow;
	internal ToolWindowHost2<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason> projectReportsWindow;
	internal ToolWindowHost2<CodeExplorerToolControl, CodeExplorerToolWindow, CodeExplorerActivationReason> codeExplorerWindow;
	internal ToolWindowHost2<SymbolFindResultsWPFControl, SymbolFindResultsToolWindow, SymbolFindResultsToolWindow.ActivationReason> symbolFindResultsWindow;
	internal ToolWindowHost2<SshChannelToolControl, SSHChannelToolWindow, SSHConsoleActivationReason> sshConsoleWindow;
	internal ToolWindowHost2<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, AdvancedBuildLogActivationReason> advancedBuildLogWindow;

	internal TracingHost tracingHost;

	/// <summary>The commands that act on the running debug session (made in f3).</summary>
	internal DebugSessionMenuCommand addVisualWatchCommand, addLiveVariable, stepOverInterruptsCommand, restartDeviceCommand;

	/// <summary>The build outputs opened for build log requests, by request.</summary>
	internal readonly BuildOutputTracker solutionEvents = new BuildOutputTracker();

	private readonly List<ProjectSessionListener> _ToolWindows = new List<ProjectSessionListener>();
	private readonly ProjectLocatorAdapter _ProjectLocator;
	private bool _Disposed;

	/// <summary>Raised when a project hierarchy goes away, so cached project contexts can be dropped.</summary>
	public event Action<IVsHierarchy> HierarchyChanged;

	public AddInController(DTE dte, VisualGDBPackageCommon package, VisualKernelHost host)
	{
		HostDte = dte ?? throw new ArgumentNullException(nameof(dte));
		Package = package;
		_Host = host;
		toolWindowHost = new ActivationMapper();
		_ProjectLocator = new ProjectLocatorAdapter(new ConfigurationResolver());
		tracingHost = new TracingHost(this);

		if (package.ProjectLoadMonitor != null)
			package.ProjectLoadMonitor.ProjectClosing += OnProjectClosing;
	}

	/// <summary>The tool window hosts that follow debug sessions.</summary>
	public IEnumerable<ProjectSessionListener> ToolWindows => _ToolWindows;

	/// <summary>
	/// Second part of the setup: creates the tool window hosts, which register their activation
	/// reasons with the activation mapper.
	/// </summary>
	internal void CreateToolWindowHosts()
	{
		gdbSessionWindow = AddWindow(new ToolWindowHost2<GDBSessionToolControl, GDBSessionToolWindow, GDBSessionActivationReason>(toolWindowHost, Package));
		liveWatchWindow = AddWindow(new ToolWindowHost2<LiveWatchToolControl, LiveWatchToolWindow, LiveWatchActivationReason>(toolWindowHost, Package));
		visualWatchWindow = AddWindow(new ToolWindowHost2<VisualWatchToolControl, VisualWatchToolWindow, VisualWatchActivationReason>(toolWindowHost, Package));
		projectReportsWindow = AddWindow(new ToolWindowHost2<ProjectReportsToolControl, ProfilingReportsToolWindow, ProjectReportsActivationReason>(toolWindowHost, Package));
		codeExplorerWindow = AddWindow(new ToolWindowHost2<CodeExplorerToolControl, CodeExplorerToolWindow, CodeExplorerActivationReason>(toolWindowHost, Package));
		symbolFindResultsWindow = AddWindow(new ToolWindowHost2<SymbolFindResultsWPFControl, SymbolFindResultsToolWindow, SymbolFindResultsToolWindow.ActivationReason>(toolWindowHost, Package));
		sshConsoleWindow = AddWindow(new ToolWindowHost2<SshChannelToolControl, SSHChannelToolWindow, SSHConsoleActivationReason>(toolWindowHost, Package));
		advancedBuildLogWindow = AddWindow(new ToolWindowHost2<AdvancedBuildLogToolControl, AdvancedBuildLogToolWindow, AdvancedBuildLogActivationReason>(toolWindowHost, Package));

		addVisualWatchCommand = AddCommand(new DebugSessionMenuCommand(this, DebugSessionMenuCommand.AddVisualWatchId, DebugSessionMenuCommand.AddSelectionToVisualWatch));
		addLiveVariable = AddCommand(new DebugSessionMenuCommand(this, DebugSessionMenuCommand.AddLiveVariableId, DebugSessionMenuCommand.AddSelectionToLiveWatch));
		stepOverInterruptsCommand = AddCommand(new DebugSessionMenuCommand(this, DebugSessionMenuCommand.StepOverInterruptsId, DebugSessionMenuCommand.ToggleStepOverInterrupts,
			s => s.Backend?.StepContext != null, s => s.SupportsStepOverInterrupts));
		restartDeviceCommand = AddCommand(new DebugSessionMenuCommand(this, DebugSessionMenuCommand.RestartDeviceId, DebugSessionMenuCommand.RestartDevice,
			s => s.Backend is EspIdfDebugSettings));

		// The IDE-side host of panes, documents and the debugger; the add-in's code reaches it as
		// the session host (HostHelpers.AppServices.ProjectRegistry).
		if (outputPaneManager == null)
			outputPaneManager = new DebuggerToolHost(this, Package);
	}

	private DebugSessionMenuCommand AddCommand(DebugSessionMenuCommand command)
	{
		Package.CommandManager.RegisterGuidCommand(command);
		return command;
	}

	private T AddWindow<T>(T window) where T : ProjectSessionListener
	{
		_ToolWindows.Add(window);
		return window;
	}

	private void OnProjectClosing(IVsHierarchy hierarchy, bool removed)
	{
		HierarchyChanged?.Invoke(hierarchy);
	}

	/// <summary>The first startup project of the solution, or null when there is none.</summary>
	public Project StartupProject
	{
		get
		{
			var names = HostDte.Solution?.SolutionBuild?.StartupProjects as object[];
			string uniqueName = names?.FirstOrDefault() as string;
			if (uniqueName == null)
				return null;
			return new DebuggerToolHost.ProjectEnumerator(HostDte).AllProjects.FirstOrDefault(p => string.Equals(p.UniqueName, uniqueName, StringComparison.OrdinalIgnoreCase));
		}
	}

	/// <summary>The unique name of the solution's first startup project, or null when there is none.</summary>
	public string GetStartupProjectName()
	{
		var names = HostDte.Solution?.SolutionBuild?.StartupProjects as object[];
		return names?.FirstOrDefault() as string;
	}

	/// <summary>A handle of the loaded project with the unique name (case-insensitive), or null when no such project is loaded.</summary>
	public ProjectHandle GetProjectByUniqueName(string uniqueName)
	{
		if (string.IsNullOrEmpty(uniqueName))
			return null;
		var project = new DebuggerToolHost.ProjectEnumerator(HostDte).AllProjects.FirstOrDefault(p => string.Equals(p.UniqueName, uniqueName, StringComparison.OrdinalIgnoreCase));
		return project == null ? null : WrapProject(project, false);
	}

	/// <summary>A handle of the loaded project whose project file is at the path, or null when it is not loaded.</summary>
	public ProjectHandle GetProjectInfo(string projectFilePath)
	{
		if (string.IsNullOrEmpty(projectFilePath))
			return null;
		var project = ProjectSettingsLocator.FindProjectByFullPath(HostDte, projectFilePath);
		return project == null ? null : WrapProject(project, false);
	}

	/// <summary>
	/// Tells the C/C++ language service that the files or settings of the named project changed
	/// (for instance after include directories were added), so it reloads the project's
	/// configuration. A name that matches no loaded project is ignored.
	/// </summary>
	public void ReportProjectFilesChanged(string projectName)
	{
		if (string.IsNullOrEmpty(projectName))
			return;
		var project = new DebuggerToolHost.ProjectEnumerator(HostDte).AllProjects.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.UniqueName, projectName, StringComparison.OrdinalIgnoreCase));
		if (!string.IsNullOrEmpty(project?.FullName))
			Package.InvalidateLangaugeServiceSettingsForProject(project.FullName);
	}

	/// <summary>The package's C/C++ language service, or null while it has not been created.</summary>
	public GalleRio.CppEngine.ICppLanguageService GetCppLanguageService()
	{
		return Package.GetCppLanguageServiceInstance();
	}

	/// <summary>
	/// A handle of the project for the build and debug code. Without mustSucceed a project that
	/// cannot be wrapped gives null instead of an exception.
	/// </summary>
	public ProjectHandle WrapProject(Project project, bool mustSucceed)
	{
		try
		{
			return new ProjectWrapper(this, project);
		}
		catch
		{
			if (mustSucceed)
				throw;
			return null;
		}
	}

	/// <summary>
	/// Starts a debug session for the launch options; with noDebug the program runs without the
	/// debugger (its callers pass false for a normal debug launch).
	/// </summary>
	public void StartDebugSession(GDBSessionLaunchOptions options, bool noDebug)
	{
		bool debug = !noDebug;
		string xml = XmlTools.SaveObjectToString(options);
		var targets = new VsDebugTargetInfo4[1];
		targets[0].dlo = (uint)(debug ? DEBUG_LAUNCH_OPERATION.DLO_CreateProcess : DEBUG_LAUNCH_OPERATION.DLO_Custom);
		targets[0].bstrExe = "unused.exe";
		targets[0].bstrOptions = xml;
		targets[0].guidLaunchDebugEngine = GDBDebugEngine.EngineGuid;
		targets[0].guidPortSupplier = typeof(GDBPortSupplier).GUID;
		targets[0].bstrPortName = "$default";
		if (!debug)
			targets[0].LaunchFlags = (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;

		var debugger = Package.GetService<SVsShellDebugger, IVsDebugger4>() ?? throw new Exception("The IDE debugger is not available");
		var results = new VsDebugTargetProcessInfo[1];
		debugger.LaunchDebugTargets4(1, targets, results);
	}

	/// <summary>
	/// After a session ends, the program console stays visible when the building data is being
	/// reloaded or the session was terminated while it could reload it; otherwise it is hidden.
	/// </summary>
	public void SetConsoleVisibility(bool reloadingBuildData, bool terminatedWhileReloadable)
	{
		bool keep = reloadingBuildData || terminatedWhileReloadable;
		var window = Package.FindToolWindow(typeof(ProgramConsoleToolWindow), 0, false) as ProgramConsoleToolWindow;
		if (window?.Frame is IVsWindowFrame frame)
		{
			if (keep)
				frame.ShowNoActivate();
			else
				frame.Hide();
		}
	}

	/// <summary>Saves the project file when it has unsaved changes (for example after its settings were edited).</summary>
	public void SaveProject(Project project)
	{
		if (project == null)
			throw new ArgumentNullException(nameof(project));
		if (project.IsDirty || !project.Saved)
			project.Save("");
	}

	/// <summary>Saves the solution and its projects.</summary>
	public void SaveSolutions()
	{
		foreach (Project project in new DebuggerToolHost.ProjectEnumerator(HostDte).AllProjects)
		{
			if (project.IsDirty)
				project.Save("");
		}
		var solution = HostDte.Solution;
		if (!string.IsNullOrEmpty(solution?.FullName))
			solution.SaveAs(solution.FullName);
	}

	/// <summary>
	/// The launch XML of the project's settings for the platform, for the project system's debug
	/// launcher, with the engine and port supplier that run it.
	/// </summary>
	public static string GetProjectLaunchXml(string projectFile, string platform, out Guid engineGuid, out Guid portSupplierGuid)
	{
		engineGuid = GDBDebugEngine.EngineGuid;
		portSupplierGuid = typeof(GDBPortSupplier).GUID;
		string settingsFile = Path.ChangeExtension(projectFile, null) + "-" + platform + ".vkrnlsettings";
		if (!File.Exists(settingsFile))
			settingsFile = Path.ChangeExtension(projectFile, ".vkrnlsettings");
		var options = new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(settingsFile) };
		return XmlTools.SaveObjectToString(options);
	}

	public void Dispose()
	{
		if (_Disposed)
			return;
		_Disposed = true;
		if (Package.ProjectLoadMonitor != null)
			Package.ProjectLoadMonitor.ProjectClosing -= OnProjectClosing;
		(outputPaneManager as IDisposable)?.Dispose();
	}

	/// <summary>Finds the C++ project object of a loaded project through the package's project factory.</summary>
	private class ProjectLocatorAdapter : ProjectLocator
	{
		private readonly ConfigurationResolver _Resolver;

		public ProjectLocatorAdapter(ConfigurationResolver resolver)
		{
			_Resolver = resolver;
		}

		public GalleRio.IVCProject getVCProject(Solution solution, Project project)
		{
			return _Resolver.ToVcProject(solution, project);
		}
	}

	/// <summary>A handle of a loaded project that reaches it through the controller's project locator.</summary>
	internal class ProjectWrapper : ProjectHandle
	{
		public ProjectWrapper(AddInController controller, Project project)
			: base(controller._ProjectLocator, controller.Package.GetService<SVsSolution, IVsSolution>(), project)
		{
		}
	}

	/// <summary>
	/// Connects software tracing to the debug session: the session it works on, and whether the
	/// debugger is ready for trace requests.
	/// </summary>
	internal partial class TracingHost
	{
		public DebugSession Session { get; private set; }
		public bool DebuggerReady { get; private set; }

		public event Action<DebugSession> SessionAttached;

		public void AttachSession(DebugSession session)
		{
			Session = session;
			DebuggerReady = false;
			SessionAttached?.Invoke(session);
		}

		public void NotifyDebuggerReady()
		{
			DebuggerReady = true;
		}
	}
}
