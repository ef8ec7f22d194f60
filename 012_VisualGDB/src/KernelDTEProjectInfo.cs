using VisualGDB;
using VisualGDB.LinuxKernel;

/// <summary>
/// The project behind the hierarchy of a kernel module project: besides what every project
/// hierarchy shows, it gives the project's loaded settings and keeps the kernel release
/// projects of the solution in step with the project's kernel version.
/// </summary>
internal interface KernelDTEProjectInfo : HierarchyItemInfo
{
	/// <summary>The settings of the project as currently loaded (not re-read from disk).</summary>
	VisualGDBProjectSettings2 GetSettingsObject();

	/// <summary>Opens (or refreshes) the kernel release project of the given version for this project, so its sources are searched.</summary>
	void RefreshKernelReleaseProjects(KernelVersion version);
}
