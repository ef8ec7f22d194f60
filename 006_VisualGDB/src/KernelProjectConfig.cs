using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems;
using VisualGDB.LinuxKernel.Subsystems;

/// <summary>
/// The build settings of a quick-debug kernel project: the kernel it is bound to, given by the
/// module build settings that name its kernel version and cross-compiler. The XML type name is
/// QuickDebugKernelSubsystem.QuickDebugSubsystemId, so saved settings map back to that subsystem.
/// </summary>
[XmlType(QuickDebugKernelSubsystem.QuickDebugSubsystemId)]
public class KernelProjectConfig : BuildSubsystemSettingsBase
{
	public LinuxKernelModuleBuildSubsystemSettings Settings = new LinuxKernelModuleBuildSubsystemSettings();
}
