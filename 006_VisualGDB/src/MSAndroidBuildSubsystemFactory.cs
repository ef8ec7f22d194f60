/*
 * Builds an MSAndroidBuildSubsystem host from the project's MSAndroidBuildSubsystemSettings. Name
 * mirrors that class's XmlType, and SupportedTypes lists only that class.
 */
using System;
using VisualGDB.Backend.Subsystems.Build;

internal class MSAndroidBuildSubsystemFactory : IRequestHandler, IValueConverter2
{
	public const string SettingsXmlTypeName = "com.visualgdb.build.msandroid";

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		MSAndroidBuildSubsystemSettings settings = project.ProjectConfiguration.Build as MSAndroidBuildSubsystemSettings;
		// Fails both when Build is null and when it holds a different settings type.
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(MSAndroidBuildSubsystemSettings).Name);
		return new MSAndroidBuildSubsystem(project, settings, session);
	}

	public string Name
	{
		get { return SettingsXmlTypeName; }
	}

	public Type[] SupportedTypes
	{
		get { return new Type[] { typeof(MSAndroidBuildSubsystemSettings) }; }
	}

	public Type TargetType
	{
		get { return null; }
	}

	public object Convert(object value)
	{
		// The incoming value is ignored, so every result is a new settings object with default
		// fields.
		return new MSAndroidBuildSubsystemSettings();
	}
}
