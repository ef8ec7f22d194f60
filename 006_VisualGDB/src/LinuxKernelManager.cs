/*
 * Connects to a build machine and, optionally, a separate target machine, and runs Linux kernel
 * tasks over those connections. The tasks are reading the running kernel version, preparing and
 * cleaning VM images, finding or building kernel headers, and importing kernel symbol releases
 * into a local store. Most remote work goes through RunBuildAction, which runs a delegate against
 * a build-settings session either in the background or in an interactive window. GetKernelRelease
 * chains GetKernelVersion, ResolveKernelDirectory, EnsureCacheDirectory and ImportKernelRelease;
 * ImportKernelRelease then calls InstallKernelSymbols and RegisterKernelRelease inside one store
 * transaction. The build-machine connection is opened in the constructor and the target-machine
 * connection on first use; Dispose releases both, and ReconnectTarget replaces them.
 */
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDB.LinuxKernel.GUI.KernelReleaseWizard;
using static VisualGDB.LinuxKernel.LinuxKernelRules;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.WPF.LinuxKernel;
using VisualGDBExtensibility;

/// <summary>
/// Owns up to two TargetController connections, so instances must be disposed to close them.
/// </summary>
class LinuxKernelManager : IDisposable
{
    /// <summary>
    /// _Target is the build-machine connection, opened in the constructor and replaced by
    /// ReconnectTarget. _EffectiveTarget is the TargetMachine connection, opened lazily by
    /// RemoteTarget.
    /// </summary>
    TargetController _Target, _EffectiveTarget;

    /// <summary>
    /// A null value means InstallKernelSymbols falls back to the application-wide
    /// PackKernelReleases setting. The constructor forces it to false whenever a separate target
    /// machine is given.
    /// </summary>
    public readonly bool? PackKernelReleases;

    readonly IScopedLog _AdvancedLog;
    /// <summary>
    /// Only ShowProgress is read here: false runs build actions in the background with this value
    /// as their logging options, and true shows the interactive window.
    /// </summary>
    readonly ProgressOptions _FailureLogging;
    public readonly RemoteHostSettings SourceMachine, TargetMachine;

    /// <summary>
    /// Only the build-machine connection is opened here, using accessFlags. The target-machine
    /// connection is deferred until RemoteTarget is first read.
    /// </summary>
    public LinuxKernelManager(RemoteHostSettings buildMachine, RemoteHostSettings targetMachine, IScopedLog logger = null, ProgressOptions def = default, bool? useDravidorSync = null, AccessFlags8 accessFlags = AccessFlags8.None)
    {
        _Target = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(buildMachine, accessFlags, null);
        _AdvancedLog = logger;
        _FailureLogging = def;
        SourceMachine = buildMachine;
        TargetMachine = targetMachine;
        // With a separate target machine the argument is ignored. For example, passing true
        // together with a non-null targetMachine still leaves PackKernelReleases false.
        if (targetMachine != null)
            useDravidorSync = false;
        PackKernelReleases = useDravidorSync;
    }

    public TargetController Target => _Target;
    /// <summary>
    /// Returns null when no target machine is configured. Otherwise it opens the connection once
    /// and reuses it until Dispose or ReconnectTarget clears the field, after which the next read
    /// opens a fresh one.
    /// </summary>
    public TargetController RemoteTarget
    {
        get
        {
            if (TargetMachine == null)
                return null;
            if (_EffectiveTarget == null)
                _EffectiveTarget = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(TargetMachine, AccessFlags8.None, null);

            return _EffectiveTarget;
        }
    }

    /// <summary>
    /// Always asks the build-machine connection, not the remote target, so with a separate target
    /// machine this is the build machine's kernel.
    /// </summary>
    public KernelVersion GetKernelVersion()
    {
        return GetRunningKernelVersion(_Target);
    }

    /// <summary>
    /// Prefers the remote target when one is configured. It is used for build-directory existence
    /// checks and for the build and header actions in ResolveKernelDirectory.
    /// </summary>
    public TargetController ActiveTarget => RemoteTarget ?? Target;

    #region Implementation
    /// <summary>
    /// Returns whatever the delegate returns, and exceptions thrown by the delegate end the action.
    /// The stages list is passed only to the interactive window; the background path uses pref
    /// together with the log and logging options.
    /// </summary>
    T RunBuildAction<T>(TargetController masterGL1, Func<IBuildSettingsAccess, T> Action, string pref, params VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage[] stages)
    {
        if (!_FailureLogging.ShowProgress)
            return BackgroundRunner.RunScoped(masterGL1, Action, pref, _AdvancedLog, _FailureLogging);

        return VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.RunActionInteractively(masterGL1, Action, pref, stages);
    }

    /// <summary>
    /// Wraps the text in single quotes and turns each embedded quote into '\'' (close, escaped
    /// quote, reopen), so the shell sees it as one literal word. For example, it's becomes
    /// 'it'\''s', and null becomes ''.
    /// </summary>
    static string QuoteShellArgument(string text)
    {
        return "'" + (text ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// The delegate returns 0 only to satisfy the generic RunBuildAction signature; the real result
    /// leaves through the captured local. Distros whose release source is not an
    /// IProjectItemProcessor get an exception naming the distribution.
    /// </summary>
    public VmPreparationResult PrepareVm(ModuleKinds kinds = ModuleKinds.All, bool shouldReplaceInitAndKernel = true)
    {
        VmPreparationResult result = new VmPreparationResult();
        RunBuildAction(_Target, delegate (IBuildSettingsAccess session)
        {
            IKernelReleaseSource dr = DetectDistro(session);
            session.SetEnabled(true);

            if (dr is IProjectItemProcessor preparer)
                result = PrepareVMImpl(session, preparer, kinds, shouldReplaceInitAndKernel);
            else
                throw new System.Exception($"{dr?.Distribution.Name} does not support VM preparation");
            return 0;
        }, "Preparing VM",
        new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Identifying Linux disto"),
        new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Preparing VM for redistribution")
        );
        return result;
    }

    /// <summary>
    /// Steps run in this order: setup options, hostname, optional kernel switch, display-manager
    /// auto-login, then the first-boot setup script. Any failing step throws and leaves the earlier
    /// changes on the machine.
    /// </summary>
    VmPreparationResult PrepareVMImpl(IBuildSettingsAccess session, IProjectItemProcessor preparer, ModuleKinds kinds, bool shouldReplaceInitAndKernel)
    {
        ItemPathGroup settings = preparer.Settings;

        // Label and PostCommands are copied straight from the preparer's settings so the caller
        // gets them alongside the other results.
        VmPreparationResult result = new VmPreparationResult() { Label = settings.Name, PostCommands = settings.Paths };
        preparer.ApplySetupOptions(session, kinds);

        // Writes the host name configured for the build-machine connection into /etc/hostname. The
        // quoting keeps spaces and shell metacharacters in the name literal.
        var rr = session.CreateTask("echo", QuoteShellArgument(Target.RemoteSettings.HostName) + " > /etc/hostname");
        if (!rr.Success)
            throw new Exception("Failed to update hostname");

        // Candidates are packages that have the Trace flag and a symbol package. With none, the VM
        // cannot be prepared and the method throws.
        var at = preparer.ListKernelPackages(session, false).Where(x => x.HasFlags(TraceFlags2.Trace) && x.SymbolPackage != null).ToArray();
        if (at.Length < 1)
            throw new Exception("Could not find any kernel packages with symbols");

        if (shouldReplaceInitAndKernel)
        {
            // Picks the highest version under VersionComparer. The package is passed to
            // InstallOrRemovePackage with Mode2.Off only when it lacks the Read flag, and only
            // then is KernelReplaced set.
            var best = at.OrderByDescending(x => x.Version, new VersionComparer(false)).First();
            if (!best.HasFlags(TraceFlags2.Read))
            {
                preparer.InstallOrRemovePackage(session, best, Mode2.Off);
                result.KernelReplaced = true;
            }
        }

        //Make GDM enable auto-login
        foreach (var g in new[] { "/etc/gdm/custom.conf", "/etc/gdm3/custom.conf", "/etc/gdm3/daemon.conf" })
            if (session.RunCommand("test", "-f " + g) == 0)
            {
                // The search text "AutomaticLogin=" does not match an "AutomaticLoginEnable="
                // line, because "Enable" comes before the equals sign. SingleOrDefault throws if
                // two lines match.
                var existingLine = Target.DownloadText(g).Split('\n').SingleOrDefault(x => x.Contains("AutomaticLogin="));
                if (existingLine == null)
                {
                    // Uploads a small shell script that appends a [daemon] section with the enable
                    // flag and the quoted user name from Target.SettingsKey. The file is then read
                    // again so that existingLine holds the line just written.
                    var injCommand = Target.UploadTempFile("EnableAutoLogin",
                        "#!/bin/sh\n\necho \"\" >> " + g +
                        "\necho [daemon] >> " + g +
                        "\necho AutomaticLoginEnable=True >> " + g +
                        "\necho AutomaticLogin=" + QuoteShellArgument(Target.SettingsKey) + " >> " + g + "\n", false);
                    rr = session.CreateTask("bash", injCommand ?? "");
                    if (!rr.Success)
                        throw new Exception("Failed to enable auto-login");
                    existingLine = Target.DownloadText(g).Split('\n').SingleOrDefault(x => x.Contains("AutomaticLogin="));
                }
                if (existingLine == null)
                    throw new Exception("Failed to enable auto-login");

                // Builds a sed command that replaces the found line with AutomaticLogin=$USER$.
                // Every existing GDM file in the list overwrites this value, so the last one found
                // wins.
                result.AutoLoginCommand = "sed -i " + g + " -e 's/" + existingLine + "/AutomaticLogin=$USER$/'";
            }

        // LightDM is tried only when no GDM file existed. Unlike GDM, a missing autologin-user
        // line is an error here rather than being added.
        if (result.AutoLoginCommand == null)
            //Make LightDM enable auto-login
            foreach (var g in new[] { "/etc/lightdm/lightdm.conf" })
                if (session.RunCommand("test", "-f " + g) == 0)
                {
                    var existingLine = Target.DownloadText(g).Split('\n').SingleOrDefault(x => x.Contains("autologin-user="));
                    if (existingLine == null)
                    {
                        throw new Exception("Failed to enable auto-login");
                    }
                    result.AutoLoginCommand = "sed -i " + g + " -e 's/" + existingLine + "/autologin-user=$USER$/'";
                }

        // Reached only when none of the GDM or LightDM files exist on the machine.
        if (result.AutoLoginCommand == null)
            throw new Exception("Failed to locate the GDM conf file");

        // SetupScript receives the exact padded bytes of the placeholder script as it was written
        // to the machine.
        result.SetupScript = RegisterInitialSetupScript(session);
        return result;
    }

    /// <summary>
    /// Appends comment lines of '#' characters, each ending in a newline, until the length equals
    /// sizeBytes; each filler line is at most 80 characters. For example, length 100 with size 300
    /// adds 80, then 80, then a final 40-character line. If the remaining need is 81 or 82 it is
    /// filled in one line. Text already longer than sizeBytes is left as is and makes the final
    /// check throw.
    /// </summary>
    public static string PadScript(string text, int sizeBytes)
    {
        while (text.Length < sizeBytes)
        {
            int need = sizeBytes - text.Length;
            if (need > 82)
                need = 80;
            text = text + new string('#', need - 1) + "\n";
        }
        if (text.Length != sizeBytes)
            throw new Exception($"Failed to pad setup script ({text.Length} => {sizeBytes})");
        return text;
    }

    /// <summary>
    /// Installs a fixed-size 16384-character placeholder as /usr/sbin/InitialVMSetup and checks
    /// that its data is not stored encoded on disk. It then sets owner, mode and SELinux context,
    /// and installs and enables a systemd oneshot unit that runs it at boot.
    /// </summary>
    byte[] RegisterInitialSetupScript(IBuildSettingsAccess a)
    {
        string initialSetupScript = "#!/bin/bash\n" +
            "#/usr/sbin/InitialVMSetup - change VM name as configured before the first start\n" +
            "\n" +
            "#This file will be overwritten directly in the disk image BEFORE starting the VM first time.\n";

        initialSetupScript = PadScript(initialSetupScript, 16384);

        // The script is uploaded to a temporary path and then moved, because the final location is
        // written through a session command.
        string ciph = Target.UploadTempFile("InitialVMSetup", initialSetupScript, false);
        if (!a.CreateTask("mv", ciph + " /usr/sbin").Success)
            throw new Exception("Failed to install setup script");

        //This command ensures the setup script is not compressed, which confuseses InitialVMSetup and in some cases makes is partially overwrite the file.
        a.CreateTask("sync", "");
        // filefrag -v lists the file's extents, and "encoded" in its output marks data stored in
        // transformed form. On a match the file is moved aside, recreated empty, marked with
        // chattr +m, refilled from the moved copy, and the copy is removed. The check is then
        // repeated.
        if (a.CreateTask("filefrag", "-v /usr/sbin/InitialVMSetup").OutputText.Contains("encoded"))
        {

            if (!a.CreateTask("mv", "/usr/sbin/InitialVMSetup /usr/sbin/InitialVMSetup.enc").Success
                | !a.CreateTask("echo", "> /usr/sbin/InitialVMSetup").Success
                || !a.CreateTask("chattr", "+m /usr/sbin/InitialVMSetup").Success
                || !a.CreateTask("cat", "/usr/sbin/InitialVMSetup.enc > /usr/sbin/InitialVMSetup").Success
                || !a.CreateTask("rm", "-f /usr/sbin/InitialVMSetup.enc").Success
                || !a.CreateTask("sync", "").Success
                )
                throw new Exception("Failed to uncompress install script");

            if (a.CreateTask("filefrag", "-v /usr/sbin/InitialVMSetup").OutputText.Contains("encoded"))
                throw new Exception("Failed to uncompress install script");
        }


        // Owner and mode failures abort the setup. The chcon call below is not checked, so a
        // failure there does not stop the installation.
        if (!a.CreateTask("chown", "root:root /usr/sbin/InitialVMSetup").Success)
            throw new Exception("Failed to chown setup script");
        if (!a.CreateTask("chmod", "755 /usr/sbin/InitialVMSetup").Success)
            throw new Exception("Failed to chmod setup script");
        a.CreateTask("chcon", "-u system_u -r object_r -t bin_t /usr/sbin/InitialVMSetup");

        // The unit runs the script once before network-pre.target, with a 15 second timeout, and
        // stays active after exiting. WantedBy=multi-user.target is what lets systemctl enable
        // hook it into normal boot.
        string serviceCodePath = Target.UploadTempFile("InitialVMSetup.service",
            "[Unit]\n" +
            "Description=Perform initial VM initialization\n" +
            "Before=network-pre.target\n" +
            "Wants=network-pre.target\n" +
            "\n" +
            "[Service]\n" +
            "Type=oneshot\n" +
            "ExecStart=/usr/sbin/InitialVMSetup\n" +
            "TimeoutSec=15\n" +
            "RemainAfterExit=yes\n" +
            "\n" +
            "[Install]\n" +
            "WantedBy=multi-user.target\n", false);

        // The unit file follows the same upload-then-move pattern as the script, then gets root
        // ownership, mode 755 and an unchecked chcon.
        if (!a.CreateTask("mv", serviceCodePath + " /etc/systemd/system/InitialVMSetup.service").Success)
            throw new Exception("Failed to install setup script");
        if (!a.CreateTask("chown", "root:root /etc/systemd/system/InitialVMSetup.service").Success)
            throw new Exception("Failed to chown service file");
        if (!a.CreateTask("chmod", "755 /etc/systemd/system/InitialVMSetup.service").Success)
            throw new Exception("Failed to chmod service file");

        a.CreateTask("chcon", "-u system_u -r object_r -t bin_t /etc/systemd/system/InitialVMSetup.service");

        // Enabling creates the boot link for the unit. Without it the setup script would never run
        // at startup.
        if (!a.CreateTask("systemctl", "enable InitialVMSetup").Success)
            throw new Exception("Failed to enable auto-config service");

        return Encoding.UTF8.GetBytes(initialSetupScript);
    }

    /// <summary>
    /// Maps each ';'-separated key of every configured patch to that patch, so a later patch with
    /// the same key replaces an earlier one. The .config file is rewritten only when at least one
    /// line actually changed. Any exception is logged and swallowed, so callers carry on with the
    /// unpatched file.
    /// </summary>
    public static void PatchKernelConfig(string releaseDir, IBuildSettingsAccess session)
    {
        try
        {
            bool patched = false;
            Dictionary<string, KConfigPatch> cfg = new Dictionary<string, KConfigPatch>();
            // A patch whose Keys value is empty or null maps the key "", which never matches
            // because empty parsed keys are skipped below.
            foreach (var cc in (CachedInstance.KConfigPatches).EnsureNotNull())
                foreach (string k in (cc.Keys ?? "").Split(';'))
                    cfg[k] = cc;

            var fileName = PathHelper.Combine(releaseDir, ".config");
            var lines = session.ReadSetting(fileName).Split('\n').ToList();
            for (int i = 0; i < lines.Count; i++)
            {
                var line = KConfigValueCollection.ParseLine(lines[i]);
                if (!string.IsNullOrEmpty(line.Key) && cfg.TryGetValue(line.Key, out var cp))
                {
                    bool patch;
                    // An exact OldValue takes precedence over OldValueRegex, and a patch with
                    // neither is skipped. TriggerWhenDifferent then inverts the result. For
                    // example, OldValue "y" against a line value of "m" with TriggerWhenDifferent
                    // set gives false, inverted to true, so the line gets NewValue.
                    if (cp.OldValue != null)
                        patch = (line.Value ?? "") == cp.OldValue;
                    else if (cp.OldValueRegex != null)
                        patch = cp.OldValueRegex.IsMatch(line.Value ?? "");
                    else
                        continue;

                    if (cp.TriggerWhenDifferent)
                        patch = !patch;

                    if (patch)
                    {
                        string newLine = KConfigValueCollection.FormatLine(line.Key, cp.NewValue);
                        // A line counts as patched only if the formatted text differs, so a file
                        // already holding the new values is not rewritten.
                        if (newLine != lines[i])
                        {
                            lines[i] = newLine;
                            patched = true;
                        }
                    }
                }
            }

            if (!patched)
                return;

            // Makes the file writable before WriteSetting. The chmod result is not checked; a
            // failing write throws and is caught below.
            session.CreateTask("chmod", "a+w " + fileName);
            session.WriteSetting(fileName, string.Join("\n", lines.ToArray()));

        }
        catch (Exception ex)
        {
            Logger.Logger3.Report(ex, "failed to patch kernel configuration");
        }
    }

    /// <summary>
    /// Prepares a VM image for redistribution: installs DravidorSync, cleans the package cache,
    /// removes the SSH authorized keys and trims free space.
    /// </summary>
    public void CleanUpVm(AccessFlags5 cleanupLevel = AccessFlags5.All)
    {
        // Runs as one build action with three progress stages. Distros whose release source is not
        // an IProjectItemProcessor get an exception naming the distribution.
        RunBuildAction(_Target, delegate (IBuildSettingsAccess session)
        {
            IKernelReleaseSource dr = DetectDistro(session);
            session.SetEnabled(true);
            if (dr is IProjectItemProcessor preparer)
            {
                // DravidorSync is installed over the existing SSH connection. It must run before
                // the authorized keys are removed below.
                InstallDravidorSync(Target, session);
                session.SetEnabled(true);
                preparer.CleanPackageCache(session, cleanupLevel);
                // Deletes the session user's authorized_keys, so later key-based SSH logins as
                // that user no longer work; that is why DravidorSync is installed first.
                session.CreateTask("rm", "~/.ssh/authorized_keys", null, false, false, null);
                // fstrim -av trims unused blocks on all mounted filesystems that support it.
                session.CreateTask("fstrim", "-av");
            }
            else
                throw new Exception($"{dr?.Distribution.Name} does not support VM preparation");

            return 0;
        }, "Cleaning up VM",
        new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Identifying Linux disto"),
        new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Installing DravidorSync..."),
        new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Cleaning up VM image...")
        );
    }

    /// <summary>
    /// Installs the tool to /tmp over the SSH connection of masterGL1, then copies it into /usr/bin
    /// through the session. The versioned file name is identical at both locations.
    /// </summary>
    private void InstallDravidorSync(TargetController masterGL1, IBuildSettingsAccess s)
    {
        SshConnectionWorker authenticatedSession = (masterGL1.Backend as IHostConnectionInfo)?.HostName;
        if (authenticatedSession == null)
            throw new Exception("Failed to locate the SSH session object");
        const string target = "/tmp/DravidorSync-v1.2";
        HostHelpers.AppServices.HostConnectionFactory.DravidorSync.Install(authenticatedSession, target, Log);

        if (!s.CreateTask("cp", target + " /usr/bin/DravidorSync-v1.2").Success)
            throw new Exception("Failed to install DravidorSync executable");
    }

    /// <summary>
    /// Starts from the expected module build path for kv and returns it unchanged (Rebuilt false,
    /// no Distro) if it exists on ActiveTarget. Otherwise, distros with a KernelBuilder get an
    /// embedded kernel build or release selection, and all others get kernel headers installed. kv
    /// is passed by reference because a rebuild can change the running kernel.
    /// </summary>
    public KernelDirectoryInfo ResolveKernelDirectory(ref KernelVersion kv, EmptyMarker progressManager = null)
    {
        KernelDirectoryInfo result = new KernelDirectoryInfo() { BuildDirectory = LinuxKernelModuleBuilder.GetKernelBuildPath(kv) };
        _AdvancedLog?.Write($"Kernel module directory {result.BuildDirectory}");
        if (!ActiveTarget.FileExists(result.BuildDirectory))
        {
            IKernelReleaseSource distro = RunBuildAction(_Target, DetectDistro, "Identifying Linux disto", new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Identifying Linux disto"));
            var builder = distro as KernelBuilder;
            if (builder != null)
            {
                if (TargetMachine == null)
                {
                    // Without a separate target machine the selection window's result is delivered
                    // by throwing EmbeddedKernelUpdatedException, so callers must catch that
                    // exception instead of reading a return value.
                    throw new EmbeddedKernelUpdatedException(VisualGDB.LinuxKernel.GUI.LinuxKernel.EmbeddedKernelReleaseSelectionWindow.Run(new VisualGDB.LinuxKernel.GUI.LinuxKernel.EmbeddedKernelReleaseSelectionWindow.Parameters()
                    {
                        Distro = distro.Distribution,
                        Target = Target.RemoteSettings,
                        Builder = builder,
                        KernelVersion = kv
                    }));
                }

                // The local copy exists because a ref parameter cannot be captured by a lambda in
                // C#.
                var kversion = kv;
                var preparationResult = RunBuildAction(ActiveTarget, session => builder.Build(session, kversion, RemoteTarget, Target, progressManager), "Building Embedded Kernel",
                    new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Preparing build environment"),
                    new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Building embedded kernel"),
                    new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Installing embedded kernel")
                );
                result.BuildDirectory = preparationResult.Name;
                result.Rebuilt = true;
                result.SourceDirectory = builder.LocalSourceDirectory;
                result.Distro = distro.Distribution;
                // When the build reports Flag, the build-machine connection is replaced and the
                // kernel version re-read through it, so the caller sees the new version through
                // kv.
                if (preparationResult.Flag)
                {
                    ReconnectTarget();
                    kv = GetKernelVersion();
                }
            }
            else
            {
                // The distro name detected on the build machine is handed to the installer, which
                // detects again on ActiveTarget and throws if the names differ.
                var download = RunBuildAction(ActiveTarget, new KernelHeadersInstaller(distro?.Distribution.Name, kv).InstallHeaders, "Installing kernel headers",
                    new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Identifying Linux disto"),
                    new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Downloading kernel headers", "Installing kernel headers")
                );
                result.BuildDirectory = download.HeadersPath;
                result.Distro = download.Distro;
            }
            // Both branches must yield an existing directory on ActiveTarget; this check applies
            // only when the initially expected path was missing.
            if (string.IsNullOrEmpty(result.BuildDirectory) || !ActiveTarget.FileExists(result.BuildDirectory))
                throw new Exception("Kernel headers were downloaded and installed, but the build directory is missing or inaccessible. Please try disabling the automatic mode.");
        }
        return result;
    }

    private void Log(string a)
    {
        _AdvancedLog?.Write(a);
    }

    /// <summary>
    /// With allowDownload, the kernel directory is resolved first; a rebuilt kernel makes
    /// preAllocated false, so ImportKernelRelease only looks up an existing release. Without it,
    /// preAllocated stays true and no source directory is passed, which skips project generation.
    /// </summary>
    public KernelRelease GetKernelRelease(string cacheDir, out bool wasDownloaded, bool allowDownload, EmptyMarker progressManager = null)
    {
        _AdvancedLog?.Write($"Detecting kernel version on {_Target}...");
        KernelVersion kv = GetKernelVersion();
        _AdvancedLog?.Write($"Detected kernel: version={kv.Version}, release={kv.Release}");

        bool preAllocated = true;
        string preAllocatedSourceDir = null;

        if (allowDownload)
        {
            var localBuilder = ResolveKernelDirectory(ref kv, progressManager);
            preAllocated = !localBuilder.Rebuilt;
            preAllocatedSourceDir = localBuilder.BuildDirectory;
        }

        // Throws OperationCanceledException when no cache directory is provided, before anything
        // is imported.
        EnsureCacheDirectory();

        return ImportKernelRelease(kv, preAllocated, cacheDir, preAllocatedSourceDir, out wasDownloaded);
    }

    /// <summary>
    /// Returns an already stored release for kv if there is one. If none exists and preAllocated is
    /// false it returns null. Otherwise it installs symbols inside a store transaction, registers
    /// and commits the release, and looks it up again. The store is disposed when the method
    /// returns.
    /// </summary>
    public KernelRelease ImportKernelRelease(KernelVersion kv, bool preAllocated, string cacheDir, string preAllocatedSourceDir, out bool wasDownloaded)
    {
        wasDownloaded = false;
        using var provider = new KernelReleaseStore(TargetMachine);
        KernelRelease existing = provider.GetReleaseForVersion(kv, false);
        // For example, a freshly rebuilt kernel gives preAllocated false, and with no stored
        // release the result is null rather than a new import.
        if (existing != null || preAllocated == false)
        {
            if (existing != null)
                _AdvancedLog?.Write($"Kernel release for {kv} already exists in " + existing.Directory);
            return existing;
        }

        using (var release = provider.BeginRelease())
        {
            _AdvancedLog?.Write("Installing kernel symbols into " + release.TemporaryDirectory + "...");
            long totalSize;

            var summary = InstallKernelSymbols(provider, cacheDir, release, out totalSize);

            release.SetSummary(summary);
            RegisterKernelRelease(provider, totalSize, release, summary, true);
            // The version lookup runs again because the release registered above must be matched
            // back to kv; no match means the downloaded files do not belong to the running kernel.
            existing = provider.GetReleaseForVersion(kv, false);
            if (existing == null)
                throw new Exception("Kernel files were downloaded, but could not be matched to the current kernel. Please try disabling the automatic mode.");

            // Project generation depends on an application setting and on a known source
            // directory. Its failures are logged only, so the import itself still succeeds.
            if (HostHelpers.AppServices.AppSettings.Kernel.CreateKernelReleaseProjectsOnImport && preAllocatedSourceDir != null)
            {
                try
                {
                    // Uses the remote target's settings if that connection was opened, otherwise
                    // the build machine's.
                    var projFile = provider.RegenerateReleaseProject(existing, preAllocatedSourceDir, (_EffectiveTarget ?? _Target)?.RemoteSettings);
                    var projectDir = Path.GetDirectoryName(projFile);
                    var proj = XmlTools.LoadObject<KernelReleaseProject>(projFile);


                    var target = Path.Combine(projectDir, proj.CacheFile);
                    // A RemoteFileIndex is created only for a valid SourceMachine in the project;
                    // otherwise the builder receives null.
                    using (var bs = ZalmeZa.Commands.RemoteHostSettings.IsValid(proj.SourceMachine) ? new RemoteFileIndex(proj.SourceMachine) : null)
                    {
                        // Packed mode is used only when the store uses packed files and the
                        // release has pack info.
                        var gen = new KernelProjectFactory.ProjectBuilder(proj, projectDir, provider.UsePackedFiles && KernelBinaryInspector.GetPackInfo(existing) != null, bs, false);
                        var writer = gen.Build();
                        File.WriteAllBytes(target, writer.ToBytes());
                    }
                }
                catch (Exception ex)
                {
                    Logger.Logger3.Report(ex, "failed to generate the project file for the kernel release");
                }
            }

            return existing;
        }
    }

    public void EnsureCacheDirectory()
    {
        if (KernelSymbolLocationWindow.ProvideKernelCacheDirectory(TargetMachine) == null)
            throw new OperationCanceledException();
    }

    /// <summary>
    /// Runs the downloader as a two-stage operation whose second stage name depends on
    /// includeModules, and returns the downloaded byte count.
    /// </summary>
    public static long DownloadKernelData(TargetController target, string kernel, string sourceDir, string localKernel, string localDir, bool includeModules)
    {
        var downloader = new KernelFilesDownloader(target, kernel, sourceDir, localKernel, localDir, includeModules);
        return HostHelpers.AppServices.ExecuteSafe(new IOperationCallback<long>(downloader.DownloadKernelFiles), "Downloading kernel data", 0,
            new[] { "Downloading kernel image", includeModules ? "Downloading sources and kernel modules" : "Downloading source files" });
    }

    /// <summary>
    /// Copies symbols from one remote file system to another as a three-stage operation and returns
    /// the copied byte count.
    /// </summary>
    private static long Transfer(RemoteFileSystem source, RemoteFileSystem target, KernelSymbolsInfo prep, string kernelImage, string sourceDir, string moduleDir)
    {
        var transferrer = new KernelSymbolTransferrer(source, target, prep, kernelImage, sourceDir, moduleDir);
        return HostHelpers.AppServices.ExecuteSafe(new IOperationCallback<long>(transferrer.TransferSymbols), "Transferring kernel symbols", 0, new[] { "Transferring kernel image", "Transferring kernel sources", "Transferring kernel modules" });
    }

    /// <summary>
    /// Checks whether the directory contains a configured kernel source tree.
    /// </summary>
    public static bool HasKernelConfig(TargetController g, string release)
    {
        // A null release gives false. Both files are required because autoconf.h is generated only
        // once the configuration has been prepared, so .config alone is not enough.
        if (release == null)
            return false;
        return g.PathExists(PathHelper.Combine(release, ".config")) && g.PathExists(PathHelper.Combine(release, "include/generated/autoconf.h"));
    }

    /// <summary>
    /// With copyConfig, it tries /boot/config-$(uname -r) and then /boot/config, stopping at the
    /// first successful copy; failing both is silently accepted. It then runs make for each build
    /// target in order with the cross-compile arguments, and the first failure throws. Output is
    /// hidden when no cross compiler is given.
    /// </summary>
    public static void PrepareKernelBuild(TargetController cm, string sourceDir, LinuxKernelCrossCompilationSettings crossCompiler, OutputLineHandler2 severity, bool copyConfig)
    {
        bool hide = crossCompiler == null;
        if (copyConfig)
            foreach (var cfg in new[] { "/boot/config-$(uname -r)", "/boot/config" })
                if (cm.Succeeds("cp", cfg + " " + sourceDir + "/.config", null, null, null, -1, hide ? CommandFlags.HideAllOutput : default(CommandFlags)))
                    break;


        // env is passed by reference to BuildCrossCompileArguments and is not used again in this
        // method.
        ModifiedEnvirionment env = null;
        var additionalMakeFlags = LinuxKernelModuleBuilder.BuildCrossCompileArguments(crossCompiler, ref env);
        foreach (var t in RaspbianPackageResolver.KernelBuildTargets)
            if (!cm.Succeeds("make", t + additionalMakeFlags, sourceDir, null, severity, -1, hide ? CommandFlags.HideAllOutput : default(CommandFlags)))
                throw new Exception("Failed to make " + t + ".");
    }

    /// <summary>
    /// Detects kernel symbol locations through _Target and logs them. It then builds a summary
    /// whose paths lie inside the transaction's temporary directory and fills them by download
    /// (packed store) or by SFTP transfer. totalSize is the number of bytes moved.
    /// </summary>
    public LinuxKernelSummary InstallKernelSymbols(KernelReleaseStore provider, string cacheDir, KernelReleaseStore.KernelReleaseTransaction tempRelease, out long totalSize)
    {
        _AdvancedLog?.Write($"Installing kernel symbols on target...");
        var prep = RunBuildAction(_Target, DetectKernelSymbols, "Installing kernel symbols",
            new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Identifying Linux distro"),
            new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Downloading kernel symbols", "Installing kernel symbols"),
            new VisualGDB.WPF.LinuxKernel.InteractiveLinuxActionWindow.Stage("Downloading kernel sources", "Installing kernel sources")
            );

        _AdvancedLog?.Write($"Target kernel symbol summary:");
        _AdvancedLog?.Write($"    Distro:           {prep.Distro}");
        _AdvancedLog?.Write($"    Kernel image:     " + prep.KernelImage);
        _AdvancedLog?.Write($"    Source directory: {prep.SourceTree}");
        _AdvancedLog?.Write($"    Module directory: " + prep.ModulesDirectory);

        var summary = new LinuxKernelSummary()
        {
            KernelBinary = tempRelease.TemporaryDirectory + "/" + PathHelper.GetFileName(prep.KernelImage),
            KernelModuleDirectory = tempRelease.TemporaryDirectory + "/modules",
            KernelSourceDirectory = tempRelease.TemporaryDirectory + "/source",
            CompatibleGDB = cacheDir,
            Distro = prep.Distro,
            SourceMachine = this.SourceMachine,
            SourceDirectoryOnSourceMachine = prep.SourceTree.Directory
        };

        // The constructor value overrides the application setting when it is not null. The two
        // directories are created in every case except when both full-machine mode and packed
        // files are on, because the pack cache then holds the data.
        bool useFullMachineMode = PackKernelReleases ?? HostHelpers.AppServices.AppSettings.Kernel.PackKernelReleases;
        if (!useFullMachineMode || !provider.UsePackedFiles)
        {
            provider.TempStorage.CreateDirectory(summary.KernelSourceDirectory);
            provider.TempStorage.CreateDirectory(summary.KernelModuleDirectory);
        }

        tempRelease.BeginProgress();

        // Packed stores download through KernelSymbolDownloader. Non-packed stores need both the
        // SSH backend of _Target and an SFTP session from the store, and throw if either is
        // missing.
        if (provider.UsePackedFiles)
            using (var action = new KernelSymbolDownloader(_Target, prep, summary.KernelBinary, summary.KernelSourceDirectory, summary.KernelModuleDirectory, tempRelease.TemporaryDirectory, useFullMachineMode))
            {
                totalSize = HostHelpers.AppServices.ExecuteSafe(new IOperationCallback<long>(action.DownloadSymbols), "Downloading kernel symbols", 0, new[] { "Downloading kernel image", "Downloading kernel sources", "Downloading kernel modules" });
            }
        else
        {
            RemoteFileSystem targetSession = provider.OpenSftpSession();
            RemoteFileSystem authenticatedSession = (_Target.Backend as IHostConnectionInfo)?.HostName;
            if (authenticatedSession == null || targetSession == null)
                throw new Exception("Transferring kernel symbols is only supported for SSH targets");

            totalSize = Transfer(authenticatedSession, targetSession, prep, summary.KernelBinary, summary.KernelSourceDirectory, summary.KernelModuleDirectory);
        }
        return summary;
    }

    /// <summary>
    /// For each entry whose marker file is missing in the tree, it copies the entry's contents with
    /// cp -rn. The recursive no-clobber copy keeps files already present, and the trailing "/."
    /// also copies hidden files.
    /// </summary>
    public static void CopyMissingSources(IBuildSettingsAccess session, KernelSourceInfo info)
    {
        foreach (var entry in info.Entries)
        {
            if (session.RunCommand("test", "-f " + info.Directory + "/" + entry.MarkerFile) != 0)
            {
                session.Remove("Copying " + entry.Directory + " => " + info.Directory + " due to missing " + entry.MarkerFile);
                if (!session.CreateTask("cp", "-rn \"" + entry.Directory + "/.\" \"" + info.Directory + "\"").Success)
                    throw new Exception("Failed to copy " + entry.Directory + " to " + info.Directory);
            }
        }
    }

    /// <summary>
    /// Detects the distro, then the kernel image and module paths, then the source tree, and
    /// finally fills missing source parts. The paths all refer to the machine behind the session.
    /// </summary>
    public KernelSymbolsInfo DetectKernelSymbols(IBuildSettingsAccess session)
    {
        var distro = DistroDetector.Detect(session);
        KernelSymbolsInfo result = default(KernelSymbolsInfo);
        session.SetEnabled(true);
        result.Distro = distro.Distribution;
        session.Remove($"Detected {result.Distro}");
        distro.GetPaths(session, out result.KernelImage, out result.ModulesDirectory);
        session.SetEnabled(true);
        result.SourceTree = distro.CreateWizardStep(EnableState.Disabled, session);
        CopyMissingSources(session, result.SourceTree);
        session.SetEnabled(true);
        return result;
    }

    /// <summary>
    /// uname -v gives the kernel build version string and uname -r the release. If either command
    /// yields no line, the method throws.
    /// </summary>
    public static KernelVersion GetRunningKernelVersion(TargetController target)
    {
        KernelVersion result = new KernelVersion()
        {
            Version = target.ExecuteFirstLine("uname", "-v", null, null, -1, true),
            Release = target.ExecuteFirstLine("uname", "-r", null, null, -1, true)
        };
        if (result.Version == null || result.Release == null)
            throw new Exception("Cannot detect the version of the running kernel");
        return result;
    }

    public static IKernelReleaseSource DetectDistro(IBuildSettingsAccess session)
    {
        var distro = DistroDetector.Detect(session);
        if (distro == null)
            throw new Exception("Cannot detect Linux distro");
        return distro;
    }

    /// <summary>
    /// Detects the release properties from the summary paths. Incomplete properties must be
    /// confirmed by the user, and a refusal throws OperationCanceledException. With commit false,
    /// the release is built but not committed to the transaction.
    /// </summary>
    public static KernelRelease RegisterKernelRelease(KernelReleaseStore store, long totalSize, KernelReleaseStore.KernelReleaseTransaction transaction, LinuxKernelSummary summary, bool commit = true)
    {
        DetectableKernelProperties props = store.DetectProperties(summary.KernelBinary, summary.KernelModuleDirectory, summary.CompatibleGDB, summary.KernelSourceDirectory);
        if (!props.Complete && !KernelDetectionHelper.ConfirmIncompleteProperties(props))
            throw new OperationCanceledException();

        KernelRelease release = new KernelRelease()
        {
            KernelBinary = summary.KernelBinary,
            LocalSourceDirectory = summary.KernelSourceDirectory,
            Distribution = summary.Distro,
            TotalSize = totalSize,
            OriginalSourceMachine = summary.SourceMachine,
            OriginalSourceDirectory = summary.SourceDirectoryOnSourceMachine,
            CrossCompiler = summary.CrossCompiler
        };
        props.SaveToRelease(release);
        if (commit)
            transaction.Commit(release);

        // For packed stores whose release has pack info, the pack cache metadata is ensured right
        // after registration.
        if (store.UsePackedFiles && KernelBinaryInspector.GetPackInfo(release) != null)
        {
            using (var cache = new KernelPackCache(release, (CacheOptions2)null))
                cache.EnsureMetadata(true);
        }
        return release;
    }

    /// <summary>
    /// Downloads the kernel image, the sources and the modules in that order, ending each step with
    /// ReportTaskCompletion so the progress stages advance. It returns the total bytes. When a pack
    /// cache exists, sources and modules are written through its sections, and Dispose disposes the
    /// cache.
    /// </summary>
    private class KernelSymbolDownloader : IDisposable
    {
        TargetController _T;
        readonly KernelSymbolsInfo P;
        string Image;
        string SourceDir, ModuleDir;
        KernelPackCache _TransferInstance;
        IBuildTask Progress;

        public KernelSymbolDownloader(TargetController target, KernelSymbolsInfo preparation, string kernelImage, string sourceDir, string moduleDir, string transientCacheDir, bool usePackedFiles)
        {
            _T = target;
            P = preparation;
            Image = kernelImage;
            SourceDir = sourceDir;
            ModuleDir = moduleDir;
            // The cache is created only when a transient directory is given and usePackedFiles is
            // set; the caller passes its full-machine mode flag here.
            if (!string.IsNullOrEmpty(transientCacheDir) & usePackedFiles)
                _TransferInstance = new KernelPackCache(transientCacheDir, default(KernelVersion), (CacheOptions2)null);
        }

        public long DownloadSymbols(IBuildTask progress)
        {
            Progress = progress;
            Progress.ThrowIfCanceled = true;

            long sz = 0;
            Progress.AppendLogLine($"Downloading {P.KernelImage} to {Image}...");
            // A failed download throws with its error text. The image size is then read from the
            // local file, and a failure to open it just leaves the image uncounted.
            if (!_T.TryDownload(P.KernelImage, Image, out var err, new SimpleProgressHandler(this.DownloadProgress)))
                throw new Exception(err);
            try
            {
                using (var src = new FileStream(Image, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    sz += src.Length;
            }
            catch { }
            progress.ReportTaskCompletion(true);

            // In this plan Destination is the remote directory and Target the local one. Every
            // file is overwritten regardless of its existing state.
            var rg = new DeploymentPlan() { Source = SyncDirection.Download, Target = SourceDir, OverwriteTrigger = QuickSyncOverwriteTrigger.Always };

            // Without a pack cache the section is null and the sync runs without one. Sources are
            // stored with all storage options, while modules use file hashes only.
            using (var b = _TransferInstance?.OpenSection(ToolchainFlags.Sources, IndexedStorageWriter.ObjectStorageOptions.All, "source", null, true))
            {
                rg.Destination = P.SourceTree.Directory;
                Progress.AppendLogLine($"Downloading kernel sources from {P.SourceTree.Directory} to {SourceDir}...");
                var stat = _T.SyncDirectoryWithReporter(rg, progress, null, b);
                sz += stat.TotalBytes;
            }
            progress.ReportTaskCompletion(true);

            Progress.AppendLogLine($"Downloading kernel modules from {P.ModulesDirectory} to {ModuleDir}...");
            // The same plan is reused for the modules, so both Destination and Target must be
            // switched.
            rg.Destination = P.ModulesDirectory;
            rg.Target = ModuleDir;

            using (var a = _TransferInstance?.OpenSection(ToolchainFlags.Modules, IndexedStorageWriter.ObjectStorageOptions.FileHashes, "modules", null, true))
            {
                var stat = _T.SyncDirectoryWithReporter(rg, progress, null, a);
                sz += stat.TotalBytes;
            }
            progress.ReportTaskCompletion(true);

            // Progress is cleared so that late progress callbacks are dropped. The cache is
            // flushed only after both sections are closed.
            Progress = null;
            _TransferInstance?.Flush();
            return sz;
        }

        void DownloadProgress(long bytesCompleted, long totalBytes) => Progress?.ReportTaskProgress(bytesCompleted, totalBytes);

        public void Dispose()
        {
            _TransferInstance?.Dispose();
        }
    }

    /// <summary>
    /// Downloads the kernel file, then syncs the source directory through a path mask built from
    /// fixed patterns, and returns the total bytes.
    /// </summary>
    private class KernelFilesDownloader
    {
        TargetController _T;
        string Kernel, SourceDir, LocalKernel, LocalDir;
        bool IncludeModules;
        IBuildTask _Progress;

        public KernelFilesDownloader(TargetController target, string kernel, string sourceDir, string localKernel, string localDir, bool includeModules)
        {
            _T = target;
            Kernel = kernel;
            SourceDir = sourceDir;
            LocalKernel = localKernel;
            LocalDir = localDir;
            IncludeModules = includeModules;
        }

        public long DownloadKernelFiles(IBuildTask progress)
        {
            _Progress = progress;
            _Progress.ThrowIfCanceled = true;
            _Progress.AppendLogLine($"Downloading {Kernel} to {LocalKernel}...");
            if (!_T.TryDownload(Kernel, LocalKernel, out var err, new SimpleProgressHandler(Progress)))
                throw new Exception(err);

            long sz = 0;
            try
            {
                using (var src = new FileStream(LocalKernel, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    sz += src.Length;
            }
            catch { }
            progress.ReportTaskCompletion(true);

            string[] ex;
            // The two pattern lists differ only in "*.ko", which is listed only when modules are
            // not requested.
            if (IncludeModules)
                ex = new[] { "*.o", "vmlinux", "*.cmd" };
            else
                ex = new[] { "*.o", "*.ko", "vmlinux", "*.cmd" };

            _Progress.AppendLogLine($"Downloading kernel files from {SourceDir} to {LocalDir}...");

            var rg = new DeploymentPlan() { Source = SyncDirection.Download, Destination = SourceDir, Target = LocalDir, Excludes = PathMask.ExcludeAllExcept(ex, false), OverwriteTrigger = QuickSyncOverwriteTrigger.Always };
            var stat = _T.SyncDirectoryWithReporter(rg, progress, null, null);
            sz += stat.TotalBytes;

            _Progress = null;
            return sz;
        }

        void Progress(long bytesCompleted, long totalBytes) => _Progress?.ReportTaskProgress(bytesCompleted, totalBytes);
    }

    /// <summary>
    /// Copies between two remote file systems: the kernel image is streamed with byte progress,
    /// then the source and module directories go through TransferBetweenHosts, whose output lines
    /// go to an OutputCapture on the same task.
    /// </summary>
    private class KernelSymbolTransferrer
    {
        RemoteFileSystem _Transfer, _TargetST;
        KernelSymbolsInfo P;
        string KernelImage, SourceDir, ModuleDir;
        IBuildTask _Progress;

        public KernelSymbolTransferrer(RemoteFileSystem transfer, RemoteFileSystem targetST, KernelSymbolsInfo preparation, string kernelImage, string sourceDir, string moduleDir)
        {
            _Transfer = transfer;
            _TargetST = targetST;
            P = preparation;
            KernelImage = kernelImage;
            SourceDir = sourceDir;
            ModuleDir = moduleDir;
        }

        public long TransferSymbols(IBuildTask progress)
        {
            _Progress = progress;
            _Progress.ThrowIfCanceled = true;

            long sz = 0;
            _Progress.AppendLogLine($"Transferring {P.KernelImage} to {KernelImage}...");

            using (var src = _Transfer.OpenRead(P.KernelImage))
            using (var dst = _TargetST.CreateFile(KernelImage, src.Length, default(DateTime), null))
            {
                // The copy callback feeds ReportTaskProgress, and the image length is added to the
                // total after the copy.
                StreamCopier.Copy(src, dst, new StreamCopier.ProgressCallback(Progress), -1);
                sz += src.Length;
            }

            var output = new OutputCapture(progress);
            progress.ReportTaskCompletion(true);

            _Progress.AppendLogLine($"Transferring kernel sources from {P.SourceTree.Directory} to {SourceDir}...");
            _Progress.ReportTaskProgress(null);
            sz += RemoteDirectoryCopier.TransferBetweenHosts(_Transfer, P.SourceTree.Directory, _TargetST, SourceDir, new DualArgumentHandler<object, string>(output.AppendLine));
            progress.ReportTaskCompletion(true);
            _Progress.AppendLogLine($"Transferring kernel modules from {P.ModulesDirectory} to {ModuleDir}...");
            sz += RemoteDirectoryCopier.TransferBetweenHosts(_Transfer, P.ModulesDirectory, _TargetST, ModuleDir, new DualArgumentHandler<object, string>(output.AppendLine));

            _Progress = null;
            return sz;
        }

        void Progress(long bytesCompleted, long totalBytes) => _Progress?.ReportTaskProgress(bytesCompleted, totalBytes);
    }

    /// <summary>
    /// Pairs the header path returned by the installer with the detected distribution;
    /// ResolveKernelDirectory copies both into its result.
    /// </summary>
    public struct KernelHeadersResult
    {
        public string HeadersPath;
        public LinuxDistributionInfo Distro;

        public KernelHeadersResult(string headersPath, LinuxDistributionInfo distro)
        {
            this.HeadersPath = headersPath;
            this.Distro = distro;
        }
    }

    /// <summary>
    /// Captures the expected distro name and kernel version so that InstallHeaders fits the
    /// Func&lt;IBuildSettingsAccess, T&gt; shape RunBuildAction expects.
    /// </summary>
    public class KernelHeadersInstaller
    {
        KernelVersion _Version;
        string _DistroName;
        public KernelHeadersInstaller(string distroName, KernelVersion version)
        {
            _DistroName = distroName;
            _Version = version;
        }

        public KernelHeadersResult InstallHeaders(IBuildSettingsAccess session)
        {
            var distro = DistroDetector.Detect(session);
            if (distro == null)
                throw new Exception("Cannot detect Linux distro");

            session.SetEnabled(true);

            // A null or empty expected name skips the comparison.
            if (!string.IsNullOrEmpty(_DistroName) && _DistroName != distro.Distribution.Name)
                throw new Exception($"Linux distros on build and target machine don't match. Build distro: {distro.Distribution.Name}, target distro: {_DistroName}.");


            // The release name returned here becomes BuildDirectory in ResolveKernelDirectory.
            return new KernelHeadersResult(distro.GetReleaseName(session, _Version), distro.Distribution);
        }
    }

    /// <summary>
    /// Filled by DetectKernelSymbols; the paths refer to the build machine behind _Target.
    /// </summary>
    public struct KernelSymbolsInfo
    {
        public string KernelImage;
        public string ModulesDirectory;
        public KernelSourceInfo SourceTree;
        public LinuxDistributionInfo Distro;
    }

    /// <summary>
    /// AutoLoginCommand is a sed command with an $USER$ placeholder, and SetupScript holds the
    /// padded placeholder script bytes.
    /// </summary>
    public struct VmPreparationResult
    {
        public bool KernelReplaced;
        public byte[] SetupScript;
        public string AutoLoginCommand;
        public string Label;
        public string[] PostCommands;
    }

    /// <summary>
    /// Rebuilt is true only after an embedded kernel build. SourceDirectory is set only on that
    /// path.
    /// </summary>
    public struct KernelDirectoryInfo
    {
        public string BuildDirectory;
        public bool Rebuilt;
        public string SourceDirectory;
        public LinuxDistributionInfo Distro;
    }

    #endregion

    /// <summary>
    /// Disposes and clears both connections; a later read of RemoteTarget would open a fresh target
    /// connection.
    /// </summary>
    public void Dispose()
    {
        ActionDisposable.DisposeAndClear(ref _Target);
        ActionDisposable.DisposeAndClear(ref _EffectiveTarget);
    }

    /// <summary>
    /// Interlocked.Exchange detaches the old connection, which is then disposed on a separate
    /// thread with exceptions ignored, so the caller does not wait for it. The remote connection is
    /// only cleared and reopened lazily. The new build connection uses AccessFlags8.None, not the
    /// constructor's flags.
    /// </summary>
    public void ReconnectTarget()
    {
        var pr = Interlocked.Exchange(ref _Target, null);
        if (pr != null)
            new System.Threading.Thread(() =>
            {
                try { pr.Dispose(); }
                catch { }
            }).Start();
        if (TargetMachine != null)
            ActionDisposable.DisposeAndClear(ref _EffectiveTarget);

        _Target = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(SourceMachine, AccessFlags8.None, null);
    }
}
