/*
 * Hosts a Linux kernel project in the IDE. It loads kernel-mode project settings, runs a
 * configuration process against a remote host, and turns the results into a project tree and an
 * IntelliSense setup. Reconfigure, StartConfiguration and OnConfigurationUpdated form the
 * configuration cycle: the old context is disposed, a running process is cancelled and restarted
 * through ScheduleConfiguration, and each update is marshalled back to the UI thread and passed to
 * UpdateState. UpdateState merges the latest result into pendingState and chooses between a model
 * view and a root node that only shows status. Tree nodes reach this class through OpenMakefile,
 * RunShell, UploadFile, ConfigureKernel and the download methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.GUI.WPF;
using VisualGDB.Linux_Packages;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;

internal partial class KernelProject : CommonProjectImpl, IUnderlyingProjectEx, IAsyncLifecycle, IDisposable, ICppProjectNavigation, IVirtualProjectCallbacks2, ICommonProjectCallbacks<CppCodeModel>
{
    LinuxKernelHost projectHost;
    bool isLoaded;
    KernelModelTree treeBuilder;
    LinuxKernelProjectSubsystemSettings kernelSettings;
    OutputLog log;
    ProjectOption selectedOption;
    /// <summary>
    /// Set while UploadFile refreshes Makefile nodes. A call to UploadFile made during that refresh
    /// skips its own refresh and reconfiguration.
    /// </summary>
    bool isUpdating;
    Exception lastError;
    /// <summary>
    /// The running configuration process, or null when none is running. Its Updated events are
    /// honoured only while it is still the value of this field.
    /// </summary>
    ConfigurationProcess configProcess;
    /// <summary>
    /// The last configuration result seen. UpdateState keeps it when called with a null result, so
    /// a cancel or an error does not drop a tree that is already shown.
    /// </summary>
    CppCodeModel.ConfigurationResult pendingState;
    SccInformation sccInfo;

    public Guid ProjectGuid => kernelSettings.ProjectModeSettings.ProjectGUID;
    public Type[] SupportedTypes => new Type[] { typeof(KernelCommand) };
    public ImageList IconList => projectHost.Icons;
    public override IDELevelProjectInfoForDebugging CreateDebugInfo() => new IDELevelProjectInfoForDebugging();

    /// <summary>
    /// Returns the item URI for the build subsystem's remote directory, translated through the
    /// context paths. While no host context exists it returns a default FilePath.
    /// </summary>
    public override FilePath ConfigurationContext
    {
        get
        {
            RemoteProjectContext context = HostContext;
            if (context == null)
                return default(FilePath);
            return GetItemUri(context.Paths.Translate(context.GetSubsystem<BuildSubsystem>().RemoteDirectory));
        }
    }

    /// <summary>
    /// Files ending in .vkrnlrelease are handled by VisualGDBMSBuildKernelHostImpl. Any other file
    /// is loaded as a settings file and wrapped in a KernelProject, whose constructor throws if the
    /// settings are not kernel-mode.
    /// </summary>
    internal static IAsyncLifecycle CreateProject(LinuxKernelHost parent, string fileName)
    {
        if (fileName.EndsWith(".vkrnlrelease")) return new VisualGDBMSBuildKernelHostImpl(parent, fileName);
        var parentSettings = ProjectSettingsLoader.LoadProjectSettingsFile(new ProjectSettingsFileInfo(fileName));

        return new KernelProject(parent, parentSettings);
    }

    public event EventHandler<VirtualProjectEventArgs> StateChanged;

    /// <summary>
    /// Re-renders the current state with no new result and no error. Failures are reported to the
    /// user rather than thrown.
    /// </summary>
    public void Reload()
    {
        try
        {
            UpdateState(null, null, false);
        }
        catch (Exception ex)
        {
            MessageService.ReportError(ex);
        }
    }

    public LinuxKernelProjectModeSettings ModeSettings => kernelSettings.ProjectModeSettings;
    public VisualGDBProjectSettings2 ProjectSettings => SavedSettings;
    public override ProjectOption CurrentOption => selectedOption;
    public Type ViewType => projectHost.Views.ViewType;

    /// <summary>
    /// Requires the saved project settings to be LinuxKernelProjectSubsystemSettings and throws
    /// otherwise. A missing mode-settings object or an empty GUID is filled in with a new GUID and
    /// saved at once, so ProjectGuid stays the same across loads. The status assigned last replaces
    /// the one UpdateState set, so the project reports loading until configuration sends updates.
    /// </summary>
    public KernelProject(LinuxKernelHost host, VisualGDBProjectSettings2 settingsFile)
        : base(settingsFile)
    {
        projectHost = host;
        isLoaded = true;
        treeBuilder = new KernelModelTree(this);
        kernelSettings = SavedSettings.Project as LinuxKernelProjectSubsystemSettings;
        if (kernelSettings == null) throw new Exception(SavedSettings.SavedFileName + " is not a Linux Kernel-mode project");
        // The log is null when IDE services are unavailable, and every later use goes through the
        // null-conditional operator.
        log = IdeHost.Instance.Services?.OpenLog(OutputPaneKind.Kernel, true);
        currentView = new ProjectRootNode(this);
        if ((kernelSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (kernelSettings.ProjectModeSettings == null) kernelSettings.ProjectModeSettings = new LinuxKernelProjectModeSettings();
            kernelSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            SavedSettings.SaveOrThrow();
        }
        UpdateState(null, null, false);
        configOptions = CreateOptionList<DefaultConfigOption>(new DefaultConfigOption[] { new DefaultConfigOption() });
        status = new ProjectStatus("Loading Kernel Project...");
    }

    /// <summary>
    /// With treeOnly, synchronizes the remote kernel directory into the local root, filtered by the
    /// *.o and *.cmd masks and always overwriting. Otherwise it downloads only the remote vmlinux
    /// into the kernel's local directory, with progress reporting. Any failure, including a null
    /// context, is reported through MessageService and not thrown.
    /// </summary>
    public static void DownloadKernelFiles(RemoteProjectContext context, bool treeOnly)
    {
        try
        {
            if (context == null)
                throw new Exception("Missing project context");
            KernelSourceSubsystem kernel = context.GetSubsystem<KernelSourceSubsystem>();
            if (treeOnly)
            {
                string[] masks = new string[] { "*.o", "*.cmd" };
                TransferRule rule = new TransferRule() { Direction = TransferDirection.Download, LocalDirectory = context.LocalRoot, RemoteDirectory = kernel.RemoteDirectory, Filter = WildcardFilter.Create(masks, false), OverwriteTrigger = ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always };
                context.FileTransfer.SynchronizeDirectories(new TransferRule[] { rule }, null, "Downloading Kernel files...", null, false);
                MessageService.ShowInfo("The kernel tree has been downloaded successfully", new object[0]);
            }
            else
            {
                string windowsImagePath = kernel.LocalDirectory + "\\vmlinux";
                string unixImagePath = kernel.RemoteDirectory + "/vmlinux";
                IdeHost.Instance.RunWithProgress<int>(task =>
                {
                    string error;
                    // A failed download returns its error text, which is thrown from the task
                    // body.
                    if (!context.FileTransfer.DownloadFile(unixImagePath, windowsImagePath, out error, new SimpleProgressHandler((done, total) => task.ReportTaskProgress(done, total, (string)null))))
                        throw new Exception(error);
                    return 0;
                }, "Downloading Linux kernel", 0, new string[] { "Downloading Linux kernel..." });
                MessageService.ShowInfo("The kernel image has been downloaded successfully.", new object[0]);
            }
        }
        catch (Exception ex)
        {
            MessageService.ReportException(ex, true);
        }
    }

    /// <summary>
    /// ModuleBuildDirectory is read as an argument, so this throws before the call if no module
    /// build subsystem is available.
    /// </summary>
    public void ApplyVersion(KernelVersion version)
    {
        VisualGDBMSBuildKernelHostImpl.ConfigureReleaseVM(version, RemoteHost, IsReady, ModuleBuildDirectory);
    }

    /// <summary>
    /// A null result keeps the previous pendingState, which is then passed through
    /// treeBuilder.Update. Status is first set from the inputs: an error gives Failed, no result
    /// gives Configuring, and otherwise Loaded. If a tree state exists, status becomes Loaded with
    /// the finished flag, the view is rebuilt only when it does not already show that state, and an
    /// error is shown through HasErrors and by activating the log. For example, a cancel after an
    /// earlier successful result keeps the model view and sets HasErrors.
    /// </summary>
    private void UpdateState(CppCodeModel.ConfigurationResult result, Exception error, bool finished = false)
    {
        pendingState = result ?? pendingState;
        lastError = error;
        pendingState = treeBuilder.Update(pendingState);
        if (error != null)
            log?.WriteLine(error.ToString());
        if (error != null)
            status = ProjectStatus.FromState(ProjectState.Failed);
        else
            status = ProjectStatus.FromState(result == null ? ProjectState.Configuring : ProjectState.Loaded);
        if (pendingState != null)
        {
            status = new ProjectStatus(ProjectState.Loaded, finished);
            // Comparing with != true also treats a current view that is not a ModelRootNode as
            // needing replacement.
            if ((currentView as ModelRootNode)?.Shows(pendingState) != true)
                currentView = new ModelRootNode(this, pendingState, true);
            ModelRootNode view = currentView as ModelRootNode;
            bool failed = error != null;
            if (view.HasErrors != failed)
                view.HasErrors = failed;
            if (failed)
                log?.Activate();
            // Queues an IntelliSense rebuild from the same state that the tree shows.
            IntelliSense.Schedule(new IntelliSenseSetup(this, pendingState), status.State == ProjectState.Configuring);
            return;
        }
        // No tree exists yet, so fall back to a root node that only shows the Configuring or
        // Failed status.
        if (!(currentView is ProjectRootNode))
            currentView = new ProjectRootNode(this);
        (currentView as ProjectRootNode)?.ShowState(status.State);
    }

    public void RunShell(string directory)
    {
        IdeHost.Instance.Services.RunInTerminal(RemoteHost, new TerminalRequest.OpenDirectory(directory), null);
    }

    /// <summary>
    /// Raises StateChanged with a Build request. CreateBuildInfo later takes the request back out
    /// of these event args.
    /// </summary>
    public void RaiseBuildRequested(BuildRequest request)
    {
        StateChanged?.Invoke(this, new BuildRequestEventArgs() { BuildKind = VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, Request = request });
    }

    protected override IDELevelProjectInfoForBuilding CreateBuildInfo(ProjectOption option, VirtualProjectEventArgs args)
    {
        // Event args of any other type leave Request null.
        return new BuildProjectInfo() { Request = (args as BuildRequestEventArgs)?.Request };
    }

    public override void Dispose()
    {
        // Disposes the running configuration process, if any, before the base class releases its
        // own resources.
        configProcess?.Dispose();
        base.Dispose();
    }

    public bool CanDrop(bool copy, ProjectOption option)
    {
        return false;
    }

    /// <summary>
    /// Looks for a Makefile in the given directory, checking the local disk or the remote file
    /// system depending on where the URI resolves. A remote location with no remote file system
    /// counts as missing. A missing file and other failures are reported, not thrown.
    /// </summary>
    public void OpenMakefile(string directory)
    {
        try
        {
            string makefile = PathNames.Combine(directory, "Makefile");
            FilePath uri = GetItemUri(makefile);
            FileLocation location = uri.Resolve();
            bool exists;
            if (location.Kind == LocationKind.Local)
                exists = File.Exists(location.Path);
            else
                exists = RemoteFileSystem?.FileExists(location.Path) ?? false;
            if (!exists)
                throw new Exception(makefile + " does not exist or is not available on this machine.");
            Navigator.OpenFile(location, false);
        }
        catch (Exception ex)
        {
            MessageService.ReportError(ex);
        }
    }

    public bool HasSourceItem(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode item)
    {
        return item.Source != null;
    }

    public static bool IsMakefile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode item)
    {
        // Matches only the exact file name Makefile.
        return PathNames.GetFileName(item?.Path) == "Makefile";
    }

    /// <summary>
    /// When no remote file system is mounted, pushes a saved Makefile to its remote path, mapping
    /// that path to the local copy through GetItemUri. Upload failures are reported but do not stop
    /// the follow-up: Makefile nodes are refreshed, the tree is invalidated and configuration
    /// restarts so the edited Makefile is picked up.
    /// </summary>
    public void UploadFile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode item)
    {
        string remotePath = item.Path;
        try
        {
            if (RemoteFileSystem == null)
            {
                string localPath = GetItemUri(remotePath).Path;
                log?.WriteLine("Uploading " + localPath + " to " + remotePath + "...");
                if (!HostContext.FileTransfer.UploadFile(remotePath, localPath, null))
                    throw new Exception("Failed to upload " + localPath + " to " + remotePath);
            }
        }
        catch (Exception ex)
        {
            MessageService.ReportError(ex);
        }
        if (!isUpdating)
        {
            try
            {
                isUpdating = true;
                Navigator.RefreshNodes(node => IsMakefile((node as ProjectFileNode)?.Item));
            }
            finally
            {
                isUpdating = false;
            }
            // The tree is invalidated before Reconfigure starts the next run.
            treeBuilder.Invalidate();
            Reconfigure();
        }
    }

    public void SetCurrentOption(ProjectOption option)
    {
        // Selecting the same option instance again does nothing. Any other option restarts
        // configuration.
        if (ReferenceEquals(selectedOption, option))
            return;
        selectedOption = option;
        Reconfigure();
    }

    /// <summary>
    /// Builds a toolchain from the cross-compiler prefix. For example, prefix arm-linux-gnueabihf-
    /// gives arm-linux-gnueabihf-gcc, and a missing prefix gives plain gcc. The loader's result is
    /// cast to GccSpecsQuery.Result, so any other result type throws InvalidCastException.
    /// </summary>
    public override RawGCCSpecs CreateToolchain(LaunchInfo launchInfo, ToolchainRequest request, bool refresh)
    {
        string prefix = (launchInfo.Settings as CrossToolchainSettings)?.Toolchain?.Prefix;
        request.Toolchain = new ManagedToolchain(new CustomToolchain() { Toolchain = new ToolchainDefinition(true) { GCC = prefix + "gcc" } }, new ToolchainSource.Other(null), ToolchainVersionParser.Parse(request.Target?.Triplet));
        return ((GccSpecsQuery.Result)GccSpecsLoader.Load(request)).Specs;
    }

    private void OnConfigurationUpdated(object sender, ConfigurationProcess.UpdateEventArgs e)
    {
        // Updates may arrive off the UI thread, so all handling runs on it.
        IdeHost.BeginInvoke(() =>
        {
            try
            {
                // Drops updates from a process that was cancelled or replaced.
                if (sender != configProcess)
                    return;
                // Clearing the field before UpdateState makes IsConfiguring false once the final
                // result is applied.
                if (e.IsFinished)
                    configProcess = null;
                treeBuilder.Reset();
                UpdateState(e.Result, e.Error, e.IsFinished);
            }
            catch (Exception ex)
            {
                // A failure while applying a result is itself shown as an error state.
                UpdateState(null, ex, false);
            }
            finally
            {
                // The build log is closed only on the final update. It is marked succeeded when no
                // error was reported and then cleared, so StartConfiguration creates a new one.
                if (e.IsFinished)
                {
                    if (e.Error == null)
                        buildLog?.MarkSucceeded();
                    buildLog?.Dispose();
                    buildLog = null;
                }
            }
        }, false);
    }

    public override void Refresh()
    {
        base.Refresh();
        Reconfigure();
    }

    public void CancelConfiguration()
    {
        // Detaches the handler before disposing so that no late update from this process reaches
        // UpdateState, then shows the cancellation as an error.
        if (configProcess != null)
            configProcess.Updated -= OnConfigurationUpdated;
        configProcess?.Dispose();
        configProcess = null;
        UpdateState(null, new OperationCanceledException(), false);
    }

    public bool IsConfiguring => configProcess != null;

    public bool IsReady
    {
        get
        {
            RemoteProjectContext context = HostContext;
            if (context == null)
                return false;
            // True only when a host context exists and its kernel source subsystem reports that it
            // is configured.
            return context.GetSubsystem<KernelSourceSubsystem>()?.IsConfigured == true;
        }
    }

    public RemoteHostSettings RemoteHost => HostContext?.RemoteHost;

    public string ModuleBuildDirectory
    {
        get
        {
            // Throws rather than returning null when the context or the module build subsystem is
            // missing.
            string dir = HostContext?.FindSubsystem<ModuleBuildSubsystem>(false)?.BuildDirectory;
            if (dir == null)
                throw new Exception("Could not determine module build directory");
            return dir;
        }
    }

    public override SccInformation SccInfo
    {
        get { return sccInfo; }
        set { sccInfo = value; }
    }

    ModelTree<CppCodeModel> ICommonProjectCallbacks<CppCodeModel>.TreeModel => treeBuilder;

    /// <summary>
    /// Disposes the host context, ignoring errors, then atomically takes any running process out of
    /// configProcess. A running process is detached and cancelled, and restartPending lets
    /// ScheduleConfiguration start the next run once cancellation completes. With no running
    /// process, a run starts now unless a restart is already pending. Two quick calls therefore
    /// produce one restart, not two.
    /// </summary>
    public void Reconfigure()
    {
        try
        {
            HostContext?.Dispose();
        }
        catch
        {
        }
        HostContext = null;
        ConfigurationProcess previous = Interlocked.Exchange(ref configProcess, null);
        if (previous != null)
        {
            log?.WriteLine("Cancelling previous configuration process...");
            previous.Updated -= OnConfigurationUpdated;
            restartPending = true;
            previous.Cancel(ScheduleConfiguration);
            return;
        }
        if (!restartPending)
            StartConfiguration();
    }

    /// <summary>
    /// Replaces the build log, creates a new configuration context, creates its local working
    /// directory and shows the configuring state. Only then does it start the process, with its
    /// Updated handler attached. Any setup failure becomes a Failed state instead of being thrown.
    /// </summary>
    private void StartConfiguration()
    {
        try
        {
            buildLog?.Dispose();
            buildLog = IdeHost.Instance.Services.CreateBuildLog(new BuildLogRequest(AdvancedBuildLogSinkRequestType.Configure, SavedSettings, ProjectFilePath));
            HostContext = new RemoteProjectContext(SavedSettings, IdeHost.Instance.SharedState, buildLog?.Writer, RemoteProjectContext.ContextKind.Configuration, ConnectionPolicy.Default, null, null);
            PrepareContext(HostContext, buildLog);
            Directory.CreateDirectory(((IWorkingDirectoryProvider)HostContext).WorkingDirectory);
            UpdateState(null, null, false);
            configProcess = new ConfigurationProcess(HostContext, RemoteFileSystem, buildLog, ((IConfigurationHost)projectHost).ConfigurationTools, Path.GetFileNameWithoutExtension(ProjectFilePath));
            configProcess.Updated += OnConfigurationUpdated;
            configProcess.Start();
        }
        catch (Exception ex)
        {
            UpdateState(null, ex, false);
        }
    }

    public bool CanSelectOption(ProjectOption option)
    {
        return true;
    }

    internal void LaunchSession(ProjectOption option, bool debug, bool detached)
    {
        // The debug session is started from the project's saved settings file.
        GDBSessionLaunchOptions options = new GDBSessionLaunchOptions() { MainSettingsFile = new ProjectSettingsFileInfo(SavedSettings.SavedFileName) };
        IdeHost.Instance.Services.StartDebugSession(options, detached);
    }

    public void LaunchSessionFor(ProjectOption option, bool debug)
    {
        LaunchSession(option, debug, false);
    }

    public override LaunchInfo CreateLaunchInfo()
    {
        return new LaunchInfo(SavedSettings, null, null, false, null, ConnectionPolicy.Default, null);
    }

    public void HandleReservedHook(string hook)
    {
    }

    public void ProcessItem(string itemPath, bool enable)
    {
        ProcessItemCore(itemPath, enable);
    }

    public override string[] GetExtraArguments(string target)
    {
        return new string[0];
    }

    /// <summary>
    /// Resolves against the directory of the model's file; an empty or relative directory is placed
    /// under the kernel source directory. For example, a model at drivers/net/Makefile with
    /// relativePath e1000.c gives the kernel source directory plus drivers/net/e1000.c. An empty
    /// relativePath returns just the directory.
    /// </summary>
    public string ResolveFilePath(CppCodeModel model, string relativePath, bool mustExist)
    {
        string dir = PathNames.GetDirectoryName(model.FilePath);
        if (string.IsNullOrEmpty(dir) || PathNames.IsRelative(dir))
            dir = PathNames.Combine(HostEnvironment.KernelSourceDirectory, dir);
        if (string.IsNullOrEmpty(relativePath))
            return dir;
        return PathNames.Combine(dir, relativePath);
    }

    public FileOperation RenameSourceFile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode item, string newName)
    {
        // Rename and delete both go through treeBuilder.MoveItem, and delete passes a null new
        // name. Items not backed by a CppCodeModel throw NotSupportedException.
        CppCodeModel model = item.Source as CppCodeModel;
        if (model != null)
            return treeBuilder.MoveItem(model, item, newName);
        throw new NotSupportedException("Don't know how to rename a source file from " + item.Source?.ToString());
    }

    public bool FileExists(FilePath uri)
    {
        // Local URIs are checked on the local disk, and so is any URI when no remote file system
        // exists.
        if (uri.Kind == LocationKind.Local || RemoteFileSystem == null)
            return File.Exists(uri.Path);
        return RemoteFileSystem.FileExists(uri.Path);
    }

    public FileOperation DeleteSourceFile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode item)
    {
        CppCodeModel model = item.Source as CppCodeModel;
        if (model != null)
            return treeBuilder.MoveItem(model, item, null);
        throw new NotSupportedException("Don't know how to delete a source file from " + item.Source?.ToString());
    }

    /// <summary>
    /// Wraps a value in single quotes for a POSIX shell, turning each embedded quote into '\''. For
    /// example, arm becomes 'arm' and a'b becomes 'a'\''b'. Null is quoted as ''.
    /// </summary>
    static string QuoteShellArgument(string value)
    {
        return "'" + (value ?? "").Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Picks menuconfig or xconfig from the global setting, asking the user when the setting is
    /// AskUser. Cancel throws OperationCanceledException, and the checkbox saves the choice. Any
    /// mode other than Menuconfig runs xconfig. Required packages are verified on the remote host
    /// before the command opens in a terminal.
    /// </summary>
    public void ConfigureKernel()
    {
        var mode = IdeHost.Instance.GlobalSettings.Kernel.DefaultConfigMode;

        if (mode == VisualGDBSettings.ConfigMode.AskUser)
        {
            var msgBox = new AdvancedMessageBox("Please select the tool to use for configuring the Linux Kernel.", KernelTitle, AdvancedMessageBox.MessageBoxImageType.Question, "Remember the choice and don't ask again", new AdvancedMessageBox.ButtonDescription[3] { new AdvancedMessageBox.ButtonDescription()
                {
                    Name = "Launch graphical configurator (xconfig)",
                    Result = VisualGDBSettings.ConfigMode.XConfig
                }, new AdvancedMessageBox.ButtonDescription()
                {
                    Name = "Launch console configurator (menuconfig)",
                    Result = VisualGDBSettings.ConfigMode.Menuconfig
                }, new AdvancedMessageBox.ButtonDescription()
                {
                    Name = "Cancel",
                    IsCancel = true
                } });
            IdeHost.ShowMessage(msgBox);
            object pressedButtonResult = msgBox.PressedButtonResult;
            if (!(pressedButtonResult is VisualGDBSettings.ConfigMode mode1))
                throw new OperationCanceledException();

            mode = mode1;

            if (msgBox.CheckBoxIsChecked)
            {
                IdeHost.Instance.GlobalSettings.Kernel.DefaultConfigMode = mode1;
                IdeHost.Instance.GlobalSettings.Save();
            }
        }

        // A missing architecture leaves kernelArch null, which adds nothing to the command. The
        // value arm gives cd 'src' && make menuconfig ARCH='arm', with the quoted kernel source
        // directory in place of src.
        string kernelArch = HostContext?.FindSubsystem<KernelConfigSubsystem>(false)?.Settings?.CrossCompilationSettings?.Architecture;
        if (!string.IsNullOrEmpty(kernelArch))
            kernelArch = " ARCH=" + QuoteShellArgument(kernelArch);

        string cmd;
        if (mode == VisualGDBSettings.ConfigMode.Menuconfig)
        {
            cmd = "cd " + QuoteShellArgument(HostEnvironment.KernelSourceDirectory) + " && make menuconfig" + kernelArch;
            LinuxPackageVerifier.VerifyInstalled(RemoteHost, new TestableLinuxPackage[] { KernelPackages.GccForKernel, KernelPackages.MenuconfigTools });
        }
        else
        {
            cmd = "cd " + QuoteShellArgument(HostEnvironment.KernelSourceDirectory) + " && make xconfig" + kernelArch;
            LinuxPackageVerifier.VerifyInstalled(RemoteHost, new TestableLinuxPackage[] { KernelPackages.GccForKernel, KernelPackages.XconfigTools });
        }
        IdeHost.Instance.Services.RunInTerminal(RemoteHost, new TerminalRequest.RunCommand(cmd), null);
    }

    public void DownloadKernelImage()
    {
        DownloadKernelFiles(HostContext, false);
    }

    public void DownloadKernelSources()
    {
        DownloadKernelFiles(HostContext, true);
    }

    public override void OnDeactivate()
    {
    }

    /// <summary>
    /// Set while a cancelled process is shutting down. Reconfigure does not start a run itself
    /// while this is set and leaves that to ScheduleConfiguration.
    /// </summary>
    bool restartPending;

    private void ScheduleConfiguration()
    {
        // Runs on the UI thread once cancellation finishes, clearing the flag before starting so
        // the new run is not blocked.
        IdeHost.BeginInvoke(() => { restartPending = false; StartConfiguration(); }, false);
    }

    /// <summary>
    /// The single configuration option shown for kernel projects, and the only entry the
    /// constructor puts in configOptions.
    /// </summary>
    public class DefaultConfigOption : ProjectOption
    {
        string displayName;
        string value;
        bool? isDefault;

        public string DisplayName => displayName;
        public string Value => value;
        public bool? IsDefault => isDefault;

        public DefaultConfigOption()
        {
            displayName = "Default";
            value = KernelTitle;
        }
    }

    /// <summary>
    /// Captures the host context and one configuration result when constructed. A result without a
    /// code model leaves nothing to index.
    /// </summary>
    private class IntelliSenseSetup : IIntelliSenseSetup
    {
        KernelProject owner;
        BuildHelpers.CacheEntry searchPaths;
        List<CppCodeModel.ConfigurationResult> pendingStates;
        RemoteProjectContext projectContext;

        public IntelliSenseSetup(KernelProject project, CppCodeModel.ConfigurationResult state)
        {
            pendingStates = new List<CppCodeModel.ConfigurationResult>();
            projectContext = project.HostContext;
            owner = project;
            if (state?.CodeModel != null)
                pendingStates.Add(state);
            searchPaths = BuildHelpers.Open(projectContext?.RemoteHost, true);
        }

        /// <summary>
        /// Takes files from the model's own list plus every target's sources, skipping null entries
        /// and leaving out assembler .S files. A file is enabled only when enabledFiles maps its
        /// comparison key to true, so a null map disables all files.
        /// </summary>
        public void CollectSourceFiles(SourceFileCollection files, Dictionary<string, bool> enabledFiles)
        {
            foreach (var state in pendingStates)
            {
                CodeModelData model = state.CodeModel;
                foreach (var file in model.SourceFiles.Concat(model.Targets.SelectMany(t => t.Value.Sources).Select(n => n.File)))
                {
                    if (file != null)
                    {
                        string path = state.ResolvePath(file.Location.Path, false, owner);
                        if (!path.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                            files[path] = enabledFiles != null && enabledFiles.TryGetValue(PathNames.GetComparisonKey(path), out bool enabled) && enabled;
                    }
                }
            }
        }

        public bool IsFileIncluded(string path)
        {
            // With no context, no file is treated as included.
            return projectContext?.ContainsFile(path, searchPaths) ?? false;
        }

        /// <summary>
        /// For each state, parses every source file's compile flags into a CodeModelFile within one
        /// include-scanner session, then rewrites the include directories collected in that
        /// session. A .S file still gets an entry in files but no CodeModelFile. Task scanning is
        /// switched off on the profile for this build.
        /// </summary>
        public CodeModelBuildResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> enabledFiles, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile)
        {
            CodeModelBuildResult result = new CodeModelBuildResult() { Files = new List<CodeModelFile>(), FilesByPath = new Dictionary<string, CodeModelFile>(), IsComplete = true, ReattachingMode = ExistingFileReattachingMode.Always };
            profile.SuppressTaskScanning = true;
            foreach (var state in pendingStates)
            {
                using (var includes = new IncludeScanner.Session())
                {
                    progress?.UpdateProgress("Building code model...", -1d);
                    CodeModelData model = state.CodeModel;
                    // buildDir becomes the parent of the state's build directory; for example,
                    // /work/build/out gives /work/build. Absolute user include directories under
                    // it are changed to system directories.
                    string buildDir = (state as CppCodeModel.BuildDirectoryResult)?.BuildDirectory;
                    if (buildDir != null)
                        buildDir = PathNames.GetDirectoryName(buildDir);
                    foreach (var file in model.SourceFiles.Concat(model.Targets.SelectMany(t => t.Value.Sources).Select(n => n.File)))
                    {
                        if (file != null)
                        {
                            string path = state.ResolvePath(file.Location.Path, false, owner);
                            if (files != null)
                            {
                                bool enabled = false;
                                // The & operator evaluates both sides; enabled stays false unless
                                // TryGetValue found the key, so a missing key or a null map gives
                                // false.
                                files[path] = (enabledFiles?.TryGetValue(PathNames.GetComparisonKey(path), out enabled) ?? false) & enabled;
                            }
                            if (!path.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                            {
                                CodeModelFile entry = new CodeModelFile(filters);
                                entry.ParseFlags(file.CompileFlags, includes, true);
                                result.Files.Add(entry);
                                result.FilesByPath[path] = entry;
                            }
                        }
                    }
                    foreach (IncludeScanner.Group group in includes.Groups)
                    {
                        for (int i = 0; i < group.Directories.Count; i++)
                        {
                            // Relative include paths are mapped through the state, and user
                            // directories that map outside the tree become system directories.
                            if (PathNames.IsRelative(group.Directories[i].Path))
                            {
                                IncludeScanner.IncludeDir dir = group.Directories[i];
                                CppCodeModel.MappedPath mapped = state.MapPath(dir.Path, true);
                                dir.Path = mapped.Path;
                                dir.OriginalPath = mapped.OriginalPath;
                                if (dir.Kind == IncludeScanner.IncludeDirKind.User && mapped.IsExternal)
                                    dir.Kind = IncludeScanner.IncludeDirKind.System;
                                // The changed entry is stored back at the same index.
                                group.Directories[i] = dir;
                            }
                            else
                            {
                                IncludeScanner.IncludeDir dir = group.Directories[i];
                                if (dir.Kind == IncludeScanner.IncludeDirKind.User && buildDir != null && dir.Path.StartsWith(buildDir))
                                {
                                    dir.Kind = IncludeScanner.IncludeDirKind.System;
                                    group.Directories[i] = dir;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }

    public class BuildProjectInfo : IDELevelProjectInfoForBuilding
    {
        public BuildRequest Request;
    }

    /// <summary>
    /// Carries a BuildRequest through StateChanged so that CreateBuildInfo can attach it to the
    /// build.
    /// </summary>
    private class BuildRequestEventArgs : VirtualProjectEventArgs
    {
        public BuildRequest Request;
        public VisualGDB.ProjectEngine.VirtualProjectBuildType BuildKind;
    }
}
