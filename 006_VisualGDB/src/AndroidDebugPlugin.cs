using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of Android apps (com.visualgdb.debug.android): it makes an
/// AndroidDebugSubsystem, which attaches gdb to the app on a device through adb and the NDK's
/// gdbserver.
/// </summary>
internal class AndroidDebugPlugin : IAddressResolver2, IValueConverter2
{
	public const string AndroidDebugSettingsTypeName = "com.visualgdb.debug.android";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		// Any other settings type stops session creation with an exception, not a null return.
		var settings = parameters.ProjectConfiguration.Debug as AndroidDebugSubsystemSettings;
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(AndroidDebugSubsystemSettings).Name}");

		return new AndroidDebugSubsystem(parameters, settings, session, buildHost);
	}

	public string Name => AndroidDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(AndroidDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new AndroidDebugSubsystemSettings();
}
