using System;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The debug subsystem of Linux kernel projects (com.visualgdb.debug.linux.kernel): it makes a
/// KernelBuildInfo, which accepts only kernel project sessions and kernel build subsystems. A
/// trace-only connection starts a trace session instead of gdb (HighLevelParametersProvider).
/// </summary>
internal class LinuxKernelDebugPlugin : IAddressResolver2, IValueConverter2, HighLevelParametersProvider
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

	/// <summary>The trace parameters of a trace-only connection; null for the connections that gdb debugs.</summary>
	public VisualGDB.GDBSessionLaunchOptions.HighLevelSessionParameters GetParameters(object debugSettings)
		=> ((debugSettings as LinuxKernelDebugSubsystemSettings)?.KernelConnection as KernelConnectionSettings.TraceOnly)?.Parameters;

	public string Name => KernelDebugSettingsTypeName;
	public Type[] SupportedTypes => new[] { typeof(LinuxKernelDebugSubsystemSettings) };
	public Type TargetType => null;
	public object Convert(object upgrader) => new LinuxKernelDebugSubsystemSettings();
}
