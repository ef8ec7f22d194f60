using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

/// <summary>
/// Debug subsystem of Android apps: the app is installed on the device by the build, so there is
/// nothing to deploy or map; a session attaches gdb to the app through adb (AndroidDebugSession).
/// </summary>
internal class AndroidDebugSubsystem : IProjectDeployer, IResourceHolder, IDisposable
{
	AndroidDebugSubsystemSettings _Settings;

	public AndroidDebugSubsystem(ProjectInfo2 project, AndroidDebugSubsystemSettings settings, IRemoteSession session, IBuildStepHost buildHost)
	{
		_Settings = settings;
	}

	public void Dispose()
	{
	}

	public void MapSourceDirectory(SourceDirMapping mapping)
	{
	}

	public SourcePathMapper CreateSourceMapper(VariableManager variables)
	{
		return null;
	}

	public ISessionController CreateDebugSession(ProjectContext4 context, GDBSessionLaunchOptions options)
	{
		// Editions without this feature cancel the debug session before the usage counter is
		// incremented, as the Android project subsystem does.
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Debugger, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support Android projects.", new object[0]);
			throw new OperationCanceledException();
		}

		VisualKernelConstants.IncrementUsageCounter("dbgAndroid");
		return new AndroidDebugSession(context, _Settings, options);
	}

	public string InfoText => null;

	public string ExtraInfo => null;

	public ProjectSettingsContext CreateSettingsPage(ProjectContext3 project, IBuildContext2 buildContext, IToolchainConfigurator configurator, object state)
	{
		return null;
	}

	public void Apply(IDataSink sink)
	{
		SubsystemRegistrar.RegisterGdbPages(sink);
	}
}
