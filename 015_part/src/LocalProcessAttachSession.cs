/*
 * Attaches to a local process chosen from a process list, taking its path, pid, bitness, name and
 * caption from the AttachProcessInfo tag. CreateLaunchOptions builds settings from scratch: the
 * list's working directory as custom source directories, a dummy build pointing at the executable,
 * and local debug settings that run the list's command in attach-by-pid mode. Once GDB starts,
 * OnDebuggerStarted stops the target by pid and shows an error if that fails.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;

internal class LocalProcessAttachSession : AttachSessionBase
{
	public LocalProcessAttachSession(ProcessEnumerable actionSource, AttachProcessInfo attachTag, bool cookWithSudo) : base(actionSource)
	{
		_attachTag = attachTag;
		_actionSoure = actionSource;
		_cookWithSudo = cookWithSudo;
		_remoteExePath = attachTag.GetExePath();
		SessionInfo = new SessionInfo(attachTag.GetExePath(), attachTag.GetPid());
	}

	protected override string ExecutablePath
	{
		get { return _remoteExePath; }
	}

	public override string Architecture
	{
		// "x64" for 64-bit processes, "x86" otherwise.
		get { return _attachTag.Is64Bit ? "x64" : "x86"; }
	}

	public override int ProcessId
	{
		get { return _attachTag.GetProcessId(); }
	}

	protected override bool IsEngineBound
	{
		// Bound state here comes from the attach tag rather than from the engine state checked by
		// the base class.
		get { return _attachTag.IsAttached; }
	}

	public override string ProcessName
	{
		get { return _attachTag.FriendlyName; }
	}

	public override int GetName(enum_GETNAME_TYPE gn, out string name)
	{
		if (gn == enum_GETNAME_TYPE.GN_TITLE)
		{
			name = _attachTag.AttachCaption;
			return 0;
		}

		return base.GetName(gn, out name);
	}

	public override AttachLaunchOptions CreateLaunchOptions()
	{
		var settings = new VisualGDBProjectSettings2()
		{
			Project = new WindowsProjectSubsystemSettings()
			{
				CustomSourceDirectories = _actionSoure.WorkingDirectory
			}
		};

		settings.Build = new DummyBuildSubsystemSettings() { AbsoluteTargetPath = _attachTag.GetExePath() };
		// The constructor's cookWithSudo flag is passed on as GenerateCtrlBreakInsteadOfCtrlC.
		settings.Debug = new LocalDebugSubsystemSettings() { LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(_actionSoure.Command, SessionStartMode.AttachByPid), GenerateCtrlBreakInsteadOfCtrlC = _cookWithSudo };
		settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;

		var gdbInstance = new AttachLaunchOptions(null) { CookedSettings = settings };
		gdbInstance.AttachHandler = new ProcessAttachHandler(OnDebuggerStarted);
		return gdbInstance;
	}

	/// <summary>
	/// When StopAfterPortInitialized fails, any feedback text it returns is included in the error;
	/// without feedback a generic message is shown.
	/// </summary>
	private void OnDebuggerStarted(ProcessHandle handle)
	{
		string feedback;
		if (!((UnixPortDefaultImpl)(object)handle).StopAfterPortInitialized(_attachTag.GetPid(), out feedback, false))
		{
			if (!string.IsNullOrEmpty(feedback))
			{
				UserMessages.ShowError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.", feedback);
				return;
			}
			UserMessages.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions. If attaching to a system process, ensure that GDB is run from the root account.");
		}
	}

	AttachProcessInfo _attachTag;
	ProcessEnumerable _actionSoure;
	bool _cookWithSudo;
	string _remoteExePath;
}
