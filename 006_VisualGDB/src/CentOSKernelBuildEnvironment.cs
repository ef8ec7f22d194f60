/*
 * Specializes the shared yum/dnf kernel build environment for CentOS. It passes gcc-c++ as the
 * compiler package that ApplySetupOptions installs. It chooses which debuginfo repository files to
 * enable depending on whether the distribution version string mentions Stream, and it predicts
 * where the debuginfo package unpacks the kernel sources. GetPaths delegates to the base
 * EnsureKernelSymbols, which may install the symbol package.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualTTY;

class CentOSKernelBuildEnvironment : KernelBuildEnvironment, IProjectItemProcessor, IKernelReleaseSource
{
    public CentOSKernelBuildEnvironment(KernelVersion kernelVersion, LinuxDistributionInfo info) : base(kernelVersion, @"gcc-c++")
    {
        this.info = info;
        // Shell lines kept in the shared install settings: the first finds the first entry in
        // /sys/class/net starting with "e", the second finds the first file in network-scripts,
        // and the third rewrites that file's DEVICE= line to the found interface name.
        this.installSettings.Paths = new string[]
        {
            @"iface=`ls -1 /sys/class/net | grep -e ""^e"" | head -n 1`",
            @"ifscript=`ls -1 /etc/sysconfig/network-scripts | head -n 1`",
            @"sed -i /etc/sysconfig/network-scripts/$ifscript -e ""s/DEVICE=.*/DEVICE=$iface/"""
        };
    }

    private readonly LinuxDistributionInfo info;

    public LinuxDistributionInfo Distribution => this.info;
    public void GetPaths(IBuildSettingsAccess linux, out string kernelDebugSymbolFile, out string kernelDebugSymbolDirOrPackage)
    {
        this.EnsureKernelSymbols(linux, out kernelDebugSymbolFile, out kernelDebugSymbolDirOrPackage);
    }

    protected override void EnableDebugRepositories(IBuildSettingsAccess linux)
    {
        // Stream releases use one debuginfo repo file; other releases enable two, and
        // EnableRepoDebuginfo throws if either cannot be read.
        if (info.Version.Contains("Stream"))
        {
            this.EnableRepoDebuginfo(linux, "CentOS-Stream-Debuginfo.repo");
        }
        else
        {
            this.EnableRepoDebuginfo(linux, "CentOS-Debuginfo.repo");
            this.EnableRepoDebuginfo(linux, "base-debuginfo.repo");
        }

    }

    protected override string GetPreferredSourceDir()
    {
        // The capture keeps everything up to the dot before the architecture. For release
        // 1.2.3-4.abc.x86_64 it captures 1.2.3-4.abc, giving
        // /usr/src/debug/kernel-1.2.3-4.abc/linux-1.2.3-4.abc.x86_64. A null result makes
        // CreateWizardStep scan /usr/src/debug instead.
        var regex = new Regex(@"^([0-9]+\.[0-9]+\.[0-9]+-[0-9]+\.[^\.]+)\.");
        var match = regex.Match(KernelVersion.Release);

        if (match.Success)
        {
            return string.Format("/usr/src/debug/kernel-{0}/linux-{1}", match.Groups[1].ToString(), this.KernelVersion.Release);
        }

        return null;
    }
}
