/*
 * Runs a kernel build with make, can add install targets, then moves the results to where they are
 * used. When the project has no separate build host, it downloads vmlinux and the .ko modules that
 * need it to the Windows side and can install the kernel and modules with sudo. Module changes are
 * found by listing .ko files with find and stat (change time and size) in the build tree, in the
 * local copies and in /lib/modules/<release>/kernel, and comparing the lists. The settings,
 * builder and subsystem are fixed at construction.
 */
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using VisualGDB.Backend;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;

internal class KernelBuildRunner : BuildInstanceBase, BuildRunner, IDisposable
{
    CustomLinuxKernelBuildSubsystemSettings m_Settings;
    CustomKernelBuilder m_Builder;
    LinuxKernelProjectSubsystem m_Subsystem;

    internal CustomLinuxKernelBuildSubsystemSettings Settings => m_Settings;

    public KernelBuildRunner(ProjectContext4 context, CustomLinuxKernelBuildSubsystemSettings settings, CustomKernelBuilder builder, LinuxKernelProjectSubsystem subsystem)
        : base(context)
    {
        m_Settings = settings;
        m_Builder = builder;
        m_Subsystem = subsystem;
    }

    /// <summary>
    /// Maps each .ko path relative to rootDir to its change time and size; returns null on any
    /// error, on command failure or when no module is found.
    /// </summary>
    private Dictionary<string, ModuleFileInfo> ListModules(string rootDir)
    {
        try
        {
            // Without the trailing slash, Substring(rootDir.Length + 1) below drops exactly the
            // separator.
            rootDir = rootDir.TrimEnd('/');
            // stat prints "ctime-seconds:size:path" for each module found by find.
            string findCmd = string.Format(@"find {0} -name *.ko | xargs stat --format %Z:%s:%n", Services.CommandTransformer.ExpandVariables(rootDir));

            // Run through sh -c so that the pipe into xargs works on the host.
            var w = Services.DefaultHostContext.ExecuteLines(@"sh", "-c \"" + findCmd + "\"", null, null, -1, true);
            if (w == null)
                return null;

            var result = new Dictionary<string, ModuleFileInfo>();
            foreach (var line in w)
            {
                var t = new ModuleFileInfo();

                // For "1000:4096:/src/net/a.ko" with rootDir "/src", i and j locate the two
                // colons, giving Timestamp 1000, FileSize 4096 and FileName "net/a.ko"; malformed
                // lines are skipped.
                int i = line.IndexOf(':');
                if (i == -1 || !long.TryParse(line.Substring(0, i), out t.Timestamp))
                    continue;

                int j = line.IndexOf(':', i + 1);
                if (j == -1 || !long.TryParse(line.Substring(i + 1, j - i - 1), out t.FileSize))
                    continue;

                string path = line.Substring(j + 1);
                if (path.StartsWith(rootDir))
                {
                    t.FileName = path.Substring(rootDir.Length + 1);
                    result[t.FileName] = t;
                }
            }

            // An empty result becomes null, so callers handle "no modules" the same way as a
            // failed listing.
            if (result.Count == 0)
                return null;

            return result;
        }
        catch
        {
            return null;
        }
    }

    public bool Build(bool needRebuild, EventWaitHandle cancellationEvent)
    {
        // Trailing slash removed so that the kernelSrc + "/" + module paths below have a single
        // separator.
        var kernelSrc = Services.CommandTransformer.ExpandVariables(m_Subsystem.ProjectPath).TrimEnd('/');

        DateTime startBuildTime = DateTime.Now;
        Services.WriteLine(@"Kernel build started. Note that building the entire kernel may take up to several hours.", OutputLineType.Info);

        var buildCmd = new KernelBuildCommandArguments { Context = Services, Clean = false };
        string installCmd = null;

        // A missing or different BuildInfo gives a null mode, which matches no case and leaves
        // installCmd null, so the build is plain.
        switch ((Services.BuildInfo as KernelProject.BuildProjectInfo)?.InstallMode)
        {
            case KernelProject.KernelInstallMode.InstallKernelAndModules:
                installCmd = @"modules_install install";
                break;
            case KernelProject.KernelInstallMode.InstallKernel:
                installCmd = @"install";
                break;
        }

        // Install runs skip -j, so the make run with install targets runs serially.
        if (installCmd != null)
            buildCmd.SkipParallel = true;

        var result = m_Builder.CreateBuildCommand(buildCmd);
        bool useSudo = m_Settings.BuildWithSudo;
        if (installCmd != null)
        {
            result.AppendArguments(installCmd);
            // Installing always uses sudo, whatever BuildWithSudo says.
            useSudo = true;
        }

        bool succeeded = Services.ExecuteCommand(result, BuildCommandKind.Build, useSudo ? CommandFlags.UseSUDO : 0, true);

        TimeSpan fcf = DateTime.Now - startBuildTime;
        // For a 1 h 5 min 3 s build this prints "1:05:03"; TotalHours is truncated, so builds over
        // a day keep counting hours.
        Services.WriteLine($"Kernel build {(succeeded ? "completed" : "failed")}. Elapsed time: {(int)fcf.TotalHours}:{fcf.Minutes:d2}:{fcf.Seconds:d2}", OutputLineType.Info);
        if (!succeeded)
            return false;

        // Download and install steps run only when the project has no separate build host.
        if (!m_Subsystem.HasBuildHost)
        {
            var localMachine = Services.GetRemoteHost(Services.DefaultRemoteHost, false);
            // The build tree is listed only in Automatic mode and when a download or install will
            // use the list.
            var moduleHandlingSettings = (m_Settings.AutoDownloadKernel || m_Settings.AutoInstallKernel) && m_Settings.ModuleHandlingMode == ModuleHandlingMode.Automatic;
            Dictionary<string, ModuleFileInfo> builtModules = moduleHandlingSettings ? ListModules(kernelSrc) : null;

            // Skipped when make already ran install targets.
            if (m_Settings.AutoDownloadKernel && installCmd == null)
            {
                Services.WriteLine("Downloading built kernel image...", OutputLineType.Info);

                if (localMachine == null)
                {
                    Services.WriteLine("Cannot connect to build machine", OutputLineType.Error);
                    return false;
                }

                string topLocalDir = Services.CommandTransformer.ExpandVariables(m_Builder.KernelBinaryPath);
                string message;
                if (!localMachine.TryDownload(Services.ExecutablePath + @"/vmlinux", topLocalDir, out message, null))
                {
                    Services.WriteLine($@"Cannot download {Services.ExecutablePath}/vmlinux: {message}", OutputLineType.Error);
                    return false;
                }

                // Modules are stored under the directory that holds the local vmlinux, keeping
                // their paths relative to the kernel tree.
                string windowsKernelDir = Path.GetDirectoryName(topLocalDir);
                var modulesToDownload = ListModulesToDownload(localMachine, builtModules, windowsKernelDir, kernelSrc, m_Settings.ModuleHandlingMode);

                if (modulesToDownload != null && modulesToDownload.Count > 0)
                {
                    DateTime t = DateTime.Now;
                    int modulesDownloaded = 0;

                    Services.WriteLine($@"Downloading {modulesToDownload.Count} modules to local machine", OutputLineType.Info);
                    foreach (var m in modulesToDownload)
                    {
                        var localPath = Path.Combine(windowsKernelDir, m);
                        if (!localMachine.TryDownload(kernelSrc + "/" + m, localPath, out message, null))
                        {
                            Services.WriteLine($@"Cannot download {m}", OutputLineType.Error);
                            return false;
                        }

                        ModuleFileInfo buildInfo;
                        if (builtModules != null && builtModules.TryGetValue(m, out buildInfo))
                        {
                            try
                            {
                                // Setting the local write time to the remote change time lets
                                // ListModulesToDownload skip this file next time; both sides use
                                // local-time LastWriteTime with the same UnixEpoch, so the round
                                // trip matches.
                                File.SetLastWriteTime(localPath, UnixEpoch.AddSeconds(buildInfo.Timestamp));
                            }
                            catch
                            {
                            }
                        }

                        ++modulesDownloaded;
                        // Progress is printed at most once every 2 seconds; 7 of 20 modules gives
                        // 7 * 100 / 20 = 35%.
                        if ((DateTime.Now - t).TotalSeconds > 2)
                        {
                            Services.WriteLine($@"[{modulesDownloaded}/{modulesToDownload.Count} modules downloaded ({modulesDownloaded * 100 / modulesToDownload.Count}%)]", OutputLineType.Info);
                            t = DateTime.Now;
                        }
                    }
                }
            }

            if (m_Settings.AutoInstallKernel && installCmd == null)
            {
                bool needsModuleInstall;
                switch (m_Settings.ModuleHandlingMode)
                {
                    case ModuleHandlingMode.AllModules:
                        needsModuleInstall = true;
                        break;
                    case ModuleHandlingMode.NoModules:
                        needsModuleInstall = false;
                        break;
                    default:
                        // Automatic mode compares the built modules with those installed for this
                        // release.
                        needsModuleInstall = ShouldIncludeModulesIntoInstallation(kernelSrc, localMachine, builtModules);
                        break;
                }

                if (needsModuleInstall)
                {
                    // modules_install runs before the separate install step, and only if modules
                    // changed or could not be compared.
                    result = CreateModulesInstallCommand();
                    if (!Services.ExecuteCommand(result, BuildCommandKind.Build, CommandFlags.UseSUDO, true))
                    {
                        Services.WriteLine($@"Failed installing your kernel modules. Please ensure you are connecting as root.", OutputLineType.Error);
                        return false;
                    }
                }

                result = CreateInstallCommand();
                if (!Services.ExecuteCommand(result, BuildCommandKind.Build, CommandFlags.UseSUDO, true))
                {
                    Services.WriteLine($@"Failed installing your kernel. Please ensure you are connecting as root.", OutputLineType.Error);
                    return false;
                }
            }
        }

        Services.WriteLine(@"----------------------------------------------", OutputLineType.Raw);

        if (installCmd == null)
        {
            Services.WriteLine(@"Your kernel has been built. Before you can debug it please don't forget to:", OutputLineType.Info);

            // The reminders list only the steps this run did not do itself.
            if (m_Subsystem.HasBuildHost || !m_Settings.AutoInstallKernel)
                Services.WriteLine(@"    * Install the kernel", OutputLineType.Info);

            if (!m_Subsystem.HasBuildHost && !m_Settings.AutoDownloadKernel)
                Services.WriteLine(@"    * Download the kernel file to the Windows machine", OutputLineType.Info);
        }
        else
            Services.WriteLine(@"Your kernel has been installed. Before you can debug it please don't forget to:", OutputLineType.Info);

        Services.WriteLine(@"    * Reboot your Linux machine", OutputLineType.Info);
        return true;
    }

    /// <summary>
    /// The mode parameter is not read; the choice follows m_Settings.ModuleHandlingMode.
    /// </summary>
    private List<string> ListModulesToDownload(TargetController localMachine, Dictionary<string, ModuleFileInfo> builtModules, string localKernelDir,
        string remoteKernelDir, ModuleHandlingMode mode)
    {
        switch (m_Settings.ModuleHandlingMode)
        {
            case ModuleHandlingMode.AllModules:
                Services.WriteLine(@"Downloading all kernel modules to the Windows machine...", OutputLineType.Info);
                return ListAllModules(localMachine, remoteKernelDir);
            case ModuleHandlingMode.NoModules:
                return new List<string>();
        }

        // Without a build-tree listing, every module found on the host is downloaded.
        if (builtModules == null)
            return ListAllModules(localMachine, remoteKernelDir);

        var results = new List<string>();
        foreach (var kv in builtModules.Values)
        {
            string localFile = Path.Combine(localKernelDir, kv.FileName);
            try
            {
                if (File.Exists(localFile))
                {
                    var fileInfo = new FileInfo(localFile);
                    // A local copy counts as current only if both its size and its whole-second
                    // write time match the remote entry.
                    if (fileInfo.Length == kv.FileSize && (long)(fileInfo.LastWriteTime - UnixEpoch).TotalSeconds == kv.Timestamp)
                        continue;
                }
            }
            catch
            {
            }

            results.Add(kv.FileName);
        }

        return results;
    }

    /// <summary>
    /// Returns module paths relative to remoteKernelDir, or null if find fails.
    /// </summary>
    private static List<string> ListAllModules(TargetController localMachine, string remoteKernelDir)
    {
        var mods = localMachine.ExecuteLines("find", string.Format("\"{0}\" -name *.ko", remoteKernelDir), null, null, -1, true);
        if (mods == null)
            return null;

        var result = new List<string>();
        foreach (var m in mods)
        {
            if (m.StartsWith(remoteKernelDir))
                result.Add(m.Substring(remoteKernelDir.Length + 1));
        }

        return result;
    }

    /// <summary>
    /// Returns true, meaning reinstall, unless every built module is present in the installed tree
    /// and none is newer; errors also give true.
    /// </summary>
    bool ShouldIncludeModulesIntoInstallation(string kernelSrc, TargetController localMachine, Dictionary<string, ModuleFileInfo> builtModules)
    {
        try
        {
            // kernel.release holds the release string that names the /lib/modules directory.
            string releaseStr = localMachine.DownloadText(kernelSrc + @"/include/config/kernel.release");
            if (builtModules == null)
                Services.WriteLine("Warning: cannot create a list of all built modules. Will reinstall all modules.", OutputLineType.Warning);
            else if (releaseStr == null)
                Services.WriteLine($"Warning: cannot detect the kernel release version. Will reinstall all modules.", OutputLineType.Warning);
            else
            {
                string releaseDir = @"/lib/modules/" + releaseStr.Trim();

                Services.WriteLine($"Checking already installed modules in {releaseDir}...", OutputLineType.Info);

                // If the release directory lacks build or kernel, nothing is compared and all
                // modules are reinstalled.
                if (localMachine.FileExists(releaseDir + @"/build") && localMachine.FileExists(releaseDir + @"/kernel"))
                {
                    var installedModules = ListModules(releaseDir + @"/kernel");

                    var changedModules = ListChangedModules(builtModules, installedModules);
                    if (changedModules != null && changedModules.Count == 0)
                        return false;

                    if (changedModules == null)
                        Services.WriteLine(@"Cannot determine which modules were rebuilt. Will reinstall kernel modules.", OutputLineType.Warning);
                    else
                    {
                        Services.WriteLine(@"Found " + changedModules.Count + " modified modules. Will reinstall kernel modules.", OutputLineType.Info);
                        // Names are printed only when fewer than 10 modules changed, to keep the
                        // log short.
                        if (changedModules.Count < 10)
                        {
                            Services.WriteLine(@"Modified modules:", OutputLineType.Info);
                            foreach (var m in changedModules)
                                Services.WriteLine(@"    " + m, OutputLineType.Info);
                        }
                    }
                }
            }
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// With built a.ko at 200 and installed a.ko at 150, a.ko is listed; a built module missing
    /// from the installed tree is listed; modules only present in the installed tree are ignored.
    /// </summary>
    static List<string> ListChangedModules(Dictionary<string, ModuleFileInfo> orig, Dictionary<string, ModuleFileInfo> changed)
    {
        if (orig == null || changed == null)
            return null;

        var results = new List<string>();
        foreach (var o in orig.Values)
        {
            ModuleFileInfo other;
            if (!changed.TryGetValue(o.FileName, out other) || o.Timestamp > other.Timestamp)
                results.Add(o.FileName);
        }

        return results;
    }

    public IMakeFileUpdater GetMakeFileUpdater(string path)
    {
        return null;
    }

    /// <summary>
    /// Returns false and only logs a hint, in line with SupportsClean being false.
    /// </summary>
    public bool Clean(EventWaitHandle cancellationEvent)
    {
        Services.WriteLine("Kernel projects should be cleaned manually. Run 'make clean' in your kernel source directory.", OutputLineType.Warning);
        return false;
    }

    public bool SupportsClean => false;

    public void Dispose()
    {
    }

    public CommandLineAction CreateCleanCommand()
    {
        // The Services context lets the job count fall back to nproc.
        return m_Builder.CreateBuildCommand(new KernelBuildCommandArguments { Context = Services });
    }

    public CommandLineAction CreateInstallCommand()
    {
        // Plain make command with no -j, V=1 or cross-compile options added.
        var result = m_Builder.CreateMakeCommand();
        result.AppendArguments(@"install");
        return result;
    }

    public CommandLineAction CreateModulesInstallCommand()
    {
        var result = m_Builder.CreateMakeCommand();
        result.AppendArguments(@"modules_install install");
        return result;
    }

    /// <summary>
    /// DateTimeKind is Unspecified, so file time APIs treat it as local time on both the write and
    /// the compare side.
    /// </summary>
    private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

    /// <summary>
    /// One .ko entry from stat: a path relative to the listed root, a size in bytes and a change
    /// time in seconds since the Unix epoch.
    /// </summary>
    private class ModuleFileInfo
    {
        public string FileName;
        public long FileSize;
        public long Timestamp;
    }
}
