/*
 * Resolve turns the build settings of a project's configuration into a subsystem bound to the
 * given session, and Convert yields default settings.
 */
using System;
using VisualGDB.Backend.Subsystems.Build;

/// <summary>
/// The ndk-build subsystem of Android projects (com.visualgdb.build.android): it makes an
/// AndroidNDKBuildSubsystem, which accepts only Android project sessions.
/// </summary>
internal class AndroidBuildSubsystemFactory : IRequestHandler, IValueConverter2
{
	public const string SettingsXmlTypeName = "com.visualgdb.build.android";

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		AndroidBuildSubsystemSettings settings = project.ProjectConfiguration.Build as AndroidBuildSubsystemSettings;
		// A missing Build entry, or settings of any other type, ends here with an exception
		// instead of a subsystem.
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(AndroidBuildSubsystemSettings).Name);
		return new AndroidNDKBuildSubsystem(project, settings, session);
	}

	public string Name => SettingsXmlTypeName;

	public Type[] SupportedTypes => new Type[] { typeof(AndroidBuildSubsystemSettings) };

	public Type TargetType => null;

	public object Convert(object value)
	{
		// The incoming value is ignored, and each call returns new default settings.
		return new AndroidBuildSubsystemSettings();
	}
}
