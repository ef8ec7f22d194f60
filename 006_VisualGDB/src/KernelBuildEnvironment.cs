/*
 * Provides kernel sources, headers and debug symbols on RPM-based distributions by running yum or
 * dnf commands on the Linux machine through IBuildSettingsAccess. Subclasses supply the compiler
 * package, the debuginfo repository files and an optional preferred source directory, and the base
 * class does the rest. CanUseDNF is evaluated again for each operation and decides, through Invoke
 * and the YumCommands table, whether a command goes to dnf or to the yum-era tool. Source trees
 * come either from /usr/src/debug or from preparing the source RPM in a per-release rpmbuild copy.
 * When a package is missing, TryUpdateKernel can be offered, and its success ends the wizard with
 * OperationCanceledException so the user can reboot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Serialization;
using MeldeTia.Tools;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using VisualGDB.LinuxKernel.SymbolInstallers;
using VisualTTY;

internal abstract class KernelBuildEnvironment
{
    /// <summary>
    /// GetReleaseName and EnsureKernelSymbols install these before any kernel-devel or
    /// kernel-debuginfo package; the list always includes gcc-c++, whatever the subclass's
    /// buildPackages holds.
    /// </summary>
    public const string BuildToolPackages = "openssl-devel elfutils-libelf-devel flex bison gcc-c++ make";

    /// <summary>
    /// Exposed through Settings; CentOS fills its Paths in its constructor, and Fedora leaves them
    /// unset.
    /// </summary>
    protected ItemPathGroup installSettings = new ItemPathGroup()
    {
        Name = "legacyio"
    };
    /// <summary>
    /// Called from ApplySetupOptions and, before a debuginfo package is installed, from
    /// EnsureKernelSymbols.
    /// </summary>
    protected abstract void EnableDebugRepositories(IBuildSettingsAccess linux);

    protected KernelBuildEnvironment(KernelVersion kernelVersion, string buildPackages)
    {
        this.KernelVersion = kernelVersion;
        this.buildPackages = buildPackages;
        // Built once here and returned by StructuredVersion, so every caller receives the same key
        // object.
        this.cachedKernelVersion = new VersionKey(this.KernelVersion.AsStructured);
    }

    /// <summary>
    /// This method modifies the .repository file and set enabled=1 for the debuginfo repository.
    /// </summary>
    /// <param name="file"> the name of the repository file that should be modified</param>
    protected void EnableRepoDebuginfo(IBuildSettingsAccess linux, string file)
    {
        // Only files under /etc/yum.repos.d are handled; a null read aborts with an exception
        // naming the file.
        var path = "/etc/yum.repos.d/" + file;
        string doc = linux.ReadSetting(path);

        if (doc == null)
        {
            throw new Exception("Cannot read " + file);
        }

        bool isDebugInfoSection = false;
        var enabledMatch = new Regex(@"^[ \t]*enabled[ \t]*=[ \t]*(0|1)");

        bool modified = false;
        // Walks the document by offsets so that pos stays the absolute start of the current line
        // in doc, which the replacement below relies on; next becomes -1 after the last line,
        // ending the loop.
        for (int pos = 0, next; pos != -1; pos = next)
        {
            int nlPos = doc.IndexOf('\n', pos);
            string line;
            if (nlPos == -1)
            {
                next = -1;
                line = doc.Substring(pos);
            }
            else
            {
                next = nlPos + 1;
                line = doc.Substring(pos, nlPos - pos);
            }

            {
                // Text after # is dropped before matching, so a commented-out enabled= line is
                // ignored.
                int commentPos = line.IndexOf('#');
                if (commentPos != -1)
                {
                    line = line.Substring(0, commentPos);
                }
            }

            // A header line sets the state. Sections whose header ends with -debuginfo], or is
            // exactly [debug] or [debuginfo], count as debuginfo sections, and every other header
            // clears the state. Headers must start at the first column and match exactly after
            // comment removal.
            if (line.StartsWith("["))
            {
                if (line.EndsWith("-debuginfo]") || line == "[debug]" || line == "[debuginfo]")
                {
                    isDebugInfoSection = true;
                }
                else
                {
                    isDebugInfoSection = false;
                }
            }

            if (isDebugInfoSection)
            {
                // Only the first enabled= line in any debuginfo section is considered. If it is
                // already 1, the loop stops with nothing modified, so later debuginfo sections are
                // not examined.
                var match = enabledMatch.Match(line);
                if (match.Success)
                {
                    var newValue = match.Groups[1].ToString();
                    if (newValue == "1")
                    {
                        break;
                    }

                    // The group index is relative to the stripped line, which begins at pos, so
                    // the sum is the digit's offset in doc. Example: the line enabled=0 at pos 120
                    // gives replacePos 128.
                    var replacePos = pos + match.Groups[1].Index;
                    // Checks that the offset still points at the captured digit before splicing.
                    if (replacePos >= doc.Length || doc[replacePos] != newValue[0])
                    {
                        throw new Exception("Internal error parsing repository file");
                    }

                    // Swaps that single character for 1 and stops, so at most one section is
                    // enabled per call.
                    doc = doc.Substring(0, replacePos) + "1" + doc.Substring(replacePos + 1);
                    modified = true;
                    break;
                }
            }
        }

        if (modified)
        {
            // The new content is written to a uniquely named temporary file and copied onto the
            // repo file with a root shell redirect. The temporary file is deleted before the copy
            // result is checked, so it is removed on failure too.
            linux.Remove("Enabling debuginfo repository in /etc" + path);
            var remotePath = "/tmp/repos-new-" + Guid.NewGuid().ToString();
            linux.WriteSetting(remotePath, doc);
            var result = linux.CreateTask(@"sh", @"-c 'cat " + remotePath + " > " + path + "'", null, true, true, null).Success;
            linux.RunCommand(@"rm", remotePath, null);

            if (!result)
            {
                throw new Exception("Cannot enable debuginfo repository in " + path);
            }
        }
    }

    /// <summary>
    /// Pairs the yum-era binary and its arguments with the equivalent dnf subcommand arguments; the
    /// dnf form always runs the single dnf binary.
    /// </summary>
    private struct YumCommand
    {
        public string Command;
        public string Arguments, DnfArguments;

        public YumCommand(string command, string arguments, string dnfArguments)
        {
            this.Command = command;
            this.Arguments = arguments;
            this.DnfArguments = dnfArguments;
        }
    }

    static class YumCommands
    {
        public static YumCommand DownloadSource = new YumCommand("yumdownloader", "--source", "download --source");
        public static YumCommand BuildDep = new YumCommand("yum-builddep", "-y", "builddep -y");
        public static YumCommand Install = new YumCommand("yum", "install -y", "install -y");
        public static YumCommand Remove = new YumCommand("yum", "remove -y", "remove -y");
        public static YumCommand RemoveOldKernels = new YumCommand("yum", "remove -y --oldinstallonly", "remove -y --oldinstallonly");
    }

    /// <summary>
    /// With useDNF the binary is dnf and DnfArguments are used; otherwise tool.Command with
    /// Arguments. Example: DownloadSource with dnf gives dnf download --source kernel-X, and
    /// without it yumdownloader --source kernel-X. A separating space is added only when the preset
    /// arguments are non-empty.
    /// </summary>
    private static CommandResult2 Invoke(IBuildSettingsAccess linux, bool useDNF, YumCommand tool, string cmd, string workingDirectory,
        bool throwOnFailure = false, bool throwOnOutput = false,
        IDescriptorFactory callback = null)
    {
        var binary = useDNF ? "dnf" : tool.Command;
        var args = useDNF ? tool.DnfArguments : tool.Arguments;
        if (!string.IsNullOrEmpty(args))
            args = args + " ";

        return linux.CreateTask(binary, args + cmd, workingDirectory, throwOnFailure, throwOnOutput, callback);
    }

    /// <summary>
    /// Produces a prepared kernel tree from the source RPM and keeps it as
    /// ~/rpmbuild-&lt;release&gt;. If that directory already exists, all download and build steps
    /// are skipped and only the search below runs.
    /// </summary>
    private string GetLinuxKernelSourceDirBySourceRPM(string kernelRelease, IBuildSettingsAccess linux)
    {
        // The remote shell expands ${HOME}; empty output aborts, since every path below is built
        // from it.
        var home = linux.CreateTask(@"echo", "${HOME}", null, false, false, null);
        var homePath = home.StandardOutput;

        if (string.IsNullOrEmpty(homePath))
        {
            throw new Exception("Cannot determine home directory");
        }

        homePath = homePath.Trim();

        var rpmBuildRoot = homePath + @"/rpmbuild";
        var targetDir = rpmBuildRoot + "-" + kernelRelease;

        if (linux.RunCommand(@"test", @"-d " + targetDir, null) != 0)
        {
            bool useDNF = CanUseDNF(linux);

            // rpm -U of a source package unpacks into ~/rpmbuild, so a leftover tree would be
            // mixed in. The user must confirm deleting it, or the wizard is cancelled.
            if (linux.RunCommand(@"test", @"-d " + rpmBuildRoot, null) == 0)
            {
                if (!HostHelpers.InvokeWithResult<bool>(() => MessageDialogs.AskYesNo(rpmBuildRoot + " already exists. Do you want to delete it and start over?")))
                    throw new OperationCanceledException();

                linux.CreateTask(@"rm", @"-rf " + rpmBuildRoot, null, true, true, null);
            }

            var tryResult = Invoke(linux, useDNF, YumCommands.Install, "yum-utils rpm-build", null, true, true);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot install packages required for fetching kernel sources");
            }

            // Example: release 1.2.3-4.abc.x86_64 becomes 1.2.3-4.abc, so the package requested is
            // kernel-1.2.3-4.abc and the file used is /tmp/kernel-1.2.3-4.abc.src.rpm. A release
            // without any dot throws.
            var releaseArchDelimiter = kernelRelease.LastIndexOf('.');

            if (releaseArchDelimiter == -1)
            {
                throw new Exception("Cannot parse kernel release string: " + kernelRelease);
            }

            var releaseWithoutArch = kernelRelease.Substring(0, releaseArchDelimiter); // arch is used in filename only

            // ID of .src.rpm = without architecture
            tryResult = Invoke(linux, useDNF, YumCommands.DownloadSource, @"kernel-" + releaseWithoutArch, @"/tmp", true, false);

            // If the source package cannot be downloaded, the user may update the kernel; when the
            // update succeeds, the wizard stops with OperationCanceledException rather than an
            // error.
            if (!tryResult.Success)
            {
                if (TryUpdateKernel(linux, @"sources"))
                {
                    throw new OperationCanceledException();
                }

                throw new Exception("Cannot download kernel source code");
            }

            linux.SetEnabled(true);

            var sourceRpmLocation = "\"/tmp/kernel-" + releaseWithoutArch + ".src.rpm\"";
            // Build dependencies are resolved twice: first from the .src.rpm in /tmp, then from
            // the unpacked kernel.spec in SPECS.
            tryResult = Invoke(linux, useDNF, YumCommands.BuildDep, sourceRpmLocation, null, true, true);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot install packages required for building kernel source code");
            }

            tryResult = linux.CreateTask(@"rpm", @"-Uvvh " + sourceRpmLocation, null, true, false, null);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot unpack kernel source code package");
            }

            tryResult = Invoke(linux, useDNF, YumCommands.BuildDep, @"kernel.spec", rpmBuildRoot + "/SPECS", true, true);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot install packages required for building kernel source code");
            }

            // rpmbuild -bp runs only the prep stage, unpacking and patching the sources under
            // BUILD without compiling.
            tryResult = linux.CreateTask(@"rpmbuild", @"-bp kernel.spec", rpmBuildRoot + "/SPECS", true, false, null);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot execute rpmbuild for " + rpmBuildRoot);
            }

            // Renaming to the release-specific directory frees ~/rpmbuild and lets later calls for
            // this release skip straight to the search.
            tryResult = linux.CreateTask(@"mv", $@"""{rpmBuildRoot}"" ""{targetDir}""", null, true, false, null);

            if (!tryResult.Success)
            {
                throw new Exception("Cannot move " + rpmBuildRoot + " to " + targetDir);
            }
        }

        // Searches two levels deep, BUILD/<dir>/linux-*, and takes the first candidate that
        // contains a Makefile; the outer loop stops as soon as one is found.
        var dirs = linux.CreateTask(@"ls", @"-1 " + targetDir + "/BUILD", null, false, false, null);
        var subDirs = dirs.StandardOutput;

        if (subDirs == null)
        {
            throw new Exception("Cannot find kernel source directory under " + targetDir + "/BUILD");
        }

        string realKernelSourceDir = null;

        foreach (var subDir in subDirs.Split('\n'))
        {
            var candidate = targetDir + "/BUILD/" + subDir;

            dirs = linux.CreateTask(@"ls", @"-1 " + candidate, null, false, false, null);
            var candidateSubDirs = dirs.StandardOutput;

            if (candidateSubDirs != null)
            {
                foreach (var kernelSourceCandidateLocation in candidateSubDirs.Split('\n'))
                {
                    if (!kernelSourceCandidateLocation.StartsWith(@"linux-"))
                    {
                        continue;
                    }
                    var kernelSourceDir = candidate + "/" + kernelSourceCandidateLocation;
                    if (linux.RunCommand(@"test", @"-f " + kernelSourceDir + @"/Makefile", null) == 0)
                    {
                        realKernelSourceDir = kernelSourceDir;
                        break;
                    }
                }

                if (realKernelSourceDir != null)
                    break;
            }
        }

        // Reached when no linux-* directory with a Makefile exists, including when ls of every
        // subdirectory gave no output.
        if (realKernelSourceDir == null)
        {
            throw new Exception("Cannot find kernel source directory under " + targetDir);
        }

        return realKernelSourceDir;
    }

    /// <summary>
    /// Returns where the wizard takes kernel sources from. With EnableState.Enabled the tree comes
    /// from the source RPM and no extra entries are listed. Every other mode uses the
    /// debuginfo-installed tree under /usr/src/debug, plus the Makefile from the headers build
    /// directory and .config from /usr/src/kernels.
    /// </summary>
    public KernelSourceInfo CreateWizardStep(EnableState mode, IBuildSettingsAccess linux)
    {
        var version = this.KernelVersion.Release;

        // A debug kernel's +debug or .debug suffix is removed, so source package and directory
        // names use the base release.
        if (IsDebugKernelName(version, out var debugBase))
        {
            version = debugBase;
        }

        if (mode == EnableState.Enabled)
        {
            var sourceDirFromRpm = GetLinuxKernelSourceDirBySourceRPM(version, linux);
            return new KernelSourceInfo(sourceDirFromRpm, new KernelSourceInfo.SourceEntry2[0]);
        }

        var specificSymbolDirectory = GetPreferredSourceDir();

        string realKernelSourceDir;

        // The subclass's predicted directory is used if it exists. Otherwise each non-empty entry
        // of /usr/src/debug is tried as /usr/src/debug/<entry>/linux-<version>, and the first
        // existing one wins.
        if (specificSymbolDirectory == null || linux.RunCommand(@"test", @"-d " + specificSymbolDirectory, null) != 0)
        {
            var dirs = linux.CreateTask(@"ls", @"-1 /usr/src/debug", null, false, false, null);
            var subDirs = dirs.StandardOutput;
            if (subDirs == null)
            {
                throw new Exception("Cannot find kernel source directory under /usr/src/debug");
            }

            realKernelSourceDir = null;

            foreach (var subDir in subDirs.Split('\n'))
            {
                if (subDir.Length != 0)
                {
                    var candidateFolder = string.Format("/usr/src/debug/{0}/linux-{1}", subDir, version);

                    if (linux.RunCommand(@"test", @"-d " + candidateFolder, null) == 0)
                    {
                        realKernelSourceDir = candidateFolder;
                        break;
                    }
                }
            }

            if (realKernelSourceDir == null)
            {
                throw new Exception("None of directories under /usr/src/debug matches kernel version " + version);
            }
        }
        else
        {
            realKernelSourceDir = specificSymbolDirectory;
        }

        linux.SetEnabled(true);

        // These two entries use the unstripped release, so a debug kernel gets its own headers and
        // config even though its sources come from the base release.
        return new KernelSourceInfo(realKernelSourceDir, new KernelSourceInfo.SourceEntry2[]
        {
            new KernelSourceInfo.SourceEntry2("/lib/modules/" + this.KernelVersion.Release + "/build", "Makefile"),
            new KernelSourceInfo.SourceEntry2("/usr/src/kernels/" + this.KernelVersion.Release, ".config")
        });
    }

    /// <summary>
    /// The null default makes CreateWizardStep go straight to scanning /usr/src/debug.
    /// </summary>
    protected virtual string GetPreferredSourceDir()
    {
        return null;
    }

    /// <summary>
    /// dnf is chosen only when the application setting allows it and dnf --version exits with
    /// status 0; otherwise the yum tools are used.
    /// </summary>
    static bool CanUseDNF(IBuildSettingsAccess linux)
    {
        if (!HostHelpers.AppServices.AppSettings.Kernel.UseDNFIfAvailable)
            return false;

        return linux.RunCommand(@"dnf", @"--version", null) == 0;
    }

    /// <summary>
    /// Returns true only after the user agreed and update -y kernel succeeded; callers then throw
    /// OperationCanceledException, because the new kernel needs a reboot. Declining or a failed
    /// update returns false, and the caller reports its own error.
    /// </summary>
    public static bool TryUpdateKernel(IBuildSettingsAccess linux, string important = @"symbols/headers")
    {
        if (!linux.InvokeGUIAction<bool>(() => MessageDialogs.AskWarning(@"Looks like the " + important + @" package(s) for the current kernel are missing. " +
                                                                  @"Do you want to update the kernel on your Linux machine?")))
            return false;

        bool useDNF = CanUseDNF(linux);

        if (!linux.CreateTask(useDNF ? "dnf" : "yum", "update -y kernel", null, true, true, null).Success)
        {
            return false;
        }

        linux.InvokeGUIAction<int>(() =>
        {
            MessageDialogs.ShowInfo(@"The kernel has been updated. Please reboot your Linux machine into the new kernel and continue with the wizard.");
            return 0;
        });

        return true;
    }

    /// <summary>
    /// Returns the /lib/modules/&lt;release&gt;/build path. If the directory or its Makefile is
    /// missing, the build tools and the matching kernel-devel package are installed first, and
    /// afterwards only the directory's existence is checked.
    /// </summary>
    public string GetReleaseName(IBuildSettingsAccess linux, KernelVersion version)
    {
        var headerFolderName = string.Format("/lib/modules/{0}/build", version.Release);
        bool useDNF = CanUseDNF(linux);

        if (linux.RunCommand(@"test", @"-d " + headerFolderName, null) != 0 || linux.RunCommand(@"test", @"-f " + headerFolderName + @"/Makefile", null) != 0)
        {
            var tryResult = Invoke(linux, useDNF, YumCommands.Install, BuildToolPackages,
                null, true, true, new DefaultProcessCallback());

            if (!tryResult.Success)
            {
                throw new Exception("Failed to install build tools");
            }

            string releaseWithoutBuildSpecificSuffix;
            string headerPackageName;

            // Debug kernels take their headers from kernel-debug-devel named after the base
            // release; for example, 1.2.3-4.abc.x86_64+debug installs
            // kernel-debug-devel-1.2.3-4.abc.x86_64.
            if (IsDebugKernelName(version.Release, out releaseWithoutBuildSpecificSuffix))
            {
                headerPackageName = string.Format(@"kernel-debug-devel-{0}", releaseWithoutBuildSpecificSuffix);
            }
            else
            {
                headerPackageName = string.Format(@"kernel-devel-{0}", version.Release);
            }

            tryResult = Invoke(linux, useDNF, YumCommands.Install, headerPackageName,
                null, true, true, new DefaultProcessCallback());

            if (!tryResult.Success)
            {
                if (TryUpdateKernel(linux))
                {
                    throw new OperationCanceledException();
                }

                throw new Exception("Cannot install kernel headers package");
            }

            if (linux.RunCommand(@"test", @"-d " + headerFolderName, null) != 0)
            {
                throw new Exception("Cannot find kernel header directory (" + headerFolderName + ") after installing kernel header package.");
            }
        }

        return headerFolderName;
    }

    /// <summary>
    /// Both suffixes are six characters long, hence the fixed cut. A null name or any other ending
    /// returns false with a null output.
    /// </summary>
    private static bool IsDebugKernelName(string kernelName, out string releaseWithoutBuildSpecificSuffix)
    {
        releaseWithoutBuildSpecificSuffix = null;

        if (kernelName != null)
        {
            if (kernelName.EndsWith(".debug") || kernelName.EndsWith("+debug"))
            {
                releaseWithoutBuildSpecificSuffix = kernelName.Substring(0, kernelName.Length - 6);
                return true;
            }
        }
        return false;
    }

    public IMatchable StructuredVersion => this.cachedKernelVersion;

    /// <summary>
    /// Groups installed and available kernel packages by version plus variant. The pattern accepts
    /// IDs such as kernel.x86_64, kernel-debug.x86_64, kernel-debuginfo.x86_64 and
    /// kernel-debug-debuginfo.x86_64. Group 1 is the debug variant and group 2 the debuginfo
    /// marker, while names such as kernel-devel.x86_64 do not match.
    /// </summary>
    public KernelPackage[] ListKernelPackages(IBuildSettingsAccess linux, bool doNotCache)
    {
        var mgr = new KVLinuxPackageManager();
        var packages = mgr.QueryAllPackages(new PackageQueryRequest(linux), true);
        var regex = new Regex(@"^kernel(|-debug)(|-debuginfo)\.[^.]+");
        var packgeVariants = new Dictionary<string, KernelPackageGroup>();
        foreach (var package in packages)
        {
            var m = regex.Match(package.ID);
            if (m.Success)
            {
                // Example: kernel-debug-debuginfo.x86_64 at version V joins the group keyed
                // V-debug as its debuginfo package. Only results with a non-null PackageID are
                // returned.
                packgeVariants.GetOrInsertNew(package.Version + m.Groups[1].Value).AddPackage(package, m.Groups[2].Value);
            }
        }

        return packgeVariants.Values.Select(p => p.ToKernelPackageInfo()).Where(p => p.PackageID != null).ToArray();
    }

    /// <summary>
    /// Mode2.Off selects installing and Mode2.On selects removing the exact PackageID-Version; any
    /// other value returns without running anything.
    /// </summary>
    public void InstallOrRemovePackage(IBuildSettingsAccess linux, KernelPackage pkg, Mode2 operation)
    {
        bool useDnf = CanUseDNF(linux);
        YumCommand tool;

        if (operation == Mode2.Off)
            tool = YumCommands.Install;
        else if (operation == Mode2.On)
            tool = YumCommands.Remove;
        else
            return;

        var tryResult = Invoke(linux, useDnf, tool,
            pkg.PackageID + "-" + pkg.Version, null, true, true, new DefaultProcessCallback());

        if (!tryResult.Success)
            throw new Exception("Cannot install/remove " + pkg.PackageID + " " + pkg.Version);
    }

    /// <summary>
    /// The Read flag removes old install-only kernels through --oldinstallonly, without checking
    /// the result. The Write flag deletes the PackageKit and dnf cache contents and throws on
    /// failure. Both can run in one call, in that order.
    /// </summary>
    public void CleanPackageCache(IBuildSettingsAccess linux, AccessFlags5 tasks)
    {
        if ((tasks & AccessFlags5.Read) != 0)
        {
            Invoke(linux, CanUseDNF(linux), YumCommands.RemoveOldKernels,
                @"kernel", null, true, true, new DefaultProcessCallback());
        }

        if ((tasks & AccessFlags5.Write) != 0)
        {
            var tryResult = linux.CreateTask(@"rm", @"-rf /var/cache/PackageKit/* /var/cache/dnf/*", null, false, true, null);

            if (!tryResult.Success)
            {
                throw new Exception("Failed to cleanup package cache");
            }
        }
    }

    /// <summary>
    /// Each flag is handled on its own, in this order, and the first failing step throws, so later
    /// steps are skipped. Library enables sshd, Executable masks the PackageKit services, Driver
    /// enables the debuginfo repositories, and Kernel installs the subclass's compiler package.
    /// </summary>
    public void ApplySetupOptions(IBuildSettingsAccess linux, ModuleKinds options)
    {
        if ((options & ModuleKinds.Library) != 0)
        {
            if (!linux.CreateTask(@"systemctl", @"enable sshd", null, false, true, null).Success)
            {
                throw new Exception(@"Failed to enable SSH service");
            }
        }

        if ((options & ModuleKinds.Executable) != 0)
        {
            if (!linux.CreateTask(@"systemctl", @"mask packagekit packagekit-offline-update", null, false, true, null).Success)
            {
                throw new Exception(@"Failed to enable SSH service");
            }
        }

        if ((options & ModuleKinds.Driver) != 0)
        {
            this.EnableDebugRepositories(linux);
        }

        if ((options & ModuleKinds.Kernel) != 0)
        {
            bool useDNF = CanUseDNF(linux);
            var tryResult = Invoke(linux, useDNF, YumCommands.Install,
                this.buildPackages, null, true, true, new DefaultProcessCallback());

            if (!tryResult.Success)
            {
                throw new Exception("Cannot install g++");
            }
        }
    }

    /// <summary>
    /// Expects vmlinux and the kernel module directory under
    /// /usr/lib/debug/lib/modules/&lt;release&gt;. Only when either is missing does it enable debug
    /// repositories, install build tools and install kernel-debuginfo (kernel-debug-debuginfo named
    /// after the base release for debug kernels). A failed install throws
    /// KernelSymbolsMissingException, and the paths are checked again afterwards.
    /// </summary>
    protected void EnsureKernelSymbols(IBuildSettingsAccess linux, out string kernelDebugSymbolFile, out string kernelDebugSymbolDirOrPackage)
    {
        kernelDebugSymbolFile = string.Format(@"/usr/lib/debug/lib/modules/{0}/vmlinux", this.KernelVersion.Release);
        kernelDebugSymbolDirOrPackage = string.Format(@"/usr/lib/debug/lib/modules/{0}/kernel", this.KernelVersion.Release);

        bool useDNF = CanUseDNF(linux);

        if (linux.RunCommand(@"test", @"-f " + kernelDebugSymbolFile, null) != 0 || linux.RunCommand(@"test", @"-d " + kernelDebugSymbolDirOrPackage, null) != 0)
        {
            this.EnableDebugRepositories(linux);

            string releaseWithoutBuildSpecificSuffix;

            string packageName;

            if (IsDebugKernelName(this.KernelVersion.Release, out releaseWithoutBuildSpecificSuffix))
            {
                packageName = string.Format("kernel-debug-debuginfo-{0}", releaseWithoutBuildSpecificSuffix);
            }
            else
            {
                packageName = string.Format("kernel-debuginfo-{0}", this.KernelVersion.Release);
            }

            {
                if (!Invoke(linux, useDNF, YumCommands.Install, BuildToolPackages, null, true, true,
                    new DefaultProcessCallback()).Success)
                {
                    throw new Exception("Failed to install build tools");
                }
            }

            if (!Invoke(linux, useDNF, YumCommands.Install, packageName, null, true, true, new DefaultProcessCallback()).Success)
            {
                throw new KernelSymbolsMissingException(this.KernelVersion);
            }

            if (linux.RunCommand(@"test", @"-f " + kernelDebugSymbolFile, null) != 0 || linux.RunCommand(@"test", @"-d " + kernelDebugSymbolDirOrPackage, null) != 0)
            {
                throw new Exception("Cannot find kernel symbol file (" + kernelDebugSymbolFile + ") after installing symbol package.");
            }
        }
        else
        {
            linux.Remove("Found kernel symbols: " + kernelDebugSymbolFile);
        }
    }

    protected readonly KernelVersion KernelVersion;
    private readonly string buildPackages;
    readonly IMatchable cachedKernelVersion;

    public ItemPathGroup Settings => this.installSettings;

    /// <summary>
    /// Key returned by StructuredVersion; equality compares the wrapped StructuredVersion values
    /// with ==.
    /// </summary>
    sealed class VersionKey : IMatchable, IEquatable<IMatchable>
    {
        private StructuredVersion value;
        public VersionKey(StructuredVersion value)
        {
            this.value = value;
        }

        public bool Equals(IMatchable other)
        {
            return other is VersionKey other2 && other2.value == this.value;
        }

        /// <summary>
        /// A package matches when this release starts with the package version followed by a dot
        /// and the debug state agrees. For release 1.2.3-4.abc.x86_64 and package version
        /// 1.2.3-4.abc, the prefix 1.2.3-4.abc. matches. Execute is the flag ToKernelPackageInfo
        /// sets for kernel-debug packages.
        /// </summary>
        public bool Matches(KernelPackage pkg)
        {
            string variant;
            return this.value.ToString().StartsWith(pkg.PackageVersion.ToString() + ".") && IsDebugKernelName(this.value.Suffix, out variant) == pkg.HasFlags(TraceFlags2.Execute);
        }

        public override string ToString()
        {
            return this.value.ToString();
        }
    }

    /// <summary>
    /// Holds the main and debuginfo package of one version and variant, as filled by
    /// ListKernelPackages.
    /// </summary>
    class KernelPackageGroup
    {
        public VisualTTY.LinuxPackageInfo MainPackage, DebugInfoPackage;

        /// <summary>
        /// Any other group value is ignored; a second package in the same role replaces the first.
        /// </summary>
        public void AddPackage(VisualTTY.LinuxPackageInfo pkg, string group)
        {
            if (group == @"-debuginfo")
                this.DebugInfoPackage = pkg;
            else if (group == @"")
                this.MainPackage = pkg;
        }

        string TrimID(string id)
        {
            return SizeFormatter.TakeBeforeFirst(id, '.', id);
        }

    	/// <summary>
    	/// Returns default when there is no main package or version, or when anything throws, such
    	/// as a version that fails to parse. Read is set for any state other than Available;
    	/// Execute is set for kernel-debug names and Trace otherwise.
    	/// </summary>
    	public KernelPackage ToKernelPackageInfo()
        {
            try
            {
                if (this.MainPackage == null || this.MainPackage.Version == null)
                    return default;

                var v = global::StructuredVersion.Parse(this.MainPackage.Version);

                var options = TraceFlags2.None;

                if (this.MainPackage.State != LinuxPackageInfo.PackageState.Available)
                    options |= TraceFlags2.Read;

                if (this.MainPackage.Name.Contains(@"kernel-debug."))
                    options |= TraceFlags2.Execute;
                else
                    options |= TraceFlags2.Trace;

                return new KernelPackage(v,
                    TrimID(MainPackage.ID),
                    MainPackage.Version,
                    TrimID(this.DebugInfoPackage?.ID),
                    new SymbolPackageMatch(TrimID(MainPackage.ID), MainPackage.Version, PackageMatchLevel.Strong), options);
            }
            catch
            {
                return default;
            }
        }
    }
}
