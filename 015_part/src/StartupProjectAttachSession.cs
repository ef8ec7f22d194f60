/*
 * Attaches to a pid on a remote host, preferring the startup project's settings when it is a
 * directly debugged Linux project deployed to the same host as the process list. The global
 * UseProjectSettingsWhenAttaching option chooses between reusing them, asking the user, or
 * skipping, and a "do not show again" answer is saved. Reuse swaps the project's GDB launch
 * parameters for attach-by-pid ones copied from its current launch. A failure, host mismatch or
 * declined reuse falls back to settings built from the process list's action.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using ZalmeZa.Commands;
using System;
using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.WPF;
using VisualGDBProjectHelpers;

/// <summary>
/// Attach to specified PID, but use project settings
/// </summary>
internal class StartupProjectAttachSession : AttachSessionBase
{
	ProcessListEnumerable _processList;
	string _targetPath;
	int _pid;
	string _remoteHostName;
	string _title;
	string _programName;

	/// <summary>
	/// title and programName default to null, which is then what GetName(GN_TITLE) and ProgramName
	/// return.
	/// </summary>
	public StartupProjectAttachSession(ProcessListEnumerable processList, string targetPath, int pid, string remoteHostName, string title = null, string programName = null) : base(processList)
	{
		_targetPath = targetPath;
		_pid = pid;
		_processList = processList;
		_remoteHostName = remoteHostName;
		_title = title;
		_programName = programName;
		SessionInfo = new SessionInfo(targetPath, pid);
	}

	protected override string ProgramPath
	{
		get { return _targetPath; }
	}

	public override string RemoteHostName
	{
		get { return _remoteHostName; }
	}

	public override string ProgramName
	{
		get { return _programName; }
	}

	public override int GetName(enum_GETNAME_TYPE gn, out string name)
	{
		if (gn == enum_GETNAME_TYPE.GN_TITLE)
		{
			name = _title;
			return 0;
		}

		return base.GetName(gn, out name);
	}

	public override AttachLaunchOptions CreateLaunchOptions()
	{
		try
		{
			// With the option set to No, the startup project is not loaded at all.
			if (VisualGDBPackage.Instance.Settings.Common.Debug.UseProjectSettingsWhenAttaching != VisualGDBSettings.YesNoAsk.No)
			{
				VisualGDBPackage.TraceDebugCategory.DebugFormat("Checking if we can reuse startup project settings while attaching...");

				var engine = VisualGDBPackage.Instance.Engine;
				var startupProject = engine.GetProject(engine.StartupProjectName);
				// Each of these throws is caught below and leads to the fallback settings.
				if (startupProject == null)
					throw new Exception("Could not find startup project: " + engine.StartupProjectName);
				var t = startupProject.QueryConfigFileInfo(null);
				var cfg = SettingsUtils.Load(t);
				var linux = cfg.Project as LinuxProjectSubsystemSettings;
				if (linux == null)
					throw new Exception("Startup project is not a Linux project");
				var dd = cfg.Debug as DirectDebugSubsystemSettingsBase;
				if (dd == null)
					throw new Exception("Not a directly debugged project");
				var currentLaunch = dd.LaunchGDBSettings;

				// The deployment host falls back to one found from the build host; its name must
				// equal the process list's remote host name for reuse.
				var targetHost = linux.DeploymentHost ?? VisualGDBPackage.Instance.HostSettings.GetDeploymentHostByBuildHost(linux.BuildHost, true);
				if (targetHost?.HostName == ((CustomActionWithSingleHost)_processList.Action).RemoteHost.HostName)
				{
					// try to reuse the startup project settings
					bool useProjectSettings;
					// Yes and No decide directly; any other value asks the user.
					switch (VisualGDBPackage.Instance.Settings.Common.Debug.UseProjectSettingsWhenAttaching)
					{
						case VisualGDBSettings.YesNoAsk.Yes:
							useProjectSettings = true;
							break;

						case VisualGDBSettings.YesNoAsk.No:
							useProjectSettings = false;
							break;

						default:
							{
								bool dontAsk = false;
								useProjectSettings = AdvancedMessageBox.Show($"Do you want to inherit path mappings and other settings from {Path.GetFileNameWithoutExtension(startupProject.UniqueName)}?", AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref dontAsk, new System.Windows.Forms.DialogResult[] { System.Windows.Forms.DialogResult.Yes, System.Windows.Forms.DialogResult.No }) == System.Windows.Forms.DialogResult.Yes;
								if (dontAsk)
								{
									// The answer is persisted as Yes or No only when the box is
									// ticked.
									VisualGDBPackage.Instance.Settings.Common.Debug.UseProjectSettingsWhenAttaching = useProjectSettings ? VisualGDBSettings.YesNoAsk.Yes : VisualGDBSettings.YesNoAsk.No;
									VisualGDBPackage.Instance.Settings.Save();
								}

								break;
							}
					}

					// The new parameters keep the GDB executable, environment and remote host
					// override, plus the main program and gdbserver settings when the current
					// launch type has them, with port 2000 when it has none.
					if (useProjectSettings)
					{
						// Clone LaunchGDBSettings from the startup project
						dd.LaunchGDBSettings = new GDBLaunchParametersAttach
						{
							AttachMode = AutoAttachMode.AttachByPID,
							AutoAttachPID = _pid,
							DebuggedProgram = (currentLaunch as GDBLaunchParametersWithMainEXE)?.DebuggedProgram,
							GDBEnvironment = currentLaunch.GDBEnvironment,
							GDBExe = currentLaunch.GDBExe,
							GDBServerOverride = (currentLaunch as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerOverride,
							GDBServerPort = (currentLaunch as GDBLaunchParametersWithMainEXEAndOptionalGDBServer)?.GDBServerPort ?? 2000,
							RemoteHostOverride = currentLaunch.RemoteHostOverride
						};

						// Sudo is forced on only for remote debug settings when the process list
						// asks about sudo; otherwise the project's value stays.
						if (_processList.AskAboutSudo && dd is RemoteDebugSubsystemSettings)
							(dd as RemoteDebugSubsystemSettings).RunGDBUnderSudo = true;

						// This path returns without an attach handler, unlike the fallback below.
						return new AttachLaunchOptions(ProjectLaunchInfo.FromProject(startupProject, cfg))
						{
							CookedSettings = cfg
						};
					}
				}
			}
		}
		catch (Exception ex)
		{
			VisualGDBPackage.TraceDebugCategory.TraceException(ex, "Failed to load startup project settings");
		}

		// Fallback: a Linux project built on the process list's remote host, a dummy build naming
		// the target path and a fixed toolchain id, and remote debug running the list's command in
		// attach-by-pid mode.
		var settings = new VisualGDBProjectSettings2()
		{
			Project = new LinuxProjectSubsystemSettings()
			{
				BuildHost = ((CustomActionWithSingleHost)_processList.Action).RemoteHost,
			}
		};

		settings.Build = new DummyBuildSubsystemSettings() { AbsoluteTargetPath = _targetPath, ToolchainID = new BSPEngine.ToolchainKey { ID = "com.dravidor.toolchain.default-gcc" } };
		settings.Debug = new RemoteDebugSubsystemSettings()
		{
			RunGDBUnderSudo = _processList.AskAboutSudo,
		};

		(settings.Debug as DirectDebugSubsystemSettingsBase).LaunchGDBSettings = GDBLaunchParametersCustom.FromCommandLineAction(_processList.Action, SessionStartMode.AttachByPid);

		settings.Debug.AdditionalGDBSettings.StepIntoNewInstanceEntry = null;
		var engineOptions = new AttachLaunchOptions(null)
		{
			CookedSettings = settings
		};
		engineOptions.AttachHandler = new ProcessAttachHandler(OnDebuggerStarted);

		return engineOptions;
	}

	/// <summary>
	/// Stops the target by the constructor's pid and shows an error with GDB's feedback, or a
	/// generic one, when that fails.
	/// </summary>
	private void OnDebuggerStarted(ProcessHandle handle)
	{
		string feedback;
		if (!((UnixPortDefaultImpl)(object)handle).StopAfterPortInitialized(_pid, out feedback, false))
		{
			if (!string.IsNullOrEmpty(feedback))
			{
				UserMessages.ShowError("Cannot attach to the process. GDB has reported the following error:\n{0}\nPlease ensure that you have sufficient security permissions.", feedback);
				return;
			}
			UserMessages.ShowError("Cannot attach to the process. Please ensure that you have sufficient security permissions.");
		}
	}
}
