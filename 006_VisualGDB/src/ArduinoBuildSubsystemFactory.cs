using System;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

/// <summary>
/// The build subsystem of Arduino projects (com.visualgdb.build.external.arduino, with its
/// per-configuration extension): it makes an ArduinoBuildSubsystem, which reads the settings itself.
/// </summary>
class ArduinoBuildSubsystemFactory : IRequestHandler, IValueConverter2
{
	public const string SubsystemIdValue = "com.visualgdb.build.external.arduino";

	public string Name => SubsystemIdValue;

	public Type[] SupportedTypes => new Type[] { typeof(ArduinoBuildSubsystemSettings), typeof(ArduinoBuildSubsystemSettingsExtension) };

	public Type TargetType => null;

	public object Convert(object setting)
	{
		return new ArduinoBuildSubsystemSettings();
	}

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		return new ArduinoBuildSubsystem(project, session);
	}
}
