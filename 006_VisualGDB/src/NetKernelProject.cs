/*
 * Implements a kernel-mode project: KernelProject loads its settings, runs a background
 * BuildProcess through a ProjectContext, and turns each LoadResult into the project tree's root
 * node and an IntelliSense setup. ResetBuild disposes the current context and either cancels a
 * running build and restarts through RestartInBackground, or creates a new context and build at
 * once. DoneBuilding passes each completion to StoreBuildErrors, which chooses between a
 * status-only BuildModeNode and a KernelTargetNode root. NodeFactory maps build targets to node
 * classes, and the node classes attach command handlers for folders and Makefiles. Kernel
 * configuration, downloads and uploads run remote commands and transfers through the current
 * context.
 */
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.GUI.WPF;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Linux_Packages;
using static VisualGDB.VisualGDBSettings;
using VisualGDB.Wizard.Toolchains;
using ItemDescriptor = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FileNode;
using ItemEvent = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FolderGroupNode;
using ItemGroup = SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>.FilterCategoryNode;
using LoadResult = ProjectItem.LoadResult;
using KernelItem = ProjectItem.KernelItem;
using TranslatedPath = ProjectItem.TranslatedPath;
using MeldeTia.Tools;

/// <summary>An instance of a VisualGDB Kernel-mode Project.</summary>
internal partial class KernelProject : ProjectBase, IProjectDescriptor, IAsyncLifecycle, IDisposable, IProjectLifecycle, IProjectFeature, IProjectTree<ProjectItem>
{
    readonly Icons _icons;
    readonly NodeManager _nodeManager;
    readonly LinuxKernelProjectSubsystemSettings _kernelSettings;
    readonly IOutputPane _log;
    /// <summary>
    /// Last load result kept across calls: StoreBuildErrors only replaces it when a non-null result
    /// arrives, so an error or cancellation leaves the previous tree in place.
    /// </summary>
    LoadResult _buildResult;
    /// <summary>
    /// Background build that is currently running, or null when none is; IsRunning reads it, and
    /// DoneBuilding drops completions whose sender is not this object.
    /// </summary>
    BuildProcess _buildProcess;
    /// <summary>
    /// Set while UploadFile refreshes the explorer, so a nested UploadFile call during that refresh
    /// skips the refresh, the node refresh and the build reset.
    /// </summary>
    bool _refreshingTree;
    SccInformation _sourceControlInfo;

    public Guid ProjectGuid => _kernelSettings.ProjectModeSettings.ProjectGUID;

    /// <summary>
    /// The command enum type this project handles; FileNodeEntry switches on the same type.
    /// </summary>
    public Type[] SupportedTypes => new Type[] { typeof(CommandId2) };

    public ImageList ImageList => _icons.Images;

    public override IDELevelProjectInfoForDebugging GetDebuggingProjectInfo() => new IDELevelProjectInfoForDebugging();

    /// <summary>
    /// Location of the remote kernel source directory after the context's path mapping; returns the
    /// default location while no context exists, as between ResetBuild disposing one and creating
    /// the next.
    /// </summary>
    public override ItemLocation ProjectItem
    {
        get
        {
            ProjectContext context = _projectContext;
            if (context == null)
                return default(ItemLocation);

            return Locate(context.Paths.Map(context.GetSubsystem<KernelTreeSettings>().RemoteSourceDir));
        }
    }

    public event ContextChangedHandler ContextChanged;

    /// <summary>
    /// Chooses the project class by extension: a .vkrnlrelease path opens a KernelReleaseProject,
    /// and any other path is loaded as settings that must hold kernel settings, or the constructor
    /// throws.
    /// </summary>
    internal static IAsyncLifecycle CreateProject(Icons icons, string path)
    {
        if (path.EndsWith(".vkrnlrelease"))
            return new KernelReleaseProject(icons, path);

        VisualGDBProjectSettings2 settings = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(path), false);

        return new KernelProject(icons, settings);
    }

    public event EventHandler<ProjectEventArgs> StateChanged;

    /// <summary>
    /// Re-applies the stored load result without starting a build: a null result keeps _buildResult
    /// and a null error clears LastError, so a project with a prior result returns to Ready.
    /// Exceptions are logged, not thrown.
    /// </summary>
    public void Reload()
    {
        try
        {
            StoreBuildErrors(null, null);
        }
        catch (Exception e)
        {
            ErrorReporter.LogException(e);
        }
    }

    public LinuxKernelProjectModeSettings ModeSettings => _kernelSettings.ProjectModeSettings;

    public VisualGDBProjectSettings2 ProjectSettings => Settings;

    public override string ConfigurationName => "Default";

    public Type ProjectType => _icons.Descriptor.ProjectType;

    /// <summary>
    /// Order matters here: the node manager must exist before StoreBuildErrors runs, and the root
    /// starts as a BuildModeNode so StoreBuildErrors can update it before any load result exists.
    /// </summary>
    public KernelProject(Icons icons, VisualGDBProjectSettings2 settings) : base(settings)
    {
        _icons = icons;
        IsDirty = true;

        _nodeManager = new NodeManager(this);
        _kernelSettings = Settings.Project as LinuxKernelProjectSubsystemSettings;
        // Settings whose project subsystem is not kernel settings are rejected.
        if (_kernelSettings == null)
            throw new Exception(Settings.SavedFileName + " is not a Linux Kernel-mode project");

        // Null when no IDE is connected; every later use of _log is null-conditional.
        _log = Services.ConnectionFactory.Ide?.GetOutputPane(SessionAction.Build, true);
        RootNode = new BuildModeNode(this);
        // Assigns a GUID only when the settings have none, creating the mode settings if they are
        // missing, and saves at once so ProjectGuid stays the same on later loads; a failed save
        // throws out of the constructor.
        if ((_kernelSettings.ProjectModeSettings?.ProjectGUID ?? default(Guid)) == default(Guid))
        {
            if (_kernelSettings.ProjectModeSettings == null)
                _kernelSettings.ProjectModeSettings = new LinuxKernelProjectModeSettings();
            _kernelSettings.ProjectModeSettings.ProjectGUID = Guid.NewGuid();
            Settings.SaveOrThrow();
        }

        // Applies the initial status before any build; the Loading message set two lines below
        // replaces it.
        StoreBuildErrors(null, null);
        Configurations = CreateConfigurations(new DefaultConfiguration[] { new DefaultConfiguration() });
        Status = new StatusMessage("Loading Kernel Project...");
    }

    /// <summary>Downloads either the kernel tree or the vmlinux image from the build machine.</summary>
    public static void DownloadKernel(ProjectContext context, bool sourcesOnly)
    {
        // Every failure, including a null context, goes to ErrorReporter instead of reaching the
        // caller.
        try
        {
            if (context == null)
                throw new Exception("Missing project context");

            ProjectConfiguration config = context.GetSubsystem<ProjectConfiguration>();

            if (sourcesOnly)
            {
                // Object files and .cmd files are skipped; every other file in the remote source
                // directory overwrites its local copy.
                string[] excludedRemotePatterns = new string[] { "*.o", "*.cmd" };
                SyncPlan plan = new SyncPlan
                {
                    Direction = SyncDirection.Download,
                    Host = context.Host,
                    RemoteDirectory = config.RemoteSourceDir,
                    Filter = FileFilter.Create(excludedRemotePatterns, false),
                    OverwriteTrigger = QuickSyncOverwriteTrigger.Always
                };
                context.Transfer.Synchronize(new SyncPlan[] { plan }, null, "Downloading Kernel files...", null, false);

                ErrorReporter.LogInfo("The kernel tree has been downloaded successfully");
            }
            else
            {
                // The local path is joined with a backslash and the remote one with '/', matching
                // the two machines' path styles.
                string destFile = config.LocalDir + "\\vmlinux";
                string src = config.RemoteSourceDir + "/vmlinux";
                // A failed download throws the transfer's error text, which the outer catch
                // reports; the returned 0 only fills the generic result type.
                Services.ConnectionFactory.RunWithProgress<int>(progress =>
                {
                    string error;
                    if (!context.Transfer.Download(src, destFile, out error, (done, total) => progress.ReportTaskProgress(done, total, null)))
                        throw new Exception(error);

                    return 0;
                }, "Downloading Linux kernel", 0, new string[] { "Downloading Linux kernel..." });

                ErrorReporter.LogInfo("The kernel image has been downloaded successfully.");
            }
        }
        catch (Exception err)
        {
            ErrorReporter.Report(err, true);
        }
    }

    public void ActivateRelease(KernelVersion version)
    {
        // Finds the release for version on the configured host, generates a project for it in the
        // module build directory and opens it; ModuleBuildDirectory throws when no release context
        // can be obtained.
        using (KernelReleaseProvider provider = new KernelReleaseProvider(ConfiguredHost))
        {
            KernelRelease release = provider.FindRelease(version, false);
            string projectFile = provider.CreateProject(release, ModuleBuildDirectory, HostSettings);
            KernelReleaseProject project = Services.ConnectionFactory.Ide.OpenProject(projectFile) as KernelReleaseProject;
            // If the opened project is not a KernelReleaseProject, nothing is activated.
            if (project == null)
                return;

            project.Activate();
        }
    }

    /// <summary>
    /// Central state update after every load, failure, cancellation or reset. With a result (new or
    /// kept), the status is Ready, final marking the last update of a build, and the root
    /// KernelTargetNode is reloaded in place or replaced when Reload does not return true;
    /// IntelliSense is then reattached. With no result, the root falls back to a BuildModeNode
    /// showing the mode chosen from err and result.
    /// </summary>
    void StoreBuildErrors(LoadResult result, Exception err, bool final = false)
    {
        _buildResult = result ?? _buildResult;
        LastError = err;
        // The node manager adjusts the result before it is stored, so the tree and IntelliSense
        // see the adjusted version.
        _buildResult = _nodeManager.Adjust(_buildResult);
        if (err != null)
        {
            _log?.WriteLine(err.ToString());
            Status = StatusMessage.FromMode(BuildMode.Failed);
        }
        else
            Status = StatusMessage.FromMode(result == null ? BuildMode.NotLoaded : BuildMode.Loaded);

        if (_buildResult != null)
        {
            // Overrides the status chosen above whenever a result exists, even when err is set;
            // the error then shows only in the log and through the expanded root node.
            Status = new StatusMessage(BuildMode.Ready, final);
            if ((RootNode as KernelTargetNode)?.Reload(_buildResult) != true)
                RootNode = new KernelTargetNode(this, _buildResult, true);

            KernelTargetNode node = RootNode as KernelTargetNode;
            bool hasError = err != null;
            // The root is expanded exactly when there is an error and collapsed otherwise; the
            // comparison skips setting a value it already has.
            if (node.IsOpen != hasError)
                node.IsOpen = hasError;

            if (hasError)
                _log?.Activate();

            SourceFileManager.Attach(new IntelliSenseSetup(this, _buildResult));
            return;
        }

        if (!(RootNode is BuildModeNode))
            RootNode = new BuildModeNode(this);

        (RootNode as BuildModeNode)?.SetMode(Status.Mode);
    }

    public void ExecuteCommand(string command)
    {
        // Runs the given string as a shell command with the current host settings.
        Services.ConnectionFactory.Ide.RunCommand(HostSettings, new RemoteCommand.Shell(command));
    }

    public void RaiseProjectEvent(ProjectEventKind kind)
    {
        // The delegate is copied to a local first, so a handler removed after the null check
        // cannot cause a null invocation.
        EventHandler<ProjectEventArgs> handler = StateChanged;
        if (handler == null)
            return;

        // CreateBuildInfo reads Event back from this type of args into ProjectBuildInfo.Event.
        ChangeEventArgs args = new ChangeEventArgs();
        args.Kind = BuildKind.Custom;
        args.Event = kind;
        handler(this, args);
    }

    protected override IDELevelProjectInfoForBuilding CreateBuildInfo(IFileSource configuration, ProjectEventArgs args)
    {
        ProjectBuildInfo info = new ProjectBuildInfo();
        // Event stays null for any args that are not a ChangeEventArgs.
        info.Event = (args as ChangeEventArgs)?.Event;
        return info;
    }

    /// <summary>Called at application exit, or when the project is closed.</summary>
    public void Dispose()
    {
        // Only the build process is released here; ResetBuild is where the project context is
        // disposed.
        _buildProcess?.Dispose();
    }

    /// <summary>
    /// Builds are never skipped.
    /// </summary>
    public bool CanSkipBuild(bool rebuild, IFileSource configuration) => false;

    /// <summary>
    /// Looks for directory/Makefile and opens it in the explorer. Local sources are checked on disk
    /// and remote ones through direct file access; without direct access a remote Makefile counts
    /// as missing. Failures are logged, not thrown.
    /// </summary>
    public void OpenMakefile(string directory)
    {
        try
        {
            string path = PathHelper.Combine(directory, "Makefile");
            ItemLocation location = Locate(path);
            ConfigSource source = location.GetSource();
            bool exists;
            if (source.Location == LocationType.Local)
                exists = File.Exists(source.Path);
            else
                exists = DirectFileAccess?.FileExists(source.Path) ?? false;

            if (!exists)
                throw new Exception(path + " does not exist or is not available on this machine.");

            Explorer.OpenFile(source, false);
        }
        catch (Exception e)
        {
            ErrorReporter.LogException(e);
        }
    }

    /// <summary>
    /// An item belongs to the project only when it has an owning node.
    /// </summary>
    public bool HasItem(ItemDescriptor item) => item.Owner != null;

    /// <summary>
    /// Case-sensitive match of the file name against "Makefile".
    /// </summary>
    public static bool IsMakefile(ItemDescriptor item) => PathHelper.GetFileName(item?.Path) == "Makefile";

    public void UploadFile(ItemDescriptor item)
    {
        // The item's path is treated as the remote destination, and the local source is found by
        // locating that path.
        string remotePath = item.Path;
        try
        {
            // The upload runs only when there is no direct file access.
            if (DirectFileAccess == null)
            {
                string localPath = Locate(remotePath).Path;
                _log?.WriteLine("Uploading " + localPath + " to " + remotePath + "...");
                if (!_projectContext.Transfer.Upload(remotePath, localPath, null))
                    throw new Exception("Failed to upload " + localPath + " to " + remotePath);
            }
        }
        catch (Exception e)
        {
            ErrorReporter.LogException(e);
        }

        if (!_refreshingTree)
        {
            try
            {
                _refreshingTree = true;
                // Refreshes only explorer nodes whose item is a Makefile.
                Explorer.Refresh(action => IsMakefile((action as ProjectItemNode)?.Item));
            }
            finally
            {
                _refreshingTree = false;
            }

            _nodeManager.Refresh();
            // Every upload restarts configuration through ResetBuild, which cancels any running
            // build.
            ResetBuild();
        }
    }

    public void SetCurrentConfig(IFileSource configuration)
    {
        // Reference comparison: setting the same configuration object again does not reset the
        // build.
        if (CurrentConfiguration == configuration)
            return;

        CurrentConfiguration = configuration;
        ResetBuild();
    }

    /// <summary>
    /// Builds a one-off toolchain whose gcc is the configuration's prefix plus "gcc", then returns
    /// its specs. For example, prefix "arm-linux-gnueabi-" gives "arm-linux-gnueabi-gcc", and a
    /// missing prefix gives plain "gcc". The caller's tcs.Toolchain is overwritten.
    /// </summary>
    public override RawGCCSpecs GetCompilerSpecs(IProjectContext sourceSettings, ToolchainSettings tcs, bool cygwin)
    {
        string prefix = (sourceSettings.Configuration as ToolchainConfiguration)?.Toolchain?.Prefix;

        tcs.Toolchain = new ManagedToolchain(new CustomToolchain()
        {
            Toolchain = new ToolchainDefinition(true)
            {
                GCC = prefix + "gcc",
            },
        }, new ToolchainSource.Other(null), HostPaths.Resolve(tcs.Root?.Directory));

        return ToolchainSpecs.Create(tcs).Specs;
    }

    /// <summary>Called when a background build is done.</summary>
    void DoneBuilding(object sender, BuildProcessEventArgs e)
    {
        Services.RunInBackground(() =>
        {
            try
            {
                if (sender != _buildProcess)
                    return;

                if (e.IsFinal)
                    _buildProcess = null;

                // The node manager is reset before StoreBuildErrors passes the new result through
                // Adjust.
                _nodeManager.Reset();
                StoreBuildErrors(e.Result, e.Error, e.IsFinal);
            }
            catch (Exception err)
            {
                StoreBuildErrors(null, err);
            }
        }, false);
    }

    public override void ResetConfiguration()
    {
        base.ResetConfiguration();
        ResetBuild();
    }

    /// <summary>
    /// Unsubscribes first so the disposed process no longer calls DoneBuilding, then records an
    /// OperationCanceledException; any earlier result is kept.
    /// </summary>
    public void Cancel()
    {
        if (_buildProcess != null)
            _buildProcess.Completed -= DoneBuilding;

        _buildProcess?.Dispose();
        _buildProcess = null;
        StoreBuildErrors(null, new OperationCanceledException());
    }

    public bool IsRunning => _buildProcess != null;

    /// <summary>
    /// True only when a context exists and its configuration reports a configured host.
    /// </summary>
    public bool IsConfigured
    {
        get
        {
            ProjectContext context = _projectContext;
            if (context == null)
                return false;

            return context.GetSubsystem<ProjectConfiguration>()?.HostConfigured == true;
        }
    }

    /// <summary>
    /// Null until the host is configured, unlike HostSettings, which returns the context's settings
    /// either way.
    /// </summary>
    public RemoteHostSettings ConfiguredHost
    {
        get
        {
            if (!IsConfigured)
                return null;

            return _projectContext?.HostSettings;
        }
    }

    public RemoteHostSettings HostSettings
    {
        get
        {
            return _projectContext?.HostSettings;
        }
    }

    /// <summary>
    /// Throws instead of returning null, so callers such as ActivateRelease stop with a readable
    /// message when there is no release context.
    /// </summary>
    public string ModuleBuildDirectory
    {
        get
        {
            string dir = _projectContext?.TryGetSubsystem<KernelReleaseContext>(false)?.ModuleDirectory;
            if (dir == null)
                throw new Exception("Could not determine module build directory");

            return dir;
        }
    }

    public override SccInformation SourceControlInfo
    {
        get => _sourceControlInfo;
        set => _sourceControlInfo = value;
    }

    /// <summary>
    /// Exposes the node manager as the project's item tree.
    /// </summary>
    INodeTree<ProjectItem> IProjectTree<ProjectItem>.NodeTree => _nodeManager;

    /// <summary>Discards the current project context and restarts the background configuration.</summary>
    public void ResetBuild()
    {
        try
        {
            _projectContext?.Dispose();
        }
        catch
        {
        }

        _projectContext = null;
        BuildProcess previous = Interlocked.Exchange(ref _buildProcess, null);
        if (previous != null)
        {
            _log?.WriteLine("Cancelling previous configuration process...");
            // Unsubscribing before cancelling keeps the cancelled process's completion away from
            // DoneBuilding.
            previous.Completed -= DoneBuilding;
            restartPending = true;
            previous.CancelAndThen(RestartInBackground);
            return;
        }

        if (!restartPending)
            CreateProjectContextAndBuildManager();
    }

    /// <summary>Creates a project context and a build process from it using the current VisualGDB project settings.</summary>
    void CreateProjectContextAndBuildManager()
    {
        try
        {
            // The context is created with downloads disabled.
            _projectContext = new ProjectContext(Settings, Services.ConnectionFactory.PathManager, null, ProjectContext.DownloadMode.Disabled, ProjectContextOptions.Default, null);
            OnContextCreated();
            // The cast throws if the context is not a ProjectContext2, and the catch then stores
            // that as the error.
            Directory.CreateDirectory(((ProjectContext2)_projectContext).ProjectDirectory);
            // Shows the kept result, or the not-loaded state, while the new build runs.
            StoreBuildErrors(null, null);
            _buildProcess = new BuildProcess(_projectContext, DirectFileAccess, _log, _icons.IntegrationFolder, Path.GetFileNameWithoutExtension(ProjectFilePath));
            // Subscribes before Start, so a completion raised right away is still received.
            _buildProcess.Completed += DoneBuilding;
            _buildProcess.Start();
        }
        catch (Exception err)
        {
            StoreBuildErrors(null, err);
        }
    }

    public bool CanClose(IFileSource configuration) => true;

    internal void OpenGdbSession(IFileSource configuration, bool rebuild, bool explicitly)
    {
        // The debug session is started from the project's saved settings file.
        GDBSessionLaunchOptions options = new GDBSessionLaunchOptions()
        {
            MainSettingsFile = new ProjectSettingsFileInfo(Settings.SavedFileName),
        };

        Services.ConnectionFactory.Ide.StartDebugSession(options, explicitly);
    }

    public void LaunchDebugger(IFileSource configuration, bool rebuild)
    {
        OpenGdbSession(configuration, rebuild, false);
    }

    public override IProjectContext GetBuildOptions()
    {
        return new IProjectContext(Settings, null, null, false, null, ProjectContextOptions.Default);
    }

    public void OnFileSelected(string path)
    {
    }

    public void NotifyFileChanged(string path, bool saved)
    {
        OnFileChanged(path, saved);
    }

    public override string[] GetSearchPaths(string path) => new string[0];

    /// <summary>
    /// An empty or Unix-style full path is combined under the layout's root directory, and any
    /// other path is used as is; relativePath, when given, is appended to the result.
    /// </summary>
    public string ResolveItemPath(ProjectItem item, string relativePath, bool forBuild)
    {
        string ret = PathHelper.GetFullPath(item.FullPath);
        if (string.IsNullOrEmpty(ret) || PathHelper.IsUnixPath(ret))
            ret = PathHelper.Combine(Layout.RootDirectory, ret);

        if (string.IsNullOrEmpty(relativePath))
            return ret;

        return PathHelper.Combine(ret, relativePath);
    }

    public FileOperation RenameSourceFile(ItemDescriptor item, string newName)
    {
        // Only items owned by a KernelTargetNode can be renamed; the node manager applies the
        // change to that node's target.
        KernelTargetNode node = item.Owner as KernelTargetNode;
        if (node == null)
            throw new NotSupportedException("Don't know how to rename a source file from " + item.Owner);

        return _nodeManager.ApplyChange(node.Target, item, newName);
    }

    /// <returns>True if the file exists.</returns>
    public bool FileExists(ItemLocation location)
    {
        // A remote location is checked as a local path when there is no direct file access.
        if (location.Kind == LocationType.Local || DirectFileAccess == null)
            return File.Exists(location.Path);

        return DirectFileAccess.FileExists(location.Path);
    }

    public FileOperation DeleteSourceFile(ItemDescriptor item)
    {
        KernelTargetNode node = item.Owner as KernelTargetNode;
        if (node == null)
            throw new NotSupportedException("Don't know how to delete a source file from " + item.Owner);

        // Deletion is the same change as a rename, with a null new name.
        return _nodeManager.ApplyChange(node.Target, item, null);
    }

    /// <summary>Selects the tool for configuring the Linux Kernel and launches either xconfig (GUI) or menuconfig (console).</summary>
    public void ConfigureKernel()
    {
        ConfigMode mode = Services.ConnectionFactory.GlobalSettings.Kernel.DefaultConfigMode;
        // The enum's default value means no tool is stored, so the user is asked and can store the
        // answer in the global settings.
        if (mode == default(ConfigMode))
        {
            AdvancedMessageBox box = new AdvancedMessageBox("Please select the tool to use for configuring the Linux Kernel.", ProjectDisplayName, AdvancedMessageBox.MessageBoxImageType.Question, "Remember the choice and don't ask again", new AdvancedMessageBox.ButtonDescription[]
            {
                new AdvancedMessageBox.ButtonDescription() { Name = "Launch graphical configurator (xconfig)", Result = ConfigMode.XConfig },
                new AdvancedMessageBox.ButtonDescription() { Name = "Launch console configurator (menuconfig)", Result = ConfigMode.Menuconfig },
                new AdvancedMessageBox.ButtonDescription() { Name = "Cancel", IsCancel = true },
            });

            Services.ShowModal(box);
            // Only a button with a ConfigMode result matches; Cancel has none, so it or any other
            // outcome throws OperationCanceledException.
            if (box.PressedButtonResult is ConfigMode selected)
            {
                mode = selected;
                if (box.CheckBoxIsChecked)
                {
                    Services.ConnectionFactory.GlobalSettings.Kernel.DefaultConfigMode = selected;
                    Services.ConnectionFactory.GlobalSettings.Save();
                }
            }
            else
                throw new OperationCanceledException();
        }

        string arch = _projectContext?.TryGetSubsystem<CrossCompilationSubsystem>(false)?.Settings?.CrossCompilationSettings?.Architecture;
        // When arch is empty it stays null or empty, and the commands get no ARCH argument;
        // otherwise arch "arm" becomes " ARCH='arm'".
        if (!string.IsNullOrEmpty(arch))
            arch = " ARCH=" + ShellQuote(arch);

        string command;
        if (mode == ConfigMode.Menuconfig)
        {
            // Example: root /src/linux and arch arm give cd '/src/linux' && make menuconfig
            // ARCH='arm'. The needed host packages are checked before the command runs.
            command = "cd " + ShellQuote(Layout.RootDirectory) + " && make menuconfig" + arch;
            PackageChecker.EnsureInstalled(HostSettings, new TestableLinuxPackage[] { LinuxPackages.Compiler, LinuxPackages.Ncurses });
        }
        else
        {
            command = "cd " + ShellQuote(Layout.RootDirectory) + " && make xconfig" + arch;
            PackageChecker.EnsureInstalled(HostSettings, new TestableLinuxPackage[] { LinuxPackages.Compiler, LinuxPackages.Qt });
        }

        Services.ConnectionFactory.Ide.RunCommand(HostSettings, new RemoteCommand.Script(command));
    }

    /// <summary>
    /// Quotes a value for a POSIX shell: the value is wrapped in single quotes and each embedded
    /// quote becomes '\'' (close, escaped quote, reopen), so it's becomes 'it'\''s'. Null becomes
    /// an empty quoted string.
    /// </summary>
    static string ShellQuote(string value)
    {
        if (value == null)
            return "''";

        return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>Downloads the pre-built vmlinux image associated with the project.</summary>
    public void DownloadKernelImage()
    {
        DownloadKernel(_projectContext, false);
    }

    /// <summary>Downloads the kernel tree.</summary>
    public void DownloadKernelSources()
    {
        DownloadKernel(_projectContext, true);
    }

    /// <summary>
    /// True from the moment ResetBuild cancels a running build until the background restart begins;
    /// while it is set, ResetBuild does not start a build itself.
    /// </summary>
    bool restartPending;

    void RestartInBackground()
    {
        // Clears the flag first, then creates a fresh context and build on a background thread.
        Services.RunInBackground(() => { restartPending = false; CreateProjectContextAndBuildManager(); }, false);
    }

    /// <summary>
    /// The project's single configuration, named "Default" and labelled with the project display
    /// name.
    /// </summary>
    public class DefaultConfiguration : IFileSource
    {
        readonly string _name;
        readonly string _label;
        bool? _enabled;

        public string Name => _name;

        public string Label => _label;

        public bool? IsEnabled => _enabled;

        public DefaultConfiguration()
        {
            _name = "Default";
            _label = ProjectDisplayName;
        }
    }

    /// <summary>
    /// Gives IntelliSense the files and per-file compiler flags from one load result. It keeps the
    /// context that was current when it was created.
    /// </summary>
    class IntelliSenseSetup : IIntelliSenseSetup
    {
        readonly List<LoadResult> _results;
        readonly ProjectContext _context;
        readonly KernelProject _project;
        readonly HostPattern _hostPattern;

        public IntelliSenseSetup(KernelProject project, LoadResult result)
        {
            _results = new List<LoadResult>();
            _context = project._projectContext;
            _project = project;
            // A result without a model adds nothing, so both methods then yield empty output.
            if (result?.Model != null)
                _results.Add(result);

            // For a remote context, the host's SSH config entry is parsed into a pattern for
            // IsFileIncluded; any failure is ignored and leaves the pattern null.
            if (_context?.IsRemote ?? false)
            {
                try
                {
                    string host;
                    if (RemoteHostSettings.ExtractHostName(_context.HostSettings, out host))
                        _hostPattern = new SshConfigParser().Parse(host, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Lists every top-level file and every file in each group record, skipping null entries
        /// and .S assembly files. Each path maps to whether remoteChecks holds its normalized path
        /// with the value true; a missing map or entry gives false.
        /// </summary>
        public void CollectSourceFiles(SourceFileCollection files, Dictionary<string, bool> remoteChecks)
        {
            foreach (LoadResult result in _results)
            {
                ProjectModel model = result.Model;
                foreach (ProjectModel.SourceFile file in model.Files.Concat(model.Groups.SelectMany(g => g.Value.Records).Select(r => r.File)))
                {
                    if (file == null)
                        continue;

                    string path = result.GetFullPath(file.Location.Path, false, _project);
                    if (!path.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        bool exists = false;
                        // exists starts false and TryGetValue sets it false on a miss, so the
                        // non-short-circuit & still yields true only for an entry present with
                        // true.
                        files[path] = (remoteChecks != null && remoteChecks.TryGetValue(PathHelper.Normalize(path), out exists)) & exists;
                    }
                }
            }
        }

        public bool IsFileIncluded(string path)
        {
            // With no context, no file is included.
            return _context?.IsIncluded(path, _hostPattern) ?? false;
        }

        /// <summary>
        /// For each non-assembly file, parses its flags and rewrites path entries so IntelliSense
        /// sees local paths and knows which ones belong to the project. Unlike CollectSourceFiles,
        /// the files collection, when passed, also receives .S files.
        /// </summary>
        public CodeModelBuildResult BuildCodeModel(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> remoteChecks, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile)
        {
            CodeModelBuildResult setup = new CodeModelBuildResult()
            {
                Files = new List<CompilerFlagSet>(),
                FilesByPath = new Dictionary<string, CompilerFlagSet>(),
                CanChangeFilters = true,
                ReattachMode = ExistingFileReattachingMode.NoFilesToAttachByFilesystemEntry,
            };

            // Task scanning is turned off on the profile passed in, which changes the caller's
            // object.
            profile.SuppressTaskScanning = true;

            progress?.UpdateProgress("Building code model...", -1d);
            foreach (LoadResult result in _results)
            {
                ProjectModel model = result.Model;
                // The result's full source root, when it is a KernelItem, marks local paths inside
                // it as project paths below.
                string sourceRoot = (result as KernelItem)?.SourcePath;
                if (sourceRoot != null)
                    sourceRoot = PathHelper.GetFullPath(sourceRoot);

                foreach (ProjectModel.SourceFile file in model.Files.Concat(model.Groups.SelectMany(g => g.Value.Records).Select(r => r.File)))
                {
                    if (file == null)
                        continue;

                    string path = result.GetFullPath(file.Location.Path, false, _project);
                    if (files != null)
                    {
                        bool exists = false;
                        files[path] = (remoteChecks?.TryGetValue(PathHelper.Normalize(path), out exists) ?? false) & exists;
                    }

                    if (!path.EndsWith(".S", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CompilerFlagSet flagSet = new CompilerFlagSet(filters);
                        flagSet.Parse(file.Flags, true);
                        for (int j = 0; j < flagSet.Entries.Count; j++)
                        {
                            // Unix paths are translated to local paths with their mapping, and a
                            // default-kind path that was translated becomes a project path. Each
                            // changed entry is stored back at index j.
                            if (PathHelper.IsUnixPath(flagSet.Entries[j].Value))
                            {
                                FlagParser.Entry entry = flagSet.Entries[j];
                                TranslatedPath translated = result.TranslatePath(entry.Value, true);
                                entry.Value = translated.Path;
                                entry.Mapping = translated.Mapping;

                                if (entry.Kind == FlagParser.PathKind.Default && translated.IsTranslated)
                                    entry.Kind = FlagParser.PathKind.Project;

                                flagSet.Entries[j] = entry;
                            }
                            else
                            {
                                FlagParser.Entry entry = flagSet.Entries[j];
                                // A non-Unix path under the source root, by a case-sensitive
                                // prefix test, becomes a project path; for example, root C:\K\src
                                // and value C:\K\src\include.
                                if (entry.Kind == FlagParser.PathKind.Default && sourceRoot != null && entry.Value.StartsWith(sourceRoot))
                                {
                                    entry.Kind = FlagParser.PathKind.Project;
                                    flagSet.Entries[j] = entry;
                                }
                            }
                        }

                        setup.Files.Add(flagSet);
                        setup.FilesByPath[path] = flagSet;
                    }
                }
            }

            return setup;
        }
    }

    /// <summary>
    /// Carries the event kind from RaiseProjectEvent into the build info.
    /// </summary>
    public class ProjectBuildInfo : IDELevelProjectInfoForBuilding
    {
        public ProjectEventKind? Event;
    }

    class ChangeEventArgs : ProjectEventArgs
    {
        public ProjectEventKind Event;
    }
}

internal class NodeFactory
{
    /// <summary>
    /// Patterns are checked in order, so the first matching type decides the node class; a target
    /// matching none gives null.
    /// </summary>
    public IProjectNode2 CreateNode(KernelProject project, BuildTarget target)
    {
        switch (target)
        {
            case ProjectItem item:
                return new KernelTargetNode(project, item, false);
            case ItemDescriptor descriptor:
                return new ProjectItemNode(project, descriptor, this);
            case ItemGroup group:
                return new FolderTreeNode(project, group, this);
            case ItemEvent itemEvent:
                return new FileTreeNode(project, itemEvent, this);
            case KernelSource source:
                return new ReferencedKernelNode(project, source);
            case ModuleGroup modules:
                return new ModulesNode(project, modules);
            case KernelReleaseSource release:
                return new KernelReleaseNode(project, release);
        }

        return null;
    }
}

internal abstract class ProjectTreeBase : SourceNodeBase<KernelProject, Icons.ImageIndex, ProjectItem>
{
    /// <summary>
    /// Every node derived from this base gets a new NodeFactory for building its children.
    /// </summary>
    protected ProjectTreeBase(KernelProject project, bool autoExpand = true)
        : base(project, new NodeFactory(), autoExpand)
    {
    }
}

internal class FolderTreeNode : SourceFilterNode<KernelProject, Icons.ImageIndex, ProjectItem>
{
    public FolderTreeNode(KernelProject project, ItemGroup group, NodeFactory factory)
        : base(project, group, factory, Icons.ImageIndex.Folder_Filter_Closed, Icons.ImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// Groups tied to a project item get one handler object serving both activation and menus;
    /// other groups get none.
    /// </summary>
    protected override void LoadFolderItems(ItemGroup group)
    {
        if (group.Item != null)
        {
            ItemCommandHandler<KernelProject, ProjectItem> command = new ItemCommandHandler<KernelProject, ProjectItem>(Project, group.Item, null);
            ActivationHandler = command;
            MenuHandler = command;
            return;
        }

        ActivationHandler = null;
        MenuHandler = null;
    }
}

internal class FileTreeNode : SourceFolderNode2<KernelProject, Icons.ImageIndex, ProjectItem>
{
    public FileTreeNode(KernelProject project, ItemEvent itemEvent, NodeFactory factory)
        : base(project, itemEvent, factory, Icons.ImageIndex.Folder_Normal_Closed, Icons.ImageIndex.Folder_Normal_Open)
    {
    }

    protected override void LoadFileItems(ItemEvent itemEvent)
    {
        // The location is set from the event's directory before the handlers are chosen; handlers
        // exist only when an item is attached.
        Location = Project.Locate(itemEvent.Directory);
        if (itemEvent.Item != null)
        {
            FileNodeEntry entry = new FileNodeEntry(Project, itemEvent.Item, itemEvent.RelativePath);
            ActivationHandler = entry;
            MenuHandler = entry;
            return;
        }

        ActivationHandler = null;
        MenuHandler = null;
    }

    class FileNodeEntry : ItemCommandHandler<KernelProject, ProjectItem>
    {
        public FileNodeEntry(KernelProject project, ProjectItem item, string relativePath = null)
            : base(project, item, relativePath)
        {
        }

        /// <summary>
        /// The relative path joined to the item's directory; both commands below use it.
        /// </summary>
        string FullPath => PathHelper.Combine(Item?.Directory, RelativePath);

        /// <summary>
        /// Handles OpenMakefile and OpenShell, then always passes the command to the base handler
        /// as well, the two handled here included.
        /// </summary>
        public override void ExecuteAction(CommandContext context, object command)
        {
            if (command is CommandId2 id)
            {
                switch (id)
                {
                    case CommandId2.OpenMakefile:
                        BuildController.OpenMakefile(FullPath);
                        break;
                    case CommandId2.OpenShell:
                        BuildController.ExecuteCommand(FullPath);
                        break;
                }
            }

            base.ExecuteAction(context, command);
        }

        /// <summary>
        /// OpenShell is reported as checked for every item, OpenMakefile only for source categories
        /// and module collections; every other case goes to the base.
        /// </summary>
        public override bool? GetCheckState(object command)
        {
            bool isFolder = Item is ProjectItem.SourceCategory || Item is ProjectItem.ModuleCollection;
            if (command is CommandId2 id)
            {
                if (isFolder && id == CommandId2.OpenMakefile)
                    return true;

                if (id == CommandId2.OpenShell)
                    return true;
            }

            return base.GetCheckState(command);
        }
    }
}
