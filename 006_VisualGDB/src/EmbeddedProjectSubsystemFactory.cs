using System;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// The project subsystem of embedded projects (com.visualgdb.project.embedded): it opens an
/// EmbeddedProjectSubsystem, which has no remote host.
/// </summary>
class EmbeddedProjectSubsystemFactory : IBackendFactory, IValueConverter2
{
	public const string TypeId = "com.visualgdb.project.embedded";

	public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
	{
		// Fails when the configured subsystem settings are of another type.
		var settings = project.ProjectConfiguration.Project as EmbeddedProjectSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(EmbeddedProjectSubsystemSettings).Name);
		return new EmbeddedProjectSubsystem(project, settings, stage);
	}

	public string Name => TypeId;

	public Type[] SupportedTypes => new Type[] { typeof(EmbeddedProjectSubsystemSettings) };

	public Type TargetType => null;

	public object Convert(object obj)
	{
		return new EmbeddedProjectSubsystemSettings();
	}

	/// <summary>
	/// Embedded projects are built on this computer with its cross-toolchain.
	/// </summary>
	public bool CanHandleRemoteBuilds(object obj)
	{
		return false;
	}
}
