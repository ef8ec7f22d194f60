using System;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The debug subsystem of Linux kernel projects (com.visualgdb.debug.linux.kernel): it makes a
/// KernelBuildInfo, which accepts only kernel project sessions and kernel build subsystems.
/// </summary>
internal class LinuxKernelDebugPlugin : IAddressResolver2, IValueConverter2
{
	public const string KernelDebugSettingsTypeName = "com.visualgdb.debug.linux.kernel";

	public IProjectDeployer CreateDebugSession(ProjectInfo2 parameters, IRemoteSession session, IBuildStepHost buildHost)
	{
		// Any other settings type stops session creation with an exception, not a null return.
		var settings = parameters.ProjectConfiguration.Debug as LinuxKernelDebugSubsystemSettings;
		if (settings == null)
			throw new Exception($"Invalid VisualGDB settings - expected {typeof(LinuxKernelDebugSubsystemSettings).Name}");

		return new KernelBuildInfo(parameters, settings, session, buildHost);
	}

	public string Name => KernelDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(LinuxKernelDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new LinuxKernelDebugSubsystemSettings();
}
