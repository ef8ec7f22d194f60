using System;
using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The debug subsystem of embedded projects (com.visualgdb.debug.embedded): it makes an
/// EmbeddedDebugDeployer, whose sessions run the project's debug method through
/// EspIdfDebugSettings.
/// </summary>
internal class EmbeddedDebugPlugin : IAddressResolver2, IValueConverter2
{
	public const string EmbeddedDebugSettingsTypeName = "com.visualgdb.debug.embedded";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		// Any other settings type stops session creation with an exception, not a null return.
		var settings = parameters.ProjectConfiguration.Debug as EmbeddedDebugSubsystemSettings;
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(EmbeddedDebugSubsystemSettings).Name}");

		return new EmbeddedDebugDeployer(settings);
	}

	public string Name => EmbeddedDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(EmbeddedDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new EmbeddedDebugSubsystemSettings();
}
