using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

/// <summary>
/// A kernel source for an embedded board's distribution (the DistroDetector's result for such a
/// board): its kernels are not built on the board itself but installed from prebuilt release
/// packages, after which the board gets the environment to build modules against the installed
/// release. Each supported distribution derives its own builder; DistroID is the ID that the
/// release packages of that distribution carry (their RelatedEmbeddedDistroID).
/// </summary>
internal abstract class KernelBuilder : IKernelReleaseSource
{
	/// <summary>The embedded distribution's ID, matched against the packages' RelatedEmbeddedDistroID.</summary>
	public abstract string DistroID { get; }

	/// <summary>
	/// Installs what building modules for <paramref name="release"/> needs on the target (its
	/// headers and build scripts), reporting each step through <paramref name="reporter"/>, and
	/// gives the directory on the target where the headers were installed.
	/// </summary>
	public abstract string InstallBuildDependencies(IBuildTask reporter, KernelRelease release, ZalmeZa.Commands.RemoteHostSettings target);

	public abstract LinuxDistributionInfo Distribution { get; }

	/// <summary>
	/// Builds the distribution's kernel of <paramref name="version"/> from its sources through the
	/// build session and installs it on the target (the remote target when there is one), giving
	/// the kernel's module build directory (Name) and whether the running kernel changed (Flag).
	/// </summary>
	public abstract NamedFlag Build(IBuildSettingsAccess session, KernelVersion version, TargetController remoteTarget, TargetController target, EmptyMarker progress);

	/// <summary>The copy of the sources of the kernel that Build made on this computer.</summary>
	public abstract string LocalSourceDirectory { get; }
	public abstract void GetPaths(IBuildSettingsAccess settings, out string sourcePath, out string buildPath);
	public abstract KernelSourceInfo CreateWizardStep(EnableState state, IBuildSettingsAccess settings);
	public abstract string GetReleaseName(IBuildSettingsAccess settings, KernelVersion version);
}
