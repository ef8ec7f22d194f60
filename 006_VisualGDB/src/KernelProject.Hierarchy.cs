using System;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.LinuxKernel;

/// <summary>
/// What the project hierarchy reads of a kernel module project beyond ProjectBase: its GUID, its
/// icons and its designer, which the project keeps under its own names; the start of its
/// configurations (a gdb session of the project) and, for the IntelliSense search, its loaded
/// settings and the kernel release project of its kernel version.
/// </summary>
partial class KernelProject : IDebugLauncher, KernelDTEProjectInfo
{
	public override Guid GetProjectGuid() => ProjectGuid;

	public override ImageList GetImageList() => ProjectImageList;

	public override Type GetPropertyPageType() => ContextType;

	void IDebugLauncher.k_6(BuildConfiguration configuration, bool noDebug) => LaunchGdbSession(GetConfiguration(configuration), false, noDebug);

	bool IDebugLauncher.j1_2(BuildConfiguration configuration) => CanOpen(GetConfiguration(configuration));

	VisualGDBProjectSettings2 KernelDTEProjectInfo.GetSettingsObject() => ProjectSettings2;

	void KernelDTEProjectInfo.RefreshKernelReleaseProjects(KernelVersion version) => ApplyKernelVersion(version);
}
