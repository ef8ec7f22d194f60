/*
 * Runs a multi-page wizard that creates a Linux kernel project, then writes the result either as a
 * standalone .vkrnlproj file or as a make-based project created through the project service. The
 * page controllers in CreateWizard share one KernelWizardSettings object: each page's ExportData
 * handler writes into it, and the ConfigurePage handlers of later pages read from it. When the
 * wizard finishes, ExportProjectSettings builds settings.Result, which DoRunWizardOrThrowException
 * then merges into the project. Kernel sources on a remote machine are prepared by
 * DownloadKernelSourcesCore, and CopyKernelFilesRemotelyAndConfigure copies them to the local
 * disk. KernelTargetSettings.ResolveKernelTarget queries a target's kernel version and, depending
 * on the mode, its release and compiler specs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB;
using VisualGDB.LinuxKernel;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Linux;
using VisualGDB.WPF.LinuxKernel;
using VisualGDB.WPF.Wizards;
using VisualGDB.WPF.Wizards.Linux.Kernel;
using VisualGDB.WPF.Wizards.Linux.SourceDisposition;
using VisualGDBProjectHelpers;

public class LinuxKernelProjectWizard : ProjectWizardBase
{
    public override IVCProject DoRunWizardOrThrowException(IProjectService projectService, string directory, string name)
    {
        // Without this feature flag, the user sees an error and the call ends with
        // OperationCanceledException, so no project is created.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Auditor, false))
        {
            MessageDialogs.ShowError("Your edition of VisualKernel does not support kernel projects.", new object[0]);
            throw new System.OperationCanceledException();
        }

        KernelWizardSettings settings = new KernelWizardSettings();
        // Anything other than true, including a null result from a closed window, counts as a
        // cancel. It is recorded under the "lkcancel" counter and reported through
        // OperationCanceledException.
        if (HostHelpers.ShowWindowDialog(CreateWizard(settings, directory, name)) != true)
        {
            VisualKernelConstants.IncrementUsageCounter("lkcancel");
            throw new System.OperationCanceledException();
        }

        VisualKernelConstants.IncrementUsageCounter("lkernel");
        // A directory the wizard exported replaces the caller's directory, so every path below is
        // built from it.
        if (settings.ExportedDirectory != null)
            directory = settings.ExportedDirectory;

        // In advanced mode the project file is written directly instead of going through
        // projectService.Create. This branch always returns null rather than a native project.
        if (settings.UseAdvancedSettings)
        {
            if (!System.IO.Directory.Exists(directory))
                System.IO.Directory.CreateDirectory(directory);
            string projectFileName = System.IO.Path.Combine(directory, name + ".vkrnlproj");
            using (var proj = new ProjectEditSession(projectFileName, null))
            {
                ConfigureAdvancedProject(settings, proj, directory, name);
                var projInfo = settings.ExportProjectSettings();
                var subsystem = (VisualGDB.LinuxKernel.Subsystems.LinuxKernelProjectSubsystemSettings) projInfo.Project;
                // A new GUID is assigned only when no mode settings exist yet, so any existing
                // ProjectModeSettings are kept.
                if (subsystem.ProjectModeSettings == null)
                    subsystem.ProjectModeSettings = new VisualGDB.LinuxKernel.Subsystems.LinuxKernelProjectModeSettings { ProjectGUID = Guid.NewGuid() };

                // The file must be saved before the source cache is built, because
                // GenerateSourceCache reads SavedFileName from projInfo.
                projInfo.SaveAsOrThrow(projectFileName, true);
                GenerateSourceCache(projInfo);
                projectService.Open(null);
                projectService.Find(projInfo.SavedFileName);
                HostHelpers.AppServices.ProjectRegistry.InvalidateProjectConfiguration(projInfo.SavedFileName);
                return null;
            }
        }

        // The normal path creates a make project. OnConfigurationCreated then builds the source
        // cache for each configuration it creates.
        var ovr = projectService.Create(directory, name, null);
        using (var ctxt = ovr.GetEditContext(null))
        {
            ConfigureAdvancedProject(settings, ctxt, directory, name);
            var sc = new BuildProjectContext(settings.Result.MappedIncludeDirs, settings.Result.MappedForcedIncludes, settings.TargetSourceSettings.CompilerSpecs);
            // The compat header goes in at index 0, so it comes before every mapped forced include
            // taken from the wizard result.
            sc.ForcedIncludes.Insert(0, KernelToolsLocator.Instance.KernelCompatHeaderPath);
            CreateMakeProject(ovr, ctxt, new ProjectWizardBase.MakeCallback((config, flag, context) => settings.ExportProjectSettings()), directory, name, sc);
        }

        return ovr.NativeProject;
    }

    /// <summary>
    /// The base handler runs before the cache is built, so base-class setup of the configuration is
    /// already done.
    /// </summary>
    protected override void OnConfigurationCreated(IProjectConfiguration project, IProjectEditContext ctxt, IVCConfiguration configuration, VisualGDBProjectSettings2 projectSettings)
    {
        base.OnConfigurationCreated(project, ctxt, configuration, projectSettings);
        GenerateSourceCache(projectSettings);
    }

    /// <summary>
    /// Builds a ProjectBuildContext only to save its source cache, and only when its source handler
    /// is a SourceTransferHandler. Any exception is swallowed, so creating the project goes on even
    /// without a cache.
    /// </summary>
    private void GenerateSourceCache(VisualGDBProjectSettings2 projectSettings)
    {
        try
        {
            HostHelpers.AppServices.ProjectRegistry?.SetStatusText("Generating source cache for " + projectSettings.SavedFileName + "...");
            using (var buildContext = new ProjectBuildContext(projectSettings, HostHelpers.AppServices.HostConnectionFactory, null, null))
            {
                (buildContext.SourceHandler as SourceTransferHandler)?.SaveSourceCache();
            }
        }
        catch
        {
        }
    }

    void ConfigureAdvancedProject(KernelWizardSettings settings, IProjectEditContext ctxt, string location, string name)
    {
        // Nothing is merged when the wizard produced no imported source list. The location and
        // name parameters are not used.
        settings.Result.ImportedSourceFiles?.MergeIntoEditableProject(ctxt, true, false);
    }

    /// <summary>
    /// Without a progress log, the job runs in an interactive window that shows the three stages.
    /// With one, it runs scoped under that log instead. Either way the result is the remote object
    /// directory.
    /// </summary>
    public static string InstallKernelSourcesInteractively(TargetController remoteHost, IScopedLog progress = null)
    {
        var stages = new InteractiveLinuxActionWindow.Stage[]
        {
            new InteractiveLinuxActionWindow.Stage("Identifying Linux distro", null),
            new InteractiveLinuxActionWindow.Stage("Downloading kernel sources", "Installing kernel sources"),
            new InteractiveLinuxActionWindow.Stage("Configuring kernel sources", null)
        };
        
        if (progress == null)
            return InteractiveLinuxActionWindow.RunActionInteractively<string>(remoteHost, new Func<IBuildSettingsAccess, string>(DownloadKernelSourcesCore), "Installing kernel sources", stages);

        return BackgroundRunner.RunScoped<string>(remoteHost, new Func<IBuildSettingsAccess, string>(DownloadKernelSourcesCore), "Installing kernel sources", progress, default(ProgressOptions));
    }

    private static string DownloadKernelSourcesCore(IBuildSettingsAccess remote)
    {
        IKernelReleaseSource distro = DistroDetector.Detect(remote);
        // Turns the remote access on again after distro detection, and again before returning.
        remote.SetEnabled(true);
        remote.Remove(string.Format("Detected {0}", distro.Distribution));

        // The distro-specific step gives the object directory. Missing sources are copied and the
        // kernel config is patched in that directory before any make command runs.
        KernelSourceInfo info = distro.CreateWizardStep(EnableState.Enabled, remote);
        LinuxKernelManager.CopyMissingSources(remote, info);
        LinuxKernelManager.PatchKernelConfig(info.ObjectDirectory, remote);
        string objDir = info.ObjectDirectory;

        string configPath = objDir + "/.config";
        string relHeaderPath = objDir + "/include/generated/utsrelease.h";

        // "test -w" exits with 0 only when the remote user can write to objDir. The negated value
        // is the flag passed to each make call below.
        bool isRoot = remote.RunCommand("test", "-w " + QuoteShellArgument(objDir), null) == 0;

        // make oldconfig runs only when .config or include/generated/utsrelease.h is missing. If
        // both exist, the step is skipped.
        if (!remote.CreateTask("test", "-f " + QuoteShellArgument(configPath), null, false, false, null).Successful || 
            !remote.CreateTask("test", "-f " + QuoteShellArgument(relHeaderPath), null, false, false, null).Successful)
        {
            if (!remote.CreateTask("make", "oldconfig", objDir, true, !isRoot, null).Successful)
                throw new System.Exception("Cannot import old kernel configuration");
        }


        // modules_prepare always runs, and its failure aborts with an exception, so the caller
        // never gets an unprepared directory back.
        if (!remote.CreateTask("make", "modules_prepare", objDir, true, !isRoot, null).Successful)
            throw new System.Exception("Cannot prepare the kernel tree for building modules");


        remote.SetEnabled(true);
        return objDir;
    }

    /// <summary>
    /// Wraps the value in single quotes and replaces each inner quote with '\''. For example, a'b
    /// becomes 'a'\''b', and null becomes ''.
    /// </summary>
    static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Builds the final wizard result. It lists local source files to import, when asked, and
    /// computes the mapped include directories for the chosen host.
    /// </summary>
    LinuxWizardCompletionResult ExportProjectSettings(KernelWizardSettings settings)
    {
        var wr = new LinuxWizardCompletionResult();
        string baseDir = settings.VisualKernelImportedSourceFiles.AlternativeSourceDirectory_Local;

        // A null or empty alternative local source directory falls back to the exported project
        // directory.
        if (string.IsNullOrEmpty(baseDir))
            baseDir = settings.ExportedDirectory;

        // Files are enumerated only when the import mode asks for them, the base directory exists
        // and advanced mode is off. Otherwise ImportedSourceFiles stays unset.
        if (settings.KernelSourceSettings.ImportMode != KernelWizardSettings.KernelSourceImportMode.ImportNothing && System.IO.Directory.Exists(baseDir) && !settings.UseAdvancedSettings)
        {
            List<string> subdirs = null;
            if (settings.KernelSourceSettings.ImportMode == KernelWizardSettings.KernelSourceImportMode.BringYourOwn)
            {
                var ofd = new SubdirectoryPickerWindow(new SubdirectoryPickerWindow.DirectoryPickerWindowSettings
                {
                    Prompt =
                        "Please select the directories that will be added to Solution Explorer. Other files will be accessible via File->Open. Note that adding too much files will slow down Visual Studio.",
                    RootFolder = baseDir,
                    InitialValues = new string[0],
                });

                // Closing the picker without confirming cancels the whole wizard finish.
                if (ofd.ShowDialog() != true)
                    throw new OperationCanceledException();

                subdirs = ofd.Controller.SelectedDirectories.EnsureNotNull().ToList();
            }

            // subdirs stays null in every mode except BringYourOwn.
            wr.ImportedSourceFiles = DirectoryEnumerationWindow.FindSourcesInDir(baseDir, true, subdirs, null, false);

            if (wr.ImportedSourceFiles == null)
                throw new System.Exception("Failed to enumerate source files in " + baseDir);

            if (settings.KernelSourceSettings.ImportMode == KernelWizardSettings.KernelSourceImportMode.ImportKernelWithoutDrivers)
            {
                var blacklistedDir = System.IO.Path.Combine(baseDir, "drivers");

                // Compares full paths without regard to case. With baseDir C:\k, a subdir named
                // "Drivers" gives C:\k\Drivers, which matches C:\k\drivers and is removed. Only
                // the first match is removed.
                for (int i = 0; i < wr.ImportedSourceFiles.Subdirs.Count; i++)
                {
                    if (string.Compare(System.IO.Path.Combine(baseDir, wr.ImportedSourceFiles.Subdirs[i].ShortName), blacklistedDir, true) == 0)
                    {
                        wr.ImportedSourceFiles.Subdirs.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        // Maps the local base directory to the remote kernel source directory in Unix path style,
        // so include paths can be translated between the two.
        CommonAdvancedSettings advSettings = new CommonAdvancedSettings
        {
            AlternativeSourceDirMapping = new SourceDirMapping
            {
                PathStyle = GDBPathStyle.RemoteUnix,
                Directories = new List<SourceDirMappingEntry>
                {
                    new SourceDirMappingEntry
                    {
                        LocalDir = baseDir,
                        RemoteDir = settings.KernelSourceSettings.TargetDirectory
                    }
                }
            }
        };

        // Include directories are computed only when no remote directory for direct access was
        // chosen. Otherwise MappedIncludeDirs stays unset.
        if (settings.VisualKernelImportedSourceFiles.RemoteDirectoryForDirectAccess == null)
            wr.MappedIncludeDirs = LinuxProjectWizard.GetMappedIncludeDirs(null, settings.TargetSourceSettings.CompilerSpecs, settings.TargetSourceSettings.EffectiveHost, advSettings, out wr.MappedForcedIncludes);

        return wr;
    }

    WPFWizardWindow CreateWizard(KernelWizardSettings settings, string location, string name)
    {
        // Stores the caller's directory first, so the source-disposition page's ExportData can
        // pass it to ExportCommonSettings.
        settings.ExportedDirectory = location;
        var pageContext = new PageHostContext();
        // Page order matters: each later ConfigurePage reads the fields that earlier pages'
        // ExportData handlers wrote into settings.
        var targetTypeController = new LinuxKernelTargetTypePage(pageContext, true).Controller;
        targetTypeController.ExportData += page =>
        {
            settings.TargetSettings = targetTypeController.EffectiveTarget;
            // When the type page hides the normal target page, its tested settings stand in for
            // the ones that page would have exported.
            if (targetTypeController.HideNormalTargetPage)
                settings.TargetSourceSettings = targetTypeController.TestedTargetSettings;
        };

        var targetSettingsController = new LinuxKernelTargetPage(true).Controller;
        targetSettingsController.ConfigurePage += page => targetSettingsController.Initialize(settings.TargetSettings);
        targetSettingsController.ExportData += page => settings.TargetSourceSettings = targetSettingsController.TargetSettings;
        // Shared by two pages: the kernel page writes MainSourceDirectory, and the
        // source-disposition page reads it.
        var sourceImportSettings = new LinuxImportedSourceIntermediateSettings();
        var kernelSettingsController = new CustomKernelConfigurationPage().Controller;
        kernelSettingsController.ConfigurePage += page => kernelSettingsController.ApplyHostInfo(settings.TargetSourceSettings.TargetHost, settings.TargetSourceSettings.BuildHost, location, settings.TargetSourceSettings.GdbAction);
        kernelSettingsController.ExportData += page =>
        {
            // TestAndUpdateTargetSettings can change settings.TargetSourceSettings through ref, so
            // later pages see the updated hosts.
            settings.KernelSourceSettings = kernelSettingsController.TestAndUpdateTargetSettings(ref settings.TargetSourceSettings, out sourceImportSettings.MainSourceDirectory);
            settings.UseAdvancedSettings = kernelSettingsController.UseAdvancedProjectSubsystem;
        };

        var sourceDispositionController = new LinuxSourceDispositionImportPage(false,
                LinuxSourceDispositionPageControllerBase.DirectSSHHintMode.Kernel)
            .Controller;
        // The last argument is true only in advanced mode with a valid build host.
        sourceDispositionController.ConfigurePage += page => sourceDispositionController.SetCommonSettings(settings.TargetSourceSettings.EffectiveHost, location, name, settings.KernelSourceSettings.TargetDirectory, sourceImportSettings.MainSourceDirectory, settings.UseAdvancedSettings && settings.TargetSourceSettings.HasBuildHost);
        sourceDispositionController.ConfigurePage += page => { sourceDispositionController.AllowStoringFilesRemotely = RemoteHostSettings.IsValid(settings.TargetSourceSettings.BuildHost); };
        sourceDispositionController.ExportData += page => settings.VisualKernelImportedSourceFiles = sourceDispositionController.ExportCommonSettings(settings.ExportedDirectory);
        // Runs when the user asks to download a remote directory. The handler copies the files and
        // indexes them.
        sourceDispositionController.DownloadRemoteDirectory += CopyKernelFilesRemotelyAndConfigure;

        var debugController = new LinuxKernelDebugSettingsPage().Controller;
        debugController.ConfigurePage += page => debugController.Initialize(settings.TargetSourceSettings.TargetHost, settings.TargetSourceSettings.CreateDebugContext(), settings.TargetSettings);
        debugController.ExportData += page => settings.DebugSettings = debugController.Settings;

        var wnd = new WPFWizardWindow("New Custom Linux Kernel Project",
            new WPFWizardPageController[]
            {
                targetTypeController,
                targetSettingsController,
                kernelSettingsController,
                sourceDispositionController,
                debugController
            })
        {
            MinWidth = 900,
            MinHeight = 700,
        };

        // Builds settings.Result as the wizard finishes. DoRunWizardOrThrowException reads it
        // after the dialog returns.
        wnd.Controller.WizardFinishing += (o, e) => { settings.Result = ExportProjectSettings(settings); };
        wnd.Controller.UpdatePageVisibility +=
            (o, e) => { targetSettingsController.PageEnabled = !targetTypeController.HideNormalTargetPage; };

        // Raises the visibility event once at construction, so the target page starts out in the
        // right state before any page is shown.
        wnd.Controller.RaiseUpdatePageVisibilityEvent();
        return wnd;
    }

    void CopyKernelFilesRemotelyAndConfigure(TargetController target, DeploymentPlan source, ref bool success)
    {
        // No path in this method sets success to false. Failures can only surface as exceptions.
        success = true;

        bool existingSources = false;
        // If the folder already holds kernel/sysctl.c and the user declines to overwrite, the
        // download is skipped. Indexing below still runs.
        if (System.IO.File.Exists(source.Target + "\\kernel/sysctl.c") && !MessageDialogs.AskWarning("Looks like {0} already has kernel sources in it. Do you want to overwrite them with the files from {1}?", new object[] { source.Target, target.RemoteSettings.HostName }))
            existingSources = true;

        if (!existingSources)
        {
            PathMask[] excludeFilter = new string[] { "-*.o", "-*.cmd" }.ArraySelect(x => PathMask.FromIgnoreRule(x, false));
            // With no existing excludes, the .o and .cmd masks are followed by PathMask.MatchAll.
            // Otherwise the two masks are placed before the existing excludes.
            source.Excludes = source.Excludes == null ? excludeFilter.AppendSlow(PathMask.MatchAll).ToArray() : excludeFilter.Concat(source.Excludes).ToArray();
            target.RunSync(new[] { source }, new[] { "Downloading Kernel files..." }, "Downloading Linux Kernel files...", null, false);
        }

        string tags = System.IO.Path.Combine(source.Target, "KernelJalsaVio.txt");
        // The index file works as a cache marker: indexing runs only when KernelJalsaVio.txt is
        // absent. A null scan result leaves no file, so indexing is tried again next time.
        if (!System.IO.File.Exists(tags))
        {
            // The architecture is read from the local copy through the target and passed to the
            // indexer before the scan starts.
            int kernelArch = CustomKernelBuilder.GetKernelArchitecture(source.Target, target);
            var scanResult = HostHelpers.AppServices.ExecuteSafe<JalsaVioIndex.ScanResult>(new IOperationCallback<JalsaVioIndex.ScanResult>(task => KernelReleaseStore.IndexSources(kernelArch, task, new ScanOptions(new FileSystem(), source.Target))), "Indexing kernel sources...", 0, new[] { "Indexing kernel sources" });
            if (scanResult != null)
                System.IO.File.WriteAllText(tags, scanResult.ToSenseFile());
        }
    }
}

/// <summary>
/// Describes the target and build hosts for a kernel project, plus the kernel details that
/// ResolveKernelTarget collects for them.
/// </summary>
public struct KernelTargetSettings
{
    public ZalmeZa.Commands.RemoteHostSettings TargetHost, BuildHost;
    public string EmbeddedReleaseId;
    public bool IsConfigured;
    public VisualGDB.LinuxKernel.KernelVersion KernelVersionInfo;
    public string ConfigPath;

    public BSPEngine.RawGCCSpecs CompilerSpecs;
    public CommandLineAction GdbAction;
    public string DisplayName;
    public VisualGDB.LinuxKernel.Subsystems.LinuxKernelCrossCompilationSettings CrossCompilation;
    public VisualGDB.LinuxKernel.KernelRelease Release;
    public VisualGDB.LinuxKernel.GUI.KernelReleaseWizard.LinuxDistributionInfo Distribution;

    /// <summary>
    /// The build host becomes the debug context's GDB host, even when it is invalid. EffectiveHost
    /// does not take part in this choice.
    /// </summary>
    public VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel.KernelDebugContext CreateDebugContext() => new VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel.KernelDebugContext
    {
        GDBHost = BuildHost,
        EmbeddedReleaseID = EmbeddedReleaseId,
        TargetHost = TargetHost,
    };

    /// <summary>
    /// Falls back to TargetHost whenever BuildHost is not valid.
    /// </summary>
    public RemoteHostSettings EffectiveHost => HasBuildHost ? BuildHost : TargetHost;
    public bool HasBuildHost => RemoteHostSettings.IsValid(BuildHost);

    /// <summary>
    /// Modes add work in steps. Default stops after reading the kernel version. Inspect, Configure
    /// and Verify go on to detect compiler specs. Verify returns an empty struct if the kernel
    /// build path or the release import is missing.
    /// </summary>
    public static KernelTargetSettings ResolveKernelTarget(KnownKernelTarget target, KernelResolveMode mode)
    {
        KernelTargetSettings rs = new KernelTargetSettings()
        {
            TargetHost = target.Host,
            BuildHost = target.ExtraBuildMachine,
        };
        if (target.CustomGDBPath != null)
            rs.GdbAction = new CommandLineAction() {Command = target.CustomGDBPath};
        using (var repo = new LinuxKernelManager(rs.TargetHost, rs.BuildHost, null, default(ProgressOptions), default(bool?), AccessFlags8.Write))
        {
            rs.KernelVersionInfo = repo.GetKernelVersion();
            if (mode == KernelResolveMode.Default)
                return rs;

            repo.EnsureCacheDirectory();

            // In Verify mode a missing kernel build path yields default(KernelTargetSettings),
            // with IsConfigured false.
            if (mode == KernelResolveMode.Verify && !repo.ActiveTarget.FileExists(LinuxKernelModuleBuilder.GetKernelBuildPath(rs.KernelVersionInfo)))
                return default;

            var dirInfo = repo.ResolveKernelDirectory(ref rs.KernelVersionInfo, null);
            rs.Distribution = dirInfo.Distro;
            
            // In Inspect mode the release is imported only when a source directory was found.
            // Configure and Verify always import it.
            if (mode == KernelResolveMode.Configure || mode == KernelResolveMode.Verify || dirInfo.SourceDirectory != null)
            {
                rs.IsConfigured = true;
                rs.EmbeddedReleaseId = dirInfo.SourceDirectory;
                if (dirInfo.SourceDirectory != null)
                    rs.ConfigPath = dirInfo.BuildDirectory;
                // Quick trials are allowed only when the directory was not rebuilt, and never in
                // Verify mode.
                bool allowQuickTrials = !dirInfo.Rebuilt;
                if (mode == KernelResolveMode.Verify)
                    allowQuickTrials = false;
                var release = repo.ImportKernelRelease(rs.KernelVersionInfo, allowQuickTrials, target.CustomGDBPath, dirInfo.BuildDirectory, out var ignore);
                if (mode == KernelResolveMode.Verify && release == null)
                    return default;

                rs.CrossCompilation = release?.CrossCompiler;
                rs.Release = release;
            }

            var trial = new KernelGccSpecsDetector(repo.ActiveTarget, new BuildSettings2(), rs.KernelVersionInfo, dirInfo.BuildDirectory, rs.CrossCompilation);

            KernelGccSpecsDetector.DetectionResult result = null;
            // Loops only on Retry. OK or Abort cancel, and Ignore continues with an empty result.
            // Any other dialog result leaves result null, which the check below turns into an
            // exception.
            while (true)
            {
                try
                {
                    result = HostHelpers.AppServices.Execute<KernelGccSpecsDetector.DetectionResult>(new IOperationCallback<KernelGccSpecsDetector.DetectionResult>(trial.DetectCompilerSpecs), "Detecting kernel module settings...", new ErrorHandler2(DetailedErrorDialog.HandleToolchainException), KernelGccSpecsDetector.ProgressSteps);
                    break;
                }
                catch (DialogException e)
                {
                    switch (e.Result)
                    {
                        case System.Windows.Forms.DialogResult.OK:
                        case System.Windows.Forms.DialogResult.Abort:
                            throw new System.OperationCanceledException();
                        case System.Windows.Forms.DialogResult.Retry:
                            continue;
                        case System.Windows.Forms.DialogResult.Ignore:
                            result = new KernelGccSpecsDetector.DetectionResult();
                            break;
                    }
                    break;
                }
            }

            if (result == null)
                throw new System.Exception("Unexpected empty toolchain test result");

            rs.CompilerSpecs = result.Specs;

            // Environment variable mismatches and toolchain clock status found during detection
            // are both handed to the host's review checks before returning.
            LinuxProjectSubsystem.ReviewEnvironmentMismatches(trial.Host, result.VariableMismatches);
            LinuxProjectSubsystem.CheckClockSkew(trial.Host, result.ToolchainStatus);
        }

        return rs;
    }

    /// <summary>
    /// Each value covers more work than the one before; ResolveKernelTarget compares against them
    /// one by one.
    /// </summary>
    public enum KernelResolveMode
    {
        Default = 0,
        Inspect = 1,
        Configure = 2,
        Verify = 3,
    }
}
