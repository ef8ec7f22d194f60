/*
 * Connects debugger session lifecycle callbacks to the add-in's tool windows, memory windows and
 * commands. StartSession and OnSessionActivated bring the session window forward. OnSessionStarted
 * records the current GdbDebugSession and wires the memory windows, tool windows and commands to
 * its options. OnSessionClosed clears that state and disables the windows again. Reload flags
 * captured at session start are read and then cleared by _OnDebuggerTerminated.
 */
using System;
using System.IO;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend;
using VisualGDB.VSPackage;

class DebugSessionManager : DebugEventsBase, IDebugSessionObserver
{
	public static bool IsSessionActive;
	private readonly VisualGDBPackageCommon _Package;
	private readonly AddInController _PkgInstance;
	/// <summary>
	/// Set from the final flag of OnSessionClosed and read at termination.
	/// </summary>
	private bool _IsTerminating;
	private GdbDebugSession _CurrentSession;
	/// <summary>
	/// Set together with _CanReloadBuildingDataOnStop from the device when a session starts, and
	/// cleared once termination has used them.
	/// </summary>
	private bool _IsReloadingBuildingDataOnStop;
	private bool _CanReloadBuildingDataOnStop;
	private bool _KeepTerminalOpen;

	public event Action SessionStopped;

	/// <summary>
	/// Created by the IDE-side host (DebuggerToolHost) with the package and the add-in whose tool
	/// windows follow the sessions.
	/// </summary>
	public DebugSessionManager(VisualGDBPackageCommon package, AddInController pkgInstance)
	{
		_Package = package;
		_PkgInstance = pkgInstance;
	}

	public GdbDebugSession Session { get => _CurrentSession; private set => _CurrentSession = value; }

	public void OpenProjectReport(ProjectReportFileInfo report, bool autoOpenSource)
	{
		if (!File.Exists(report.FullPath))
			return;

		_PkgInstance.projectReportsWindow?.ShowFor(ProjectReportsActivationReason.ReportCreated, c => c.Controller.OnProfilingReportCreated(report));

		if (autoOpenSource)
			ServiceLocator.Instance.GetIdeServices().OpenFile(report.FullPath, -1, -1, ReportKind.Default);
	}

	public void OnSessionStarting()
	{
	}

	public void OnSessionClosed(bool final)
	{
		// Stored before the session is dropped so termination handling knows whether this close
		// was final.
		_IsTerminating = final;
		Session = null;
		// On the main thread, the reset raises SessionStopped and detaches the
		// step-over-interrupts and restart-device commands from the old session.
		ServiceLocator.InvokeOnMainThread(_OnSessionReset);

		foreach (var p in _PkgInstance.ToolWindows)
			p.DisableAsync();

		_PkgInstance.addVisualWatchCommand.Available = false;
		_PkgInstance.addLiveVariable.Available = false;
		_Package.GetCppLanguageServiceInstance()?.SetCurrentlyDebuggedProject(null);
	}

	public SessionAnswer GetBreakInsteadOfContinue()
	{
		var session = Session;
		// Null when no session is current; otherwise an answer built from whether that session's
		// memory window is shown.
		return session == null ? null : new SessionAnswer(session.MemoryWindowShown);
	}

	public void OnSessionStopping()
	{
	}

	/// <summary>Told by the gdb session adapter (HostHelpers.DefaultContext.SessionObserver) of each session that attached to its gdb.</summary>
	void IDebugSessionObserver.OnSessionStarted(DebugSession session, DebuggerSession gdb) => StartSession(session, gdb);

	public void StartSession(DebugSession resultingSession, DebuggerSession sessionSettings)
	{
		// Both the session window and the debug stack model are updated inside InvokeOnMainThread;
		// a null anywhere in the IDE services chain skips the stack attach.
		ServiceLocator.InvokeOnMainThread(() =>
		{
			_PkgInstance.gdbSessionWindow.ShowFor(GDBSessionActivationReason.SessionStarting, c => c.OnSessionStarting(resultingSession, sessionSettings));
			ServiceLocator.Instance.GetIdeServices()?.GetDebugWindows()?.Model?.DebugStack?.AttachGDBSession(resultingSession);
		});
	}

	public void OnSessionStarted(DebugSession obj)
	{
		// For a non-gdb session, sess and sessionInfo are null. Memory windows then get a null
		// accessor, tool windows are navigated with nulls, and both commands become unavailable.
		var sess = obj as GdbDebugSession;
		var sessionInfo = sess?.SessionOptions;
		Session = sess;
		SessionStopped?.Invoke();

		// A failure to attach tracing is swallowed so the memory and tool windows below are still
		// wired to the session.
		try
		{
			_PkgInstance.tracingHost?.AttachSession(obj);
		}
		catch
		{
		}

		var sessionSettings = sessionInfo?.GetSessionSettings();
		var target = sessionInfo?.Target;
		var memoryAccessor = sessionInfo?.GetMemoryAccessor();

		// Memory tool window instances 0 through 3 are looked up without being created; only
		// windows that already exist get the accessor, tagged with their index.
		for (int i = 0; i < 4; i++)
		{
			var memoryWindow = _Package.FindToolWindow(typeof(AdvancedMemoryToolWindow), i, false) as AdvancedMemoryToolWindow;
			if (memoryWindow != null)
				memoryWindow.GetControl(true).AttachMemoryAccessor(i, memoryAccessor);
		}

		// A window whose RaiseNavigation throws is treated like one that declined the session and
		// is force-disabled.
		foreach (var p in _PkgInstance.ToolWindows)
		{
			bool attached = false;
			try
			{
				attached = p.RaiseNavigation(sessionSettings, target, sessionInfo);
			}
			catch
			{
			}

			if (!attached)
				p.ForceDisable();
		}

		_PkgInstance.addVisualWatchCommand.Available = sessionSettings != null;
		_PkgInstance.addLiveVariable.Available = target?.Device is IRunnableService;
		_PkgInstance.stepOverInterruptsCommand.SessionWrapper = sessionInfo;
		_PkgInstance.restartDeviceCommand.SessionWrapper = sessionInfo;

		// Example: a device whose CanReloadBuildingData returns true sets both flags true; with no
		// target or device both are false.
		_IsReloadingBuildingDataOnStop = _CanReloadBuildingDataOnStop = sessionInfo?.Target?.Device?.CanReloadBuildingData() ?? false;
		_KeepTerminalOpen = sessionInfo?.GetProjectSettings()?.DeviceTerminalSettings?.KeepOpenAfterExit ?? false;

		// The language service learns the debugged project only when the settings have a saved
		// file name. Lookup failures leave its previous value in place.
		var cppService = _Package.GetCppLanguageServiceInstance();
		if (cppService != null && sessionInfo != null)
		{
			if (sessionInfo.GetProjectSettings()?.SavedFileName != null)
			{
				try
				{
					var project = ProjectSettingsLocator.FindProjectBySettingsName(_PkgInstance.HostDte, sessionInfo.GetProjectSettings().SavedFileName);
					cppService.SetCurrentlyDebuggedProject(project?.FullName);
				}
				catch
				{
				}
			}
		}
	}

	private void _OnDebuggerTerminated(EnvDTE.dbgEventReason reason)
	{
		var ctl = _PkgInstance.gdbSessionWindow.GetControl();

		if (ctl != null)
			ctl.ProgressPresenter.Deactivate();
		IsSessionActive = false;
		// The second argument is true only when reloading was possible and the last
		// OnSessionClosed was final.
		_PkgInstance.SetConsoleVisibility(_IsReloadingBuildingDataOnStop, _CanReloadBuildingDataOnStop && _IsTerminating);

		// Cleared so a later termination without a new session start does not reuse this session's
		// flags.
		_IsReloadingBuildingDataOnStop = _CanReloadBuildingDataOnStop = false;
	}

	private void _OnDebuggerIdle(EnvDTE.dbgEventReason reason)
	{
		// While no session is active, each tool window is force-disabled, and one window's failure
		// does not stop the rest.
		if (!IsSessionActive)
			foreach (var p in _PkgInstance.ToolWindows)
			{
				try { p.ForceDisable(); } catch { }
			}
	}

	public void OnSessionActivated(DebugSession obj)
	{
		if (obj is GdbDebugSession)
		{
			_PkgInstance.gdbSessionWindow.ShowFor(GDBSessionActivationReason.SessionStarting, c => c.OnSessionStarting());

			foreach (var p in _PkgInstance.ToolWindows)
				p.EnableAsync();
		}
	}

	private void _OnSessionReset()
	{
		try
		{
			// Subscriber exceptions are ignored so the commands below are always detached from the
			// old session.
			SessionStopped?.Invoke();
		}
		catch
		{
		}

		_PkgInstance.stepOverInterruptsCommand.SessionWrapper = null;
		_PkgInstance.restartDeviceCommand.SessionWrapper = null;
	}
}
