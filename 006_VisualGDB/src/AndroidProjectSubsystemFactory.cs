using System;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The project subsystem of Android projects (com.visualgdb.project.android): it opens an
/// AndroidProjectSubsystem, which needs no host of its own.
/// </summary>
class AndroidProjectSubsystemFactory : IBackendFactory, IValueConverter2
{
	public const string TypeId = "com.visualgdb.project.android";

	public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
	{
		// Fails when the configured subsystem settings are of another type.
		var settings = project.ProjectConfiguration.Project as AndroidProjectSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(AndroidProjectSubsystemSettings).Name);
		return new AndroidProjectSubsystem(project, settings);
	}

	public string Name => TypeId;

	public Type[] SupportedTypes => new Type[] { typeof(AndroidProjectSubsystemSettings) };

	public Type TargetType => null;

	public object Convert(object obj)
	{
		return new AndroidProjectSubsystemSettings();
	}

	/// <summary>
	/// Android projects are built on this computer with its NDK.
	/// </summary>
	public bool CanHandleRemoteBuilds(object obj)
	{
		return false;
	}
}
