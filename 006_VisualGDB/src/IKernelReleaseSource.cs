/*
 * Supplies a Linux distribution, source and build paths read from build settings, a wizard step,
 * and a release name for a kernel version.
 */
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;

internal interface IKernelReleaseSource {
    void GetPaths(IBuildSettingsAccess settings, out string sourcePath, out string buildPath);
    KernelSourceInfo CreateWizardStep(EnableState state, IBuildSettingsAccess settings);
    LinuxDistributionInfo Distribution { get; }
    string GetReleaseName(IBuildSettingsAccess settings, KernelVersion version);
}
