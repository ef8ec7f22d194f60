/*
 * Specializes the shared yum/dnf kernel build environment for Fedora. g++ is the compiler package
 * installed by ApplySetupOptions, debuginfo sections are enabled in the main and updates
 * repository files, and the expected debuginfo source path is derived from the release string.
 * GetPaths delegates to the base EnsureKernelSymbols.
 */
using System.Text.RegularExpressions;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualTTY;

internal class FedoraKernelBuildEnvironment : KernelBuildEnvironment, IProjectItemProcessor, IKernelReleaseSource
{
    public FedoraKernelBuildEnvironment(KernelVersion kernelVersion, LinuxDistributionInfo info) : base(kernelVersion, @"g++")
    {
        this.info = info;
    }

    public LinuxDistributionInfo Distribution => this.info;

    private readonly LinuxDistributionInfo info;

    public void GetPaths(IBuildSettingsAccess linux, out string kernelDebugSymbolFile, out string kernelDebugSymbolDirOrPackage)
    {
        this.EnsureKernelSymbols(linux, out kernelDebugSymbolFile, out kernelDebugSymbolDirOrPackage);
    }

    protected override void EnableDebugRepositories(IBuildSettingsAccess linux)
    {
        // Both files must exist; a missing first file throws before the second is touched.
        this.EnableRepoDebuginfo(linux, "fedora.repo");
        this.EnableRepoDebuginfo(linux, "fedora-updates.repo");
    }

    protected override string GetPreferredSourceDir()
    {
        // Unlike the CentOS pattern, only major.minor and the distribution tag are captured,
        // dropping the patch and build numbers; for 6.2.12-300.fc38.x86_64 the groups are 6.2 and
        // fc38.
        var regex = new Regex(@"^([0-9]+\.[0-9]+)\.[0-9]+-[0-9]+\.([^\.]+)\.");
        var match = regex.Match(KernelVersion.Release);

        if (match.Success)
        {
            //e.g.: /usr/src/debug/kernel-6.2.fc38/linux-6.2.12-300.fc38.x86_64
            return string.Format("/usr/src/debug/kernel-{0}.{1}/linux-{2}", match.Groups[1].ToString(), match.Groups[2].ToString(), this.KernelVersion.Release);
        }

        return null;
    }
}
