using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The kernel a quick-debug project is bound to: the module build settings that name its kernel
/// version and cross-compiler.
/// </summary>
internal class KernelProjectConfig
{
	public readonly LinuxKernelModuleBuildSubsystemSettings Settings;

	public KernelProjectConfig(LinuxKernelModuleBuildSubsystemSettings settings)
	{
		Settings = settings;
	}
}
