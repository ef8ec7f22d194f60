/*
 * Drives a Linux kernel-mode project inside the IDE: it opens the settings file, builds a debug
 * context for configuration, runs a background generation helper, and turns the helper's results
 * into a tree node and IntelliSense data. ReloadConfiguration disposes the current context. It
 * then either cancels the running helper, whose cancel callback restarts configuration on a new
 * thread, or regenerates at once. generation_CheckAutogenStatus feeds each result into
 * ReconstructIDELevelEnvironment, which picks the status text, swaps between a KernelTargetNode
 * and a KernelActionProvider, and attaches a fresh IntelliSenseProvider built from the
 * configuration's data file. The toolbar actions (running make, configuring the kernel in a
 * terminal, downloading the kernel) all read the same context field, _osVersionInfo.
 */
using System;
using System.Collections.Generic;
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
using KernelItems = SourceNodeBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>;
using MeldeTia.Tools;

internal partial class LinuxKernelProject : ProjectBase, ICommandSource, IAsyncLifecycle, IDisposable, IKernelProject, IImageListSource, ITargetAdapter<ProjectItem>
{
    /// <summary>
    /// Fixed configuration listed for the project; its name is set to "Default", matching
    /// ConfigurationName below, and its display name to the product name.
    /// </summary>
    public class DefaultConfiguration : IFileSource
    {
        public string Name
        {
            get { return ModeId; }
        }

        public string DisplayName
        {
            get { return ModeDescription; }
        }

        public bool? IsEnabled
        {
            get { return EnabledState; }
        }

        public DefaultConfiguration()
        {
            ModeId = "Default";
            ModeDescription = ProductName;
        }
    }

    /// <summary>
    /// Supplies IntelliSense with source files and compiler parameters taken from the data file of
    /// the configuration passed in; ReconstructIDELevelEnvironment creates a new one each time it
    /// has a configuration.
    /// </summary>
    class IntelliSenseProvider : CodeModelBuilderBase
    {
        bool ProcessIDE_Level_ConfigFile
        {
            get { var build_settings = _project_VSPlugin.MainSettingsFile.Build as LinuxKernelModuleBuildSubsystemSettings; return build_settings != null && build_settings.IntelliSenseMode != KernelIntelliSenseMode.Enabled && string.IsNullOrEmpty(build_settings.CustomKernelProjectReference); }
        }

        public IntelliSenseProvider(LinuxKernelProject project, ProjectItem.BuildConfiguration customConfig)
        {
            // The list receives the configuration passed in, and only when it has a data file; a
            // null or data-less configuration leaves both enumeration methods below with nothing
            // to do.
            _IDE_Level_ConfigFiles = new List<ProjectItem.BuildConfiguration>();
            _context = project._osVersionInfo;
            _project_VSPlugin = project;

            if (customConfig?.DataFile != null)
                _IDE_Level_ConfigFiles.Add(customConfig);

            // Hosts that require filtering get a name filter loaded by host name. Any failure
            // while loading is swallowed, leaving the filter null, and that null is then passed to
            // IsFileAccessible unchanged.
            if (_context?.RequiresAccessFiltering == true)
            {
                try
                {
                    string host;
                    if (RemoteHostSettings.ExtractHostName(_context.HostSettings, out host))
                        _access_ctl_filter = new NameFilter().AddOrLoadFromFile(host, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Records every non-assembly source of the data file, both the plain sources and the items
        /// of every variant, into arg1. The flag is true only when existingHashes holds the
        /// drive-letter-normalized path with the value true.
        /// </summary>
        public void FillSourceFiles(SourceFileCollection arg1, Dictionary<string, bool> existingHashes)
        {
            bool found = false;
            foreach (var customConfig in _IDE_Level_ConfigFiles)
            {
                KernelModuleBuildFile dataFile = customConfig.DataFile;
                // The concatenated sequence can contain null entries, and those are skipped below.
                foreach (var file in dataFile.SourceFiles.Concat(dataFile.Variants.SelectMany(x => x.Value.Files).Select(x => x.Item)))
                {
                    if (file != null)
                    {
                        string source = customConfig.ToAbsolutePath(file.File.Path, false, _project_VSPlugin);
                        // The extension test ignores case, so both .S and .s files are left out.
                        if (!source.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                            arg1[source] = (existingHashes != null && existingHashes.TryGetValue(PathUtils.NormalizeDriveLetter(source), out found)) & found;
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when there is no debug context.
        /// </summary>
        public bool IsFileIncluded(string filePath)
        {
            return _context?.IsFileAccessible(filePath, _access_ctl_filter) ?? false;
        }

        /// <summary>
        /// Makes one SourceIndexingPackage per non-assembly source file and rewrites relative
        /// parameter paths against the configuration. The packages are returned both as a list and
        /// keyed by absolute source path.
        /// </summary>
        public DecompositionResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection existingFiles, Dictionary<string, bool> existingHashes, IntelliSenseSetupProgressObject setupProgress, JalsaVioProfile jalsaVioProfile)
        {
            var result = new DecompositionResult
            {
                AdditionalPackages = new List<SourceIndexingPackage>(),
                MappedPackagesBySourcePaths = new Dictionary<string, SourceIndexingPackage>(),
                DontClearStaleErrors = true,
                ReattachingMode = (ExistingFileReattachingMode)1,
            };

            // Task scanning is turned off on the profile before any package is built.
            jalsaVioProfile.SuppressTaskScanning = true;

            setupProgress?.UpdateProgress("Building code model...", -1);
            foreach (var customConfig in _IDE_Level_ConfigFiles)
            {
                var dataFile = customConfig.DataFile;
                // Only module configurations carry a submakefile folder; its parent directory is
                // used below to spot absolute parameters that point inside it.
                string submakefileFolder = (customConfig as ProjectItem.ModuleConfiguration)?.SubmakefileFolder;
                if (submakefileFolder != null)
                    submakefileFolder = PathUtils.GetDirectoryName(submakefileFolder);
                foreach (var file in dataFile.SourceFiles.Concat(dataFile.Variants.SelectMany(x => x.Value.Files).Select(x => x.Item)))
                {
                    if (file != null)
                    {
                        var source = customConfig.ToAbsolutePath(file.File.Path, false, _project_VSPlugin);
                        // existingFiles is updated before the .S check, so assembly files are
                        // still recorded here even though they get no package.
                        if (existingFiles != null)
                        {
                            bool val = false;
                            existingFiles[source] = (existingHashes?.TryGetValue(PathUtils.NormalizeDriveLetter(source), out val) ?? false) & val;
                        }
                        if (source.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                            continue;

                        SourceIndexingPackage newPackage = new SourceIndexingPackage(filters);
                        newPackage.AddCompilationUnit(file.Flags, true);
                        // Relative parameters are normalized against the configuration and given a
                        // base directory; a command-line parameter that stays relative after
                        // normalization becomes CmdLineDir. Absolute command-line parameters that
                        // start with the submakefile folder's parent also become CmdLineDir.
                        for (int i = 0; i < newPackage.Parameters.Count; i++)
                        {
                            if (PathUtils.IsRelativePath(newPackage.Parameters[i].Value))
                            {
                                var parameter = newPackage.Parameters[i];
                                var norm = customConfig.NormalizeAndConvertToRelative(parameter.Value, true);
                                parameter.Value = norm.Path;
                                parameter.BaseDirectory = norm.BaseDirectory;
                                if (parameter.Type == CompilationPackage.ParameterType.CmdLine && norm.IsRelative)
                                    parameter.Type = CompilationPackage.ParameterType.CmdLineDir;
                                newPackage.Parameters[i] = parameter;
                            }
                            else
                            {
                                var parameter = newPackage.Parameters[i];
                                if (parameter.Type == CompilationPackage.ParameterType.CmdLine && submakefileFolder != null && parameter.Value.StartsWith(submakefileFolder))
                                {
                                    parameter.Type = CompilationPackage.ParameterType.CmdLineDir;
                                    newPackage.Parameters[i] = parameter;
                                }
                            }
                        }
                        result.AdditionalPackages.Add(newPackage);
                        // A source path seen twice keeps only its last package in the map, while
                        // both packages stay in AdditionalPackages.
                        result.MappedPackagesBySourcePaths[source] = newPackage;
                    }
                }
            }

            return result;
        }

        List<ProjectItem.BuildConfiguration> _IDE_Level_ConfigFiles;
        DebugContext _context;
        LinuxKernelProject _project_VSPlugin;
        NameFilter _access_ctl_filter;
    }

    /// <summary>
    /// Build info that carries the change kind from a ProjectChangedArgs; Kind stays null for any
    /// other event args.
    /// </summary>
    public class BuildProjectInfo : IDELevelProjectInfoForBuilding
    {
        public ChangeKind? Kind;
    }

    class ProjectChangedArgs : ProjectEventArgs
    {
        public ChangeKind Kind;
    }

    LinuxKernelProjectSubsystemSettings _project;
    Icons _nodeIconsProvider;
    KernelItemProvider _itemProvider;
    IOutputPane _kernelBuildOuputPane;
    /// <summary>
    /// Current background generation helper. It is non-null while configuration runs (see
    /// IsRunning), and ReloadConfiguration, Stop and the final completion event replace or clear
    /// it.
    /// </summary>
    GenerationAndLaunchHelper _unused_kernel_mode_rebuilder;
    /// <summary>
    /// Set while UploadFile refreshes Makefile nodes, so that a nested UploadFile call skips the
    /// refresh and reload.
    /// </summary>
    bool _uploading_working_file;
    IFileSource _activeConfiguration;
    /// <summary>
    /// Last error passed to ReconstructIDELevelEnvironment; it is null after a pass without an
    /// error.
    /// </summary>
    Exception _lastError;

    public Guid ProjectGuid
    {
        get { return _project.ProjectModeSettings.ProjectGUID; }
    }

    public Type[] SupportedFileTypes
    {
        get
        {
            return new[] { typeof(ToolbarCommand) };
        }
    }

    public ImageList IconList
    {
        get { return _nodeIconsProvider.IconList; }
    }

    public override IDELevelProjectInfoForDebugging CreateDebugProjectInfo()
    {
        return new IDELevelProjectInfoForDebugging();
    }

    /// <summary>
    /// Maps the executable path from the context's settings to a local path; with no context a
    /// default ProjectPath is returned.
    /// </summary>
    public override ProjectPath ActiveBuildTarget
    {
        get
        {
            DebugContext info = _osVersionInfo;
            if (info == null)
                return default(ProjectPath);

            return GetProjectPath(info.PathMapper.MapToLocal(info.GetSettings<ExecutableSettings>().ExecutablePath));
        }
    }

    public event ProjectModifiedHandler Modified;

    /// <summary>
    /// Files ending in .vkrnlrelease (a case-sensitive check) open as release projects. Anything
    /// else is loaded as settings, and the constructor throws unless it describes a kernel-mode
    /// project.
    /// </summary>
    internal static IAsyncLifecycle OpenProject(Icons icons, string fileName)
    {
        if (fileName.EndsWith(".vkrnlrelease"))
            return new KernelReleaseProject(icons, fileName);

        VisualGDBProjectSettings2 settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(fileName), false);
        return new LinuxKernelProject(icons, settings);
    }

    public event EventHandler<ProjectEventArgs> StatusChanged;

    /// <summary>
    /// Rebuilds the tree and IntelliSense state from the stored configuration without rerunning
    /// generation; errors are reported to the user instead of thrown.
    /// </summary>
    public void Reload()
    {
        try
        {
            ReconstructIDELevelEnvironment(null, null, false);
        }
        catch (Exception ex)
        {
            UserPrompt.ReportError(ex);
        }
    }

    public LinuxKernelProjectModeSettings ModeSettings
    {
        get { return _project.ProjectModeSettings; }
    }

    public VisualGDBProjectSettings2 ProjectSettings
    {
        get { return MainSettingsFile; }
    }

    public override string ConfigurationName
    {
        get { return "Default"; }
    }

    public Type NodeType
    {
        get { return _nodeIconsProvider.TreeInfo.NodeType; }
    }

    /// <summary>
    /// Order matters here. The item provider must exist before ReconstructIDELevelEnvironment calls
    /// UpdateConfiguration on it, and the loading text set last overwrites whatever status that
    /// call chose.
    /// </summary>
    public LinuxKernelProject(Icons icons, VisualGDBProjectSettings2 settings) : base(settings)
    {
        _nodeIconsProvider = icons;
        _isVisualCProjectChanged = true;
        _itemProvider = new KernelItemProvider(this);

        _project = MainSettingsFile.Project as LinuxKernelProjectSubsystemSettings;
        if (_project == null)
            throw new Exception(MainSettingsFile.SavedFileName + " is not a Linux Kernel-mode project");

        _kernelBuildOuputPane = DebugLog.Instance.Environment?.CreateOutputPane(LogChannel.Kernel, true);
        _intellisense_engine = new KernelActionProvider(this);

        // A missing mode settings object or an unset GUID gets a new GUID, and the settings file
        // is saved at once so the project keeps that GUID on later openings.
        if ((_project.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (_project.ProjectModeSettings == null)
                _project.ProjectModeSettings = new LinuxKernelProjectModeSettings();

            _project.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            MainSettingsFile.SaveOrThrow();
        }

        ReconstructIDELevelEnvironment(null, null, false);
        _properties_page_stock_actions = CreateList<DefaultConfiguration>(new[] { new DefaultConfiguration() });
        _errorsAndWarningsListState = new LoadingString("Loading Kernel Project...");
    }

    /// <summary>
    /// With sourceTree set, synchronizes the remote build folder into the local root by checksum
    /// and overwrites local files. Otherwise it downloads only vmlinux into the local build folder,
    /// showing progress. Every failure, including a null context, ends in an exception dialog
    /// rather than a throw.
    /// </summary>
    public static void DownloadKernel(DebugContext remote, bool sourceTree)
    {
        try
        {
            if (remote == null)
                throw new Exception("Missing project context");

            KernelBuildSubsystem build = remote.GetSettings<KernelBuildSubsystem>();
            if (sourceTree)
            {
                string[] filter = { "*.o", "*.cmd" };
                QuickSyncSettings settings = new QuickSyncSettings { ComparisonMode = SyncComparisonMode.Checksum, LocalRoot = remote.LocalRootDirectory, RemoteRoot = build.BuildFolder, FilterFiles = WildCards.ParseList(filter, false), OverwriteMode = ManagedLibSSH2.QuickSync.QuickSyncOverwriteTrigger.Always };

                remote.Remote.DownloadTree(new QuickSyncSettings[] { settings }, null, "Downloading Kernel files...", null, false);
                UserPrompt.ShowMessage("The kernel tree has been downloaded successfully");
            }
            else
            {
                var vmlinux = build.LocalBuildFolder + @"\vmlinux";
                var remoteVmlinux = build.BuildFolder + "/vmlinux";
                DebugLog.Instance.RunWithProgress<int>(progress =>
                {
                    string error;
                    // DownloadFile reports failure through its return value and error text; the
                    // text is thrown as an exception so RunWithProgress and the outer catch see
                    // it.
                    if (!remote.Remote.DownloadFile(remoteVmlinux, vmlinux, out error, (done, total) => progress.ReportTaskProgress(done, total, null)))
                        throw new Exception(error);
                    return 0;
                }, "Downloading Linux kernel", 0, new string[] { "Downloading Linux kernel..." });
                UserPrompt.ShowMessage("The kernel image has been downloaded successfully.");
            }
        }
        catch (Exception ex)
        {
            UserPrompt.ShowException(ex, true);
        }
    }

    /// <summary>
    /// Finds the release for the version on the active host and creates a release project file for
    /// it in the module build directory. If the environment opens that file as a
    /// KernelReleaseProject, its installation starts. The manager is disposed afterwards.
    /// </summary>
    public void InstallKernelRelease(KernelVersion version)
    {
        using (KernelReleaseManager manager = new KernelReleaseManager(ActiveRemoteHost))
        {
            KernelRelease release = manager.FindRelease(version, false);
            string projectFile = manager.CreateReleaseProject(release, ModuleBuildDirectory, RemoteHost);
            KernelReleaseProject project = DebugLog.Instance.Environment.OpenProjectFile(projectFile) as KernelReleaseProject;
            if (project == null)
                return;

            project.StartInstallation();
        }
    }

    /// <summary>
    /// Central state update: merges the given configuration with the stored one, lets the item
    /// provider adjust it, writes any error to the output pane and picks the status. Example: no
    /// error with a null customConfig gives Pending, a non-null customConfig gives Configured, and
    /// an error gives Failed. Whenever a configuration is present after the update, the status
    /// becomes Ready instead.
    /// </summary>
    private void ReconstructIDELevelEnvironment(ProjectItem.BuildConfiguration customConfig, Exception error, bool autogen = false)
    {
        // A null customConfig keeps the previously stored configuration.
        _visualCProject = customConfig ?? _visualCProject;
        _lastError = error;
        _visualCProject = _itemProvider.UpdateConfiguration(_visualCProject);
        if (error != null)
            _kernelBuildOuputPane?.WriteLine(error.ToString());

        if (error != null)
            _errorsAndWarningsListState = LoadingString.FromMode(KernelMode.Failed);
        else
            _errorsAndWarningsListState = LoadingString.FromMode(customConfig == null ? KernelMode.Pending : KernelMode.Configured);

        if (_visualCProject != null)
        {
            _errorsAndWarningsListState = new LoadingString(KernelMode.Ready, autogen);
            // The existing target node is refreshed in place when possible. A new node is built
            // when the current engine is not a target node or when Refresh does not return true.
            if ((_intellisense_engine as KernelTargetNode)?.Refresh(_visualCProject) != true)
                _intellisense_engine = new KernelTargetNode(this, _visualCProject, true);

            KernelTargetNode existing = _intellisense_engine as KernelTargetNode;
            bool hasErrors = error != null;
            // The node is expanded exactly when there is an error, so failures show, and collapsed
            // otherwise.
            if (existing.IsExpanded != hasErrors)
                existing.IsExpanded = hasErrors;

            if (hasErrors)
                _kernelBuildOuputPane?.Activate();

            // A new provider is attached on every pass so IntelliSense reads the current
            // configuration's data file.
            _intellisenseEngineGuard.AttachProvider(new IntelliSenseProvider(this, _visualCProject));
            return;
        }

        // Without a configuration, the tree shows an action provider whose actions follow the
        // chosen status mode.
        if (!(_intellisense_engine is KernelActionProvider))
            _intellisense_engine = new KernelActionProvider(this);

        (_intellisense_engine as KernelActionProvider)?.UpdateActions(_errorsAndWarningsListState.Mode);
    }

    /// <summary>
    /// Opens a terminal on the remote host in the given folder; callers pass a folder path here.
    /// </summary>
    public void RegisterFile(string message)
    {
        DebugLog.Instance.Environment.OpenTerminal(RemoteHost, new TerminalAction.OpenFolder(message));
    }

    /// <summary>
    /// Raises StatusChanged with an Updated change and the given kind; CreateBuildInfo later reads
    /// the kind back from these args.
    /// </summary>
    public void NotifyChanged(ChangeKind kind)
    {
        EventHandler<ProjectEventArgs> handler = StatusChanged;
        if (handler == null)
            return;

        ProjectChangedArgs args = new ProjectChangedArgs();
        args.ChangeType = StatusChangeType.Updated;
        args.Kind = kind;
        handler(this, args);
    }

    /// <summary>
    /// Kind is null when the args did not come from NotifyChanged.
    /// </summary>
    protected override IDELevelProjectInfoForBuilding CreateBuildInfo(IFileSource customConfig, ProjectEventArgs args)
    {
        var ev = args as ProjectChangedArgs;
        return new BuildProjectInfo { Kind = ev?.Kind };
    }

    public void Dispose()
    {
        _unused_kernel_mode_rebuilder?.Dispose();
    }

    /// <summary>
    /// Returns false for every flag value and configuration.
    /// </summary>
    public bool IsBuildAllowed(bool aBool, IFileSource configuration)
    {
        return false;
    }

    /// <summary>
    /// Checks that a Makefile exists in the folder, either locally or through the remote control,
    /// before running make on it. With no remote control, a remote path counts as missing. Errors
    /// are shown to the user.
    /// </summary>
    public void RunMakefile(string path)
    {
        try
        {
            var vak = PathUtils.Combine(path, "Makefile");
            ProjectPath info = GetProjectPath(vak);
            ResolvedPath fileId = info.Resolve();
            bool exists;
            if (fileId.Kind == PathKind.Local)
                exists = System.IO.File.Exists(fileId.Path);
            else
                exists = _remoteControl?.FileExists(fileId.Path) ?? false;

            if (!exists)
                throw new Exception(vak + " does not exist or is not available on this machine.");

            ProjectHost.RunMake(fileId, false);
        }
        catch (Exception ex)
        {
            UserPrompt.ReportError(ex);
        }
    }

    /// <summary>
    /// Only files that belong to an owner node can be uploaded.
    /// </summary>
    public bool CanUploadNode(KernelItems.FileNode arg)
    {
        return arg.OwnerNode != null;
    }

    /// <summary>
    /// The file name is compared exactly, so the case must match.
    /// </summary>
    public static bool IsMakefileNode(KernelItems.FileNode arg)
    {
        return PathUtils.GetFileName(arg?.FullPath) == "Makefile";
    }

    /// <summary>
    /// When there is no remote control, the file is sent through the context's remote. The method
    /// then refreshes the Makefile nodes, invalidates the item provider and reloads the
    /// configuration so the change is picked up.
    /// </summary>
    public void UploadFile(KernelItems.FileNode arg)
    {
        string projectFile = arg.FullPath;
        try
        {
            if (_remoteControl == null)
            {
                string buildFolder = GetProjectPath(projectFile).Path;
                _kernelBuildOuputPane?.WriteLine("Uploading " + buildFolder + " to " + projectFile + "...");
                if (!_osVersionInfo.Remote.UploadFile(projectFile, buildFolder, null))
                    throw new Exception("Failed to upload " + buildFolder + " to " + projectFile);
            }
        }
        catch (Exception ex)
        {
            UserPrompt.ReportError(ex);
        }

        // Guards against re-entry: a call that arrives during RefreshNodes skips both the refresh
        // and the reload. The finally block clears the flag even if refreshing throws.
        if (!_uploading_working_file)
        {
            try
            {
                _uploading_working_file = true;
                ProjectHost.RefreshNodes(node => IsMakefileNode((node as SourceFileNode)?.Entry));
            }
            finally
            {
                _uploading_working_file = false;
            }

            _itemProvider.Invalidate();
            ReloadConfiguration();
        }
    }

    /// <summary>
    /// The same reference is ignored, so reselecting the active configuration does not restart
    /// generation.
    /// </summary>
    public void SetActiveConfiguration(IFileSource configuration)
    {
        if (_activeConfiguration == configuration)
            return;

        _activeConfiguration = configuration;
        ReloadConfiguration();
    }

    /// <summary>
    /// Builds a custom toolchain whose gcc is the remote toolchain prefix plus "gcc", then queries
    /// its specs; with no prefix the concatenation gives plain "gcc".
    /// </summary>
    public override RawGCCSpecs GetToolchainSpecs(BuildSettings settings, SpecsRequest request, bool refresh)
    {
        string prefix = (settings.Compiler as RemoteToolchainSettings)?.Toolchain?.Prefix;
        request.Toolchain = new ManagedToolchain(new CustomToolchain { Toolchain = new ToolchainDefinition(true) { GCC = prefix + "gcc" } }, new ToolchainSource.Other(null), HostFormatter.GetIdentity(request.Host?.Settings));
        return GCCSpecsQuery.Run(request).Specs;
    }

    /// <summary>
    /// The work runs on a separate thread. Events from a helper that is no longer current are
    /// dropped, so a cancelled helper cannot overwrite newer state. A final event clears the field
    /// so that IsRunning turns false.
    /// </summary>
    void generation_CheckAutogenStatus(object sender, GenerationAndLaunchHelper.CompletedEventArgs e)
    {
        DebugLog.StartThread(() =>
        {
            try
            {
                if (sender != _unused_kernel_mode_rebuilder)
                    return;

                if (e.IsFinal)
                    _unused_kernel_mode_rebuilder = null;

                _itemProvider.ReloadItems();
                ReconstructIDELevelEnvironment(e.Configuration, e.Error, e.IsFinal);
            }
            catch (Exception error)
            {
                // Any failure while reloading is shown as an error state with no new
                // configuration.
                ReconstructIDELevelEnvironment(null, error, false);
            }
        }, false);
    }

    public override void OnProjectOpened()
    {
        base.OnProjectOpened();
        ReloadConfiguration();
    }

    /// <summary>
    /// Unhooks the completion handler before disposing, so no late event reaches
    /// ReconstructIDELevelEnvironment. It then shows the Failed state through an
    /// OperationCanceledException.
    /// </summary>
    public void Stop()
    {
        if (_unused_kernel_mode_rebuilder != null)
            _unused_kernel_mode_rebuilder.GenerationCompleted -= generation_CheckAutogenStatus;

        _unused_kernel_mode_rebuilder?.Dispose();
        _unused_kernel_mode_rebuilder = null;
        ReconstructIDELevelEnvironment(null, new OperationCanceledException(), false);
    }

    public bool IsRunning
    {
        get { return _unused_kernel_mode_rebuilder != null; }
    }

    public bool IsRemoteBuildEnabled
    {
        get
        {
            DebugContext info = _osVersionInfo;
            if (info == null)
                return false;

            return info.GetSettings<KernelBuildSubsystem>()?.IsRemoteBuild == true;
        }
    }

    /// <summary>
    /// Null when the build is not remote, even if the context has host settings; RemoteHost below
    /// returns those settings regardless.
    /// </summary>
    public RemoteHostSettings ActiveRemoteHost
    {
        get
        {
            if (!IsRemoteBuildEnabled)
                return null;

            return _osVersionInfo?.HostSettings;
        }
    }

    public RemoteHostSettings RemoteHost
    {
        get { return _osVersionInfo?.HostSettings; }
    }

    /// <summary>
    /// Throws when there is no context or no module build subsystem, so callers such as
    /// InstallKernelRelease fail before doing any work.
    /// </summary>
    public string ModuleBuildDirectory
    {
        get
        {
            string directory = _osVersionInfo?.FindSubsystem<ModuleBuildSubsystem>(false)?.BuildDirectory;
            if (directory == null)
                throw new Exception("Could not determine module build directory");

            return directory;
        }
    }

    public override SccInformation SourceControlInfo { get; set; }

    ITargetWriter<ProjectItem> ITargetAdapter<ProjectItem>.Handler
    {
        get { return _itemProvider; }
    }

    /// <summary>
    /// Restarts configuration. It disposes the old context, ignoring errors, then either cancels
    /// the running helper and lets the cancel callback start again on a new thread, or regenerates
    /// at once. While restartPending is set, further calls only dispose the context and wait for
    /// that callback.
    /// </summary>
    public void ReloadConfiguration()
    {
        try
        {
            _osVersionInfo?.Dispose();
        }
        catch
        {
        }

        _osVersionInfo = null;

        // Interlocked.Exchange takes the helper and clears the field in one step, so only one
        // caller can cancel a given helper.
        GenerationAndLaunchHelper generation = Interlocked.Exchange(ref _unused_kernel_mode_rebuilder, null);
        if (generation != null)
        {
            _kernelBuildOuputPane?.WriteLine("Cancelling previous configuration process...");
            generation.GenerationCompleted -= generation_CheckAutogenStatus;
            restartPending = true;
            generation.Cancel(StartConfigurationOnThread);
            return;
        }

        if (!restartPending)
            RegenerateUnderlyingProjectImpl();
    }

    /// <summary>
    /// Creates a fresh configuration context, prepares the build context, makes sure the local
    /// working directory exists, resets the tree, and starts a generation helper whose completion
    /// events arrive in generation_CheckAutogenStatus. A failure at any step becomes an error
    /// state.
    /// </summary>
    private void RegenerateUnderlyingProjectImpl()
    {
        try
        {
            _osVersionInfo = new DebugContext(MainSettingsFile, DebugLog.Instance.LogPane, null, DebugContext.ContextPurpose.Configuration, ContextFlags.Default, null);
            PrepareBuildContext();
            System.IO.Directory.CreateDirectory(_osVersionInfo.LocalWorkingDirectory);

            ReconstructIDELevelEnvironment(null, null, false);

            _unused_kernel_mode_rebuilder = new GenerationAndLaunchHelper(_osVersionInfo, _remoteControl, _kernelBuildOuputPane, _nodeIconsProvider.UIContext, System.IO.Path.GetFileNameWithoutExtension(ProjectFilePath));
            // The handler is subscribed before Start so that no completion event is missed.
            _unused_kernel_mode_rebuilder.GenerationCompleted += generation_CheckAutogenStatus;
            _unused_kernel_mode_rebuilder.Start();
        }
        catch (Exception e)
        {
            ReconstructIDELevelEnvironment(null, e, false);
        }
    }

    public bool IsConfigurationAllowed(IFileSource configuration)
    {
        return true;
    }

    internal void LaunchGdbSession(IFileSource configuration, bool debug, bool attach)
    {
        GDBSessionLaunchOptions options = new GDBSessionLaunchOptions { MainSettingsFile = new ProjectSettingsFileInfo(MainSettingsFile.SavedFileName) };
        DebugLog.Instance.Environment.LaunchDebugger(options, attach);
    }

    public void LaunchDebugSession(IFileSource configuration, bool debug)
    {
        LaunchGdbSession(configuration, debug, false);
    }

    public override BuildSettings CreateBuildSettings()
    {
        return new BuildSettings(MainSettingsFile, null, null, false, null, ContextFlags.Default);
    }

    public void OnNameChanged(string name)
    {
    }

    public void StartBuildAsync(string target, bool rebuild)
    {
        BeginBuild(target, rebuild);
    }

    public override string[] GetExtraFiles(string path)
    {
        return new string[0];
    }

    /// <summary>
    /// Returns the item's directory, made absolute against the project location when it is empty or
    /// relative, and joined with fileName if one is given. Example: item path drivers/foo.c with
    /// fileName bar.c gives the project directory plus drivers/bar.c.
    /// </summary>
    public string GetTargetName(ProjectItem item, string fileName, bool flag)
    {
        string directory = PathUtils.GetDirectoryName(item.FullPath);
        if (string.IsNullOrEmpty(directory) || PathUtils.IsRelativePath(directory))
            directory = PathUtils.Combine(Location.Directory, directory);

        if (string.IsNullOrEmpty(fileName))
            return directory;

        return PathUtils.Combine(directory, fileName);
    }

    /// <summary>
    /// Only files under a KernelTargetNode can be renamed; the item provider applies the new name
    /// to that node's item.
    /// </summary>
    public FileOperation RenameItem(KernelItems.FileNode entry, string newName)
    {
        KernelTargetNode node = entry.OwnerNode as KernelTargetNode;
        if (node == null)
            throw new NotSupportedException("Don't know how to rename a source file from " + entry.OwnerNode);

        return _itemProvider.ApplyChange(node.Item, entry, newName);
    }

    /// <summary>
    /// Uses the local file system for local paths, and also when there is no remote control.
    /// </summary>
    public bool FileExists(ProjectPath filePath)
    {
        if (filePath.Kind == PathKind.Local || _remoteControl == null)
            return System.IO.File.Exists(filePath.Path);

        return _remoteControl.FileExists(filePath.Path);
    }

    public FileOperation DeleteItem(KernelItems.FileNode entry)
    {
        KernelTargetNode node = entry.OwnerNode as KernelTargetNode;
        if (node == null)
            throw new NotSupportedException("Don't know how to delete a source file from " + entry.OwnerNode);

        // Passing null as the new name is how a deletion is requested from ApplyChange.
        return _itemProvider.ApplyChange(node.Item, entry, null);
    }

    /// <summary>
    /// Asks which configurator to use unless a default is stored. It then makes sure make and the
    /// matching UI package are installed on the host, and opens a terminal that runs make
    /// menuconfig or make xconfig in the project directory. Cancelling the dialog throws
    /// OperationCanceledException.
    /// </summary>
    public void ConfigureKernel()
    {
        VisualGDBSettings.ConfigMode mode = DebugLog.Instance.Settings.Kernel.DefaultConfigMode;
        // The default enum value means no choice has been remembered yet.
        if (mode == default(VisualGDBSettings.ConfigMode))
        {
            AdvancedMessageBox dialog = new AdvancedMessageBox("Please select the tool to use for configuring the Linux Kernel.", ProductName, AdvancedMessageBox.MessageBoxImageType.Question, "Remember the choice and don't ask again", new AdvancedMessageBox.ButtonDescription[]
            {
                new AdvancedMessageBox.ButtonDescription { Name = "Launch graphical configurator (xconfig)", Result = VisualGDBSettings.ConfigMode.XConfig },
                new AdvancedMessageBox.ButtonDescription { Name = "Launch console configurator (menuconfig)", Result = VisualGDBSettings.ConfigMode.Menuconfig },
                new AdvancedMessageBox.ButtonDescription { Name = "Cancel", IsCancel = true },
            });
            DebugLog.ShowDialog(dialog);

            object result = dialog.PressedButtonResult;
            if (result is VisualGDBSettings.ConfigMode)
            {
                VisualGDBSettings.ConfigMode selected = (VisualGDBSettings.ConfigMode)result;
                mode = selected;
                // The choice is stored and saved only when the checkbox is ticked.
                if (dialog.CheckBoxIsChecked)
                {
                    DebugLog.Instance.Settings.Kernel.DefaultConfigMode = selected;
                    DebugLog.Instance.Settings.Save();
                }
            }
            else
                throw new OperationCanceledException();
        }

        ToolchainSubsystem toolchain = _osVersionInfo?.FindSubsystem<ToolchainSubsystem>(false);
        string architecture = toolchain?.Settings?.CrossCompilationSettings?.Architecture;
        // Example: the architecture arm becomes " ARCH='arm'". An empty or missing architecture
        // leaves the suffix empty or null, which adds nothing to the command.
        if (!string.IsNullOrEmpty(architecture))
            architecture = " ARCH=" + QuoteShellArgument(architecture);

        string command;
        if (mode == VisualGDBSettings.ConfigMode.Menuconfig)
        {
            command = "cd " + QuoteShellArgument(Location.Directory) + " && make menuconfig" + architecture;
            LinuxPackageChecker.EnsureInstalled(RemoteHost, new TestableLinuxPackage[] { KernelPackages.Make, KernelPackages.Ncurses });
        }
        else
        {
            command = "cd " + QuoteShellArgument(Location.Directory) + " && make xconfig" + architecture;
            LinuxPackageChecker.EnsureInstalled(RemoteHost, new TestableLinuxPackage[] { KernelPackages.Make, KernelPackages.Qt });
        }

        DebugLog.Instance.Environment.OpenTerminal(RemoteHost, new TerminalAction.RunCommand(command));
    }

    /// <summary>
    /// Wraps the value in single quotes for a POSIX shell and turns each embedded quote into '\''.
    /// Example: it's becomes 'it'\''s', and null becomes ''.
    /// </summary>
    static string QuoteShellArgument(string value)
    {
        if (value == null)
            return "''";

        return "'" + value.Replace("'", "'\\''") + "'";
    }

    public void DownloadKernelImage()
    {
        DownloadKernel(_osVersionInfo, false);
    }

    public void DownloadKernelTree()
    {
        DownloadKernel(_osVersionInfo, true);
    }

    /// <summary>
    /// Set while a cancelled helper's callback is due to restart configuration; ReloadConfiguration
    /// skips its own regeneration in the meantime.
    /// </summary>
    bool restartPending;

    /// <summary>
    /// Cancel callback: clears the pending flag and regenerates on a separate thread.
    /// </summary>
    private void StartConfigurationOnThread()
    {
        DebugLog.StartThread(() => { restartPending = false; RegenerateUnderlyingProjectImpl(); }, false);
    }
}
