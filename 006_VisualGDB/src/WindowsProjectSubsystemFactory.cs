using System;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The project subsystem of projects built and run on this computer (com.visualgdb.project.windows):
/// it opens a WindowsProjectSubsystem, which has no remote host.
/// </summary>
class WindowsProjectSubsystemFactory : IBackendFactory, IValueConverter2
{
	public const string TypeId = "com.visualgdb.project.windows";

	public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
	{
		// Fails when the configured subsystem settings are of another type.
		var settings = project.ProjectConfiguration.Project as WindowsProjectSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(WindowsProjectSubsystemSettings).Name);
		return new WindowsProjectSubsystem(project, settings);
	}

	public string Name => TypeId;

	public Type[] SupportedTypes => new Type[] { typeof(WindowsProjectSubsystemSettings) };

	public Type TargetType => null;

	public object Convert(object obj)
	{
		return new WindowsProjectSubsystemSettings();
	}

	/// <summary>
	/// These projects are built on this computer only.
	/// </summary>
	public bool CanHandleRemoteBuilds(object obj)
	{
		return false;
	}
}
