using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of macOS kernel extensions (com.visualgdb.debug.kext): it makes a
/// KextDebugSubsystem, which deploys the extension to the target Mac and debugs it over KDP.
/// </summary>
internal class KextDebugPlugin : IAddressResolver2, IValueConverter2
{
	public const string KextDebugSettingsTypeName = "com.visualgdb.debug.kext";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		// Any other settings type stops session creation with an exception, not a null return.
		var settings = parameters.ProjectConfiguration.Debug as KEXTDebugSubsystemSettings;
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(KEXTDebugSubsystemSettings).Name}");

		return new KextDebugSubsystem(parameters, settings, session, buildHost);
	}

	public string Name => KextDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(KEXTDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new KEXTDebugSubsystemSettings();
}
