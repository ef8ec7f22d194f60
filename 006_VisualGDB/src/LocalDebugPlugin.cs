using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of programs debugged with gdb on this computer (com.visualgdb.debug.local):
/// it makes a LocalDebugSubsystem, which launches gdb as the launch settings say, with no deployment.
/// </summary>
internal class LocalDebugPlugin : IAddressResolver2, IValueConverter2
{
	public const string LocalDebugSettingsTypeName = "com.visualgdb.debug.local";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		// Any other settings type stops session creation with an exception, not a null return.
		var settings = parameters.ProjectConfiguration.Debug as LocalDebugSubsystemSettings;
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(LocalDebugSubsystemSettings).Name}");

		return new LocalDebugSubsystem(parameters, settings, session, buildHost);
	}

	public string Name => LocalDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(LocalDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new LocalDebugSubsystemSettings();
}
