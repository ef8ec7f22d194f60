using System;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The project subsystem of Linux kernel projects (com.visualgdb.project.linux.kernel): it opens a
/// LinuxKernelProjectSubsystem, which builds on the settings' build host.
/// </summary>
class LinuxKernelProjectSubsystemFactory : IBackendFactory, IValueConverter2
{
	public const string TypeId = "com.visualgdb.project.linux.kernel";

	public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
	{
		// Fails when the configured subsystem settings are of another type.
		var settings = project.ProjectConfiguration.Project as LinuxKernelProjectSubsystemSettings;
		if (settings == null)
			throw new Exception("Invalid VisualGDB settings - expected " + typeof(LinuxKernelProjectSubsystemSettings).Name);
		return new LinuxKernelProjectSubsystem(project, settings);
	}

	public string Name => TypeId;

	public Type[] SupportedTypes => new Type[] { typeof(LinuxKernelProjectSubsystemSettings) };

	public Type TargetType => null;

	public object Convert(object obj)
	{
		return new LinuxKernelProjectSubsystemSettings();
	}

	public bool CanHandleRemoteBuilds(object obj)
	{
		return true;
	}
}
