/*
 * Turns a project's Gradle build settings into an AndroidBuildDelegate build host. Name returns
 * the same string as the XmlType on AndroidGradleBuildSubsystemSettings.
 */
using System;
using VisualGDB.Backend.Subsystems.Build;

internal class AndroidGradleBuildSubsystemFactory : IRequestHandler, IValueConverter2
{
	public const string SettingsXmlTypeName = "com.visualgdb.build.android.gradle";

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		AndroidGradleBuildSubsystemSettings settings = project.ProjectConfiguration.Build as AndroidGradleBuildSubsystemSettings;
		// A null Build and a settings object of any other type both fail here, because the as cast
		// yields null for either.
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(AndroidGradleBuildSubsystemSettings).Name);
		return new AndroidBuildDelegate(project, settings, session);
	}

	public string Name
	{
		get { return SettingsXmlTypeName; }
	}

	public Type[] SupportedTypes
	{
		get { return new Type[] { typeof(AndroidGradleBuildSubsystemSettings) }; }
	}

	public Type TargetType
	{
		get { return null; }
	}

	public object Convert(object value)
	{
		// The argument is ignored, so every call returns new settings with default field values.
		return new AndroidGradleBuildSubsystemSettings();
	}
}
