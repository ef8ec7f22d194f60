/*
 * Connects a CMake-based project to the IDE. The constructor reads the CMake build settings but
 * loads nothing. Once SetActiveConfiguration picks a configuration, Load builds a context (ayz)
 * and starts a CMake server client (u4), first showing any code model cached as JSON in the binary
 * directory. Replies arrive through server callbacks and are marshalled through ExtensionHost.w1.
 * They are stored to disk and handed to UpdateState, which rebuilds the target tree, moves renamed
 * targets in the saved settings and raises Changed and TargetsChanged. Build, debug and
 * IntelliSense requests read the active configuration (d5), the active target (a5) and the
 * per-target settings (z3).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDBProjectHelpers;
using TargetTreeBase = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>;
using TreeFileItem = ProjectTree<CMakeProject, ProjectHost.ImageIndex, CMakeServerClient.Message.Reply.CodeModel.Target>.TreeFileItem;
using BuildTarget = BuildRequest3;

internal partial class CMakeProject : IProjectHost, b81, IAsyncLifecycle, System.IDisposable, IProjectFeature, IProjectNode, u6, ITargetAdapter<CMakeServerClient.Message.Reply.CodeModel.Target> {
    public System.Windows.Forms.ImageList Icons { get { return m2.c; } }
    /// <summary>
    /// Returns w1, which UpdateState overwrites on every call. LinkMode.b is the value UpdateState
    /// treats as failed, LinkMode.a is set after a code model reply is applied, and LinkMode.d is
    /// set at construction and at the start of each Load.
    /// </summary>
    public LinkMode State { get { return this.w1; } }
    /// <summary>
    /// The constructor guarantees this is never the default Guid: a missing or empty GUID is
    /// generated and saved before it is read here.
    /// </summary>
    public System.Guid ProjectGuid { get { return this.b2; } private set { this.b2 = value; } }

    public System.Type ProjectType
    {
        get
        {
            // h1 is assigned typeof(CommandId) in the constructor.
            return h1;
        }
    }
    /// <summary>
    /// Built once by CreateConfigurations in the constructor; SetActiveConfiguration only accepts
    /// ua instances from here.
    /// </summary>
    public IFileSource[] Configurations { get { return this.f4; } private set { this.f4 = value; } }

    public event System.EventHandler Changed;
    public event ContextChangedHandler TargetsChanged;
    public event System.EventHandler<jg> SettingsChanged;
    public event System.EventHandler<bk> LaunchRequested;

    /// <summary>
    /// Chooses the handler type from the saved settings. When the CMake project mode settings carry
    /// an Android extension, an nj1 is returned. Otherwise a plain CMakeProject is built, whose
    /// constructor throws if the Build section is not CMake settings.
    /// </summary>
    internal static IAsyncLifecycle Create(ProjectHost icons, string settingsFile) {
        var settings = vg2.b(new VisualGDB.ProjectSettingsFileInfo(settingsFile), false);
        var android = (settings.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.AndroidExtension;
        if (android != null)
            return new nj1(icons, settings, android);
        return new CMakeProject(icons, settings);
    }
    public void Refresh()
    {
        // Without a code model, whether received or loaded from cache, there is no tree to redraw,
        // so the call is ignored.
        if (this.CodeModelReply == null) {
            return;
        } //if
        // Re-running UpdateState with the unchanged state reapplies the item settings (grouping,
        // sorting, redundant-target mode) to the existing model, which is how
        // SolutionExplorerPropertyWrapper.EndCommit makes option changes visible.
        this.UpdateState(this.w1);
    }
    public void Reconfigure(bool deleteCache)
    {
        // A client in state LinkMode.a is reused by calling its c() instead of being restarted. A
        // request to delete the cache, a missing client or any other state goes through a full
        // Load.
        if (this.w1 == LinkMode.a && this.u4 != null && !deleteCache) {
            this.u4.c();
            return;
        } //if
        this.Load(deleteCache, false);
    }
    /// <summary>
    /// Depth-first walk that yields CMakeTargetItem nodes in tree order. Reaching a target stops
    /// the descent, so anything nested below a target item is never returned. Targets,
    /// Items-related lookups, UpdateState and PrepareDebugInfo all rely on this walk.
    /// </summary>
    static IEnumerable<CMakeTargetItem> EnumerateTargets(IChildItem node)
    {
        if (node is CMakeTargetItem target) {
            yield return target;
            yield break;
        }
        foreach (IChildItem child in node.b.EnsureNotNull())
            foreach (CMakeTargetItem item in EnumerateTargets(child))
                yield return item;
    }

    public override IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo()
    {
        // Filled from the active configuration d5. Before a configuration is chosen,
        // FillProjectInfo returns early and the info stays empty.
        IDELevelProjectInfoForPropertyEditing info = new IDELevelProjectInfoForPropertyEditing();
        this.FillProjectInfo(info, this.d5);
        return info;
    }
    /// <summary>
    /// Tries LocalSourcePathToGDBSourcePath with its last argument true first. Unless the path
    /// style is RemoteUnix, it retries with false. It throws when there is no context or when
    /// neither attempt gives a path, so callers get either a usable path or an exception, never
    /// null.
    /// </summary>
    public string MapLocalPath(string localPath)
    {
        ju context = this.ayz;
        if (context == null) {
            throw new System.Exception("Failed to map path. Missing project context.");
        } //if
        string result = context.v.LocalSourcePathToGDBSourcePath(localPath, context.h1, true);
        if (result != null) {
            return result;
        } //if
        if (context.v.PathStyle != VisualGDBProjectHelpers.GDBPathStyle.RemoteUnix) {
            result = context.v.LocalSourcePathToGDBSourcePath(localPath, context.h1, false);
        } //if
        if (result == null) {
            throw new System.Exception(string.Format("Don't know how to map {0} to the path on the target system. Please select another location.", localPath));
        } //if
        return result;
    }
    public override void ReloadProject()
    {
        // The base reload runs first; then the CMake side restarts without deleting the cache.
        base.ReloadProject();
        this.Load(false, false);
    }
    /// <summary>
    /// Central state transition: records the state, updates the model's references, moves a pending
    /// target rename into the saved settings, then refreshes or replaces the tree. Every settings
    /// change is flagged through base.f2(). With no model, a pi2 placeholder tree is shown instead.
    /// TargetsChanged is raised on every call, carrying u4?.o only in the failed state.
    /// </summary>
    void UpdateState(LinkMode state)
    {
        this.w1 = state;
        var model = this.CodeModelReply?.b;
        // Runs with the current RedundantTargetMode before the tree is rebuilt from the model, so
        // a changed hide mode takes effect on the next Refresh.
        model?.DiscoverReferencesAndExtraOutputs(this.ItemSettings.RedundantTargetMode);

        // In the failed state the stored exception t is written out; Load, the retry thread and
        // OnCodeModelReceived all set t before switching to LinkMode.b.
        if (state == LinkMode.b && this.t != null) {
            this.z5?.k(this.t.ToString());
        } //if
        if (model != null) {
            // rename.c is the old target and rename.a the new one. Each stored reference to the
            // old name (main target, per-target settings, virtual folders) is moved to the new
            // one, so options survive a rename in CMakeLists.
            zx.b rename = this.c2.b2(model);
            if (rename != null) {
                if (this.b1.MainCMakeTarget == CMakeTargetItem.SafeTargetName(rename.c)) {
                    this.b1.MainCMakeTarget = CMakeTargetItem.SafeTargetName(rename.a);
                    base.f2();
                } //if
                // Per-target settings use TargetNameOf keys here, while the main target uses
                // SafeTargetName. The entry is written under the new key before the old key is
                // removed, so it is never absent in between.
                if (this.z3.TryGetValue(CMakeTargetItem.TargetNameOf(rename.c), out CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings targetSettings)) {
                    this.z3[CMakeTargetItem.TargetNameOf(rename.a)] = targetSettings;
                    this.z3.Remove(CMakeTargetItem.TargetNameOf(rename.c));
                    base.f2();
                } //if
                // When bhf reports a change to the virtual folders, the settings are flagged
                // through f2 as well.
                if (rename.bhf(this.b1.ProjectModeSettings.VirtualFolders))
                    base.f2();
            } //if
            // LoadCodeModel is tried on the existing tree first. A new CMakeProjectNode is created
            // only when the tree is not one or the load does not return true, and only then is
            // Changed raised, so listeners rebuild only on tree replacement.
            if ((this.TargetTree as CMakeProjectNode)?.LoadCodeModel(model) != true) {
                this.TargetTree = new CMakeProjectNode(this, model);
                this.Changed?.Invoke(this, System.EventArgs.Empty);
            } //if
            CMakeProjectNode node = this.TargetTree as CMakeProjectNode;
            bool failed = state == LinkMode.b;
            // IsFailed is written only when it differs, which leaves the node untouched when the
            // state did not change between success and failure.
            if (node.IsFailed != failed) {
                node.IsFailed = failed;
            } //if
            if (failed) {
                this.z5?.l();
            } //if
            CMakeTargetItem[] targets = EnumerateTargets(this.TargetTree).ToArray();
            // The active target is the one whose safe name equals MainCMakeTarget, else the first
            // executable. For example, with no saved main target and targets [lib, app(exe)], app
            // is chosen. SetLoaded(false) runs before SetLoaded(true), so even when old and new
            // are the same item it ends marked loaded; a5 may become null.
            CMakeTargetItem active = targets.FirstOrDefault(this.IsMainTarget) ?? targets.FirstOrDefault(x => x.IsExecutable);
            this.a5?.SetLoaded(false);
            this.a5 = active;
            active?.SetLoaded(true);
        } else {
            // Without a model, a pi2 placeholder is created only if one is not already shown, so
            // repeated loading states do not raise Changed again. It then receives the state
            // through d.
            if (!(this.TargetTree is pi2)) {
                this.TargetTree = new pi2(this);
                this.Changed?.Invoke(this, System.EventArgs.Empty);
            } //if
            (this.TargetTree as pi2)?.d(state);
        } //if
        // Listeners receive u4?.o only on failure; every other state sends null.
        if (state == LinkMode.b) {
            this.TargetsChanged?.Invoke(this, this.u4?.o);
        } else {
            this.TargetsChanged?.Invoke(this, null);
        } //if
    }
    public void RaiseSourceChanged(FilePath path, bool flag = false)
    {
        // Raised synchronously on the calling thread with the path converted by k() and the flag
        // as given.
        this.SettingsChanged?.Invoke(this, new jg { b = path.k(), a = flag });
    }
    public void RefreshAndFlush()
    {
        // Refresh does nothing without a model, but aza.b() runs in either case.
        this.Refresh();
        aza.b();
    }
    /// <summary>
    /// When ayz.u2 is true and no g2 exists, the local file path.o is uploaded to path.i through
    /// ayz.a.o2. A false result becomes an exception, which is shown through MessageBoxService.o
    /// and does not stop the reload below.
    /// </summary>
    public void UploadFile(TargetNode node)
    {
        FilePath path = ((TargetTreeBase)node).k;
        try {
            if ((this.ayz?.u2 ?? false) && this.g2 == null) {
                this.z5?.k(string.Format("Uploading {0} to {1}...", path.o, path.i));
                if (!this.ayz.a.o2(path.i, path.o)) {
                    throw new System.Exception(string.Format("Failed to upload {0} to {1}", path.o, path.i));
                } //if
            } //if
        }
        catch (System.Exception ex) {
            MessageBoxService.o(ex);
        }
        // w2 guards against re-entry: while w.c_2 processes nodes owned by a CMakeFilesGroup, a
        // nested UploadFile skips this block. The finally clears the flag even if the callback
        // throws; c2.w() and a Load without cache deletion then follow.
        if (!this.w2) {
            try {
                this.w2 = true;
                w.c_2(x => (x as TargetNode)?.f?.l is CMakeFilesGroup);
            }
            finally {
                this.w2 = false;
            }
            this.c2.w();
            this.Load(false, false);
        } //if
    }
    /// <summary>
    /// Adds auto-discovered include directories to the target whose source list contains
    /// sourceFile, then commits the setting and updates the tree. Returns false for a null file or
    /// when no target lists it.
    /// </summary>
    public bool UpdateIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, string sourceFile)
    {
        if (sourceFile == null) {
            return false;
        } //if
        CMakeTargetItem owner = null;
        // break only leaves the inner loop, so when several targets list the same file, owner ends
        // as the last of them.
        foreach (CMakeTargetItem target in this.Targets) {
            foreach (string source in target.Target.AllSources) {
                FilePath path = this.t(target.Target.sourceDirectory + "/" + source);
                // Resolved source paths are compared to sourceFile case-insensitively, using the
                // current culture's lowercase.
                if (path.o.ToLower() == sourceFile.ToLower()) {
                    zq1.y.h(string.Format("Found {0} in the source file list for {1}.", sourceFile, target.k1));
                    owner = target;
                    break;
                } //if
            } //for
        } //for
        if (owner == null) {
            zq1.y.h(string.Format("No targest references {0}.", sourceFile));
            return false;
        } //if
        var settings = new VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.CppGeneral(owner);
        // The existing value leads the list. Empty entries are dropped at the join, so an unset
        // value adds no leading separator. For example, existing "inc" plus a rewritten "../x"
        // becomes "inc;../x".
        string includeDirs = settings.IncludeDirectories.a?.ToString() ?? "";
        List<string> entries = new List<string>();
        entries.Add(includeDirs);
        foreach (AutoDiscoveredDirectory directory in directories) {
            string dir = directory.BuildPath;
            // Only relative directories are rewritten relative to the target's
            // source directory. Other directories are added unchanged.
            if (PathHelper.IsRelative(dir)) {
                // m5 is the source directory stored by Load. A ':' as second character marks a
                // drive-letter path: the directory is resolved with System.IO and made relative to
                // the target's source directory with forward slashes. Other paths are combined and
                // made relative through PathHelper.
                if (this.m5.Length >= 2 && this.m5[1] == ':') {
                    string fullPath = Path.GetFullPath(Path.Combine(this.m5, dir));
                    dir = PathDisplayHelper.i(owner.Target.sourceDirectory, fullPath, false).Replace('\\', '/');
                } else {
                    string combined = PathHelper.i(PathHelper.Combine(this.m5, dir));
                    dir = PathHelper.c(owner.Target.sourceDirectory, combined);
                } //if
            } //if
            entries.Add(dir);
        } //for
        includeDirs = string.Join(";", entries.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        settings.IncludeDirectories.a = includeDirs;
        // BeginCommit followed at once by EndCommit writes the new value. The always-true
        // predicate then runs w.c_2 over every tree node.
        settings.BeginCommit();
        settings.EndCommit();
        w.c_2(x => true);
        return true;
    }
    public override string[] ResolveExtraFiles(string suffix)
    {
        // Extra files are stored relative to the directory of base.j2. Those ending in suffix,
        // compared case-insensitively, are returned as full paths; for example ".natvis" with
        // ["a.natvis", "b.txt"] yields only <dir>/a.natvis.
        string directory = Path.GetDirectoryName(base.j2);
        return this.b1.ProjectModeSettings.ExtraFiles.EnsureNotNull().Where(x => x.EndsWith(suffix, System.StringComparison.InvariantCultureIgnoreCase)).Select(x => Path.Combine(directory, x)).ToArray();
    }
    public TreeNode RenameFile(TreeFileItem item, string newName)
    {
        // Dispatches on the owner l: natvis groups rename the item themselves, and target items go
        // through c2.u with the new name. DeleteFile uses the same c2.u call with a null name.
        if (item.l is NatvisGroup group) {
            return group.RenameItem(item, newName);
        } else if (item.l is CMakeTargetItem target) {
            return this.c2.u(target.Target, item, newName);
        } else {
            throw new System.NotSupportedException("Don't know how to rename a source file from " + item.l);
        } //if
    }
    public bool FileExists(FilePath path)
    {
        // The local file system answers when the path kind a equals sx1.c or when no g2 exists;
        // otherwise g2.k is asked about path.o.
        if (path.a == sx1.c || this.g2 == null) {
            return File.Exists(path.o);
        }
        return this.g2.k(path.o);
    }
    public TreeNode DeleteFile(TreeFileItem item)
    {
        TreeNode result = default(TreeNode);
        if (item.l is NatvisGroup group) {
            group.RemoveItem(item);
        } else if (item.l is CMakeTargetItem target) {
            result = this.c2.u(target.Target, item, null);
        } else {
            throw new System.NotSupportedException("Don't know how to delete a source file from " + item.l);
        } //if
        return result;
    }
    public void RaiseDebugLaunch(CMakeServerClient.Message.Reply.CodeModel.Target target, r3 mode, bool install = false)
    {
        // The handler is read once into a local, so an unsubscribe between the null check and the
        // call cannot turn it null.
        System.EventHandler<bk> handler = this.LaunchRequested;
        if (handler == null) {
            return;
        }
        // The target goes into b, the mode into the base bk field a through the cast, and the
        // install flag into LaunchArguments' own a. CreateBuildInfo later reads the target's
        // buildDirectory and this install flag back.
        LaunchArguments args = new LaunchArguments { b = target };
        ((bk)args).a = mode;
        args.a = install;
        handler(this, args);
    }
    public bool HasOwner(TreeFileItem item)
    {
        // RenameFile and DeleteFile throw NotSupportedException for items without an owner l.
        return item.l != null;
    }
    /// <summary>
    /// The CMake build section is required, otherwise construction throws. The tree starts as a pi2
    /// placeholder in state LinkMode.d. Nothing is loaded until SetActiveConfiguration supplies a
    /// configuration, because Load returns while d5 is null.
    /// </summary>
    public CMakeProject(ProjectHost icons, VisualGDB.VisualGDBProjectSettings2 settings) : base(settings)
    {
        h1 = typeof(CommandId);
        this.m2 = icons;
        this.x1 = new ProjectTree(this);
        this.c2 = new zx(this);
        this.b1 = this.ayy.Build as CMakeBuildSubsystemSettings;
        if (this.b1 == null) {
            throw new System.Exception(string.Format("{0} is not a CMake-based project", this.ayy.SavedFileName));
        } //if
        this.z5 = ExtensionHost.w.d?.i1(Activity.a, true);
        this.TargetTree = new pi2(this);
        // A missing project mode section or an empty GUID gets a new GUID. The settings file is
        // saved right away, so the same GUID is read back on every later load.
        if ((this.b1.ProjectModeSettings?.ProjectGUID ?? default(System.Guid)) == default(System.Guid)) {
            if (this.b1.ProjectModeSettings == null)
                this.b1.ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings();
            this.b1.ProjectModeSettings.ProjectGUID = System.Guid.NewGuid();
            this.ayy.SaveOrThrow();
        } //if
        this.ProjectGuid = this.b1.ProjectModeSettings.ProjectGUID;
        this.ItemSettings = this.b1.ProjectModeSettings.ProjectItemSettings;
        // Per-target settings are keyed by TargetID, with a null ID mapped to the empty string.
        // SaveProjectSettings writes the values back.
        this.z3 = this.b1.ProjectModeSettings.TargetSpecificSettings.ToOverridingDictionary(x => x.TargetID ?? "", null);
        this.Configurations = this.CreateConfigurations();
        this.z5?.k(string.Format("Loaded {0}. Waiting for VS to set the active configuration...", this.ayy.SavedFileName));
        // With no code model yet, this takes the placeholder branch of UpdateState and raises
        // TargetsChanged with null.
        this.UpdateState(LinkMode.d);
    }
    protected virtual IFileSource[] CreateConfigurations()
    {
        // Four fixed configurations; only Debug gets true as the third constructor argument.
        return new ua[] { new ua(this, "Debug", true), new ua(this, "Release", false), new ua(this, "RelWithDebInfo", false), new ua(this, "MinSizeRel", false) };
    }
    public void SetExtraFiles(SettingsFileList files)
    {
        // Replaces the whole list and flags the settings through f2; ResolveExtraFiles and
        // FillDebugInfo read it from there.
        this.b1.ProjectModeSettings.ExtraFiles = files.b.ToArray();
        base.f2();
    }
    public virtual IEnumerable<BuildTarget> GetFileList()
    {
        // Reads CodeModelReply.c, so it needs a model to be present. The second entry lists the
        // extra files relative to the settings file directory.
        return new BuildTarget[] { this.CodeModelReply.c, new SettingsFileList(Path.GetDirectoryName(this.ayy.SavedFileName), this.b1.ProjectModeSettings.ExtraFiles) };
    }
    public static void ShowCMakeVersionWarning()
    {
        // Always ends by throwing OperationCanceledException, whether or not the user asks for
        // instructions, so the caller's operation is abandoned.
        if (MessageBoxService.j("Your CMake version does not report source locations for target-related statements. Many editing and navigation functions will not work. Do you want to see instructions on fixing this?", new object[0])) {
            y9.b(y9.a.j);
        } //if
        throw new System.OperationCanceledException();
    }
    public void SetActiveTarget(CMakeTargetItem target)
    {
        // s1 is cleared on the previous target and set on the new one. The safe name becomes
        // MainCMakeTarget, which IsMainTarget later matches when UpdateState picks the active
        // target.
        if (this.a5 != null) {
            this.a5.s1 = false;
        } //if
        this.a5 = target;
        this.b1.MainCMakeTarget = CMakeTargetItem.SafeTargetName(target?.Target);
        target.s1 = true;
        base.f2();
    }
    public PropertyItem[] GetPropertyPages()
    {
        // A Solution Explorer page is always present; the deployment page is appended only when
        // IsRemote.
        var pages = new PropertyItem[] { new PropertyItem { a = m2.b.i, b = new SolutionExplorerPropertyWrapper(this) } };
        if (this.IsRemote)
            return pages.AppendSlow(new PropertyItem { a = m2.b.bhj, b = new DeploymentSettingsWrapper(this) }).ToArray();
        return pages;
    }
    /// <summary>
    /// Accepts only ua configurations. ReconfigureFromBuild is passed so the build can reach the
    /// CMake server. The build directory and install flag are taken from LaunchArguments when the
    /// request came from RaiseDebugLaunch; otherwise they are null and false.
    /// </summary>
    protected override IDELevelProjectInfoForBuilding CreateBuildInfo(IFileSource configuration, bk args)
    {
        ua config = configuration as ua;
        if (config == null) {
            throw new System.Exception("Invalid CMake configuration object");
        } //if
        IDELevelProjectInfoForBuilding info = new IDELevelProjectInfoForBuilding();
        this.FillProjectInfo(info, config);
        info.CMakeInfo.ReconfigureProjectCallback = this.ReconfigureFromBuild;
        info.CMakeInfo.BuildDirectoryOverride = (args as LaunchArguments)?.b?.buildDirectory;
        info.CMakeInfo.Install = (args as LaunchArguments)?.a ?? false;
        return info;
    }
    protected override void StartBuildWatch()
    {
        // The client's c1() runs first. In the failed state, a Load is queued through
        // ExtensionHost.w1, so each build attempt retries loading.
        this.u4?.c1();
        if (this.w1 == LinkMode.b) {
            ExtensionHost.w1(this.ReloadAfterFailure, false);
        } //if
    }
    /// <summary>
    /// Reports up to date only when the option is on and a client exists in state LinkMode.a.
    /// u4.l(300) and u4.i must both be true. When ayz.u2 is true, every known file from j4() must
    /// also still exist with its recorded last-write time. Any exception during that check counts
    /// as out of date.
    /// </summary>
    public bool IsUpToDate(bool rebuild, IFileSource configuration)
    {
        if (!this.b1.ProjectModeSettings.ProjectItemSettings.UseCMakeUpToDateCheck)
            return false;

        ek server = this.u4;
        if (server == null || this.w1 != LinkMode.a)
            return false;
        if (!server.l(300))
            return false;
        if (!server.i)
            return false;
        ju context = this.ayz;
        if (context?.u2 == true) {
            try {
                var sources = context.j4();
                foreach (var file in sources.KnownFiles) {
                    // A file that vanished, or whose timestamp differs even by a second, makes the
                    // build proceed.
                    if (!File.Exists(file.Key) || file.Value.LastWriteTime != File.GetLastWriteTime(file.Key))
                        return false;
                }
            }
            catch {
                return false;
            }
        }
        return true;
    }
    public IChildItem TargetTree
    {
        get
        {
            return this.b4;
        }
        private set
        {
            this.b4 = value;
        }
    }

    /// <summary>
    /// Non-ua objects and the already active configuration are ignored, so repeated notifications
    /// do not restart CMake. The first accepted call triggers the first real Load.
    /// </summary>
    public void SetActiveConfiguration(IFileSource configuration)
    {
        if (!(configuration is ua config)) {
            return;
        } //if
        if (this.d5 == configuration) {
            return;
        } //if
        this.z5?.k($"{this.ayy?.SavedFileName}: active configuration changed to {config.j}");
        this.d5 = config;
        this.Load(false, false);
    }
    /// <summary>
    /// Copies the configuration name and platform and creates a fresh CMakeInfo whose
    /// CurrentConfiguration uses the configured name case. When a target is active, its output path
    /// k.i is exposed under the variable name held in j5. A null configuration leaves info
    /// untouched.
    /// </summary>
    protected void FillProjectInfo(IDELevelProjectInfoForBuilding info, ua config)
    {
        if (config == null) {
            return;
        } //if
        info.ConfigurationNameOverride = config.j;
        info.ExplicitPlatformName = config.k;
        info.CMakeInfo = new CMakeSpecificIDEInfo {
            CurrentConfiguration = config.i(this.b1.ProjectModeSettings.ConfigurationNameCase)
        };
        if (this.a5 != null) {
            Dictionary<string, string> variables = new Dictionary<string, string> {
                [j5] = this.a5?.k.i
            };
            info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(variables);
        } //if
    }
    public CMakeTargetItem[] Targets
    {
        get
        {
            // Recomputed from the tree on each access, so loops that read it repeatedly walk the
            // tree each time.
            return EnumerateTargets(this.TargetTree).ToArray();
        }
    }
    public CMakeBuildSubsystemSettings.CMakeProjectModeSettings ProjectModeSettings
    {
        get
        {
            return this.b1.ProjectModeSettings;
        }
    }
    public TreeFileItem[] Items
    {
        get
        {
            // Items of the first CMakeFilesGroup directly under the tree root, or an empty array
            // when there is none.
            return this.TargetTree.b.OfType<CMakeFilesGroup>().FirstOrDefault()?.GetItems() ?? new TreeFileItem[0];
        }
    }
    /// <summary>
    /// Builds debugging info for startupTarget: project info, natvis paths, and the target path,
    /// arguments and working-directory variables. When the project is remote or library paths are
    /// requested, it collects the targets reachable from the startup target. Each included target
    /// then becomes a deployment artifact (remote) or a library path entry (local). Throws when no
    /// startup target is given.
    /// </summary>
    protected virtual void FillDebugInfo(IDELevelProjectInfoForDebugging info, ua config, CMakeTargetItem startupTarget)
    {
        this.FillProjectInfo(info, config);
        string projectDir = Path.GetDirectoryName(this.ayy.SavedFileName);
        // Every extra file is passed, not only .natvis ones; the result is null when no extra
        // files are stored.
        info.AllNatvisFiles = this.b1.ProjectModeSettings.ExtraFiles?.Select(x => Path.Combine(projectDir, x)).ToArray();
        if (startupTarget == null) {
            throw new System.Exception(string.Format("No startup target defined for {0}. Please select a startup target via {1} Project Properties", this.ayy.SavedFileName, "VisualKernel"));
        } //if
        var startupSettings = this.z3.GetOrDefault(startupTarget.DisplayName);
        // Default working directory, derived by PathHelper.GetExtension from the target output
        // path k.i. It becomes $(DeployDir) when the startup target is deployed.
        string workingDir = PathHelper.GetExtension(startupTarget.k.i);
        if (this.IsRemote || this.b1.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts) {
            HashSet<CMakeServerClient.Message.Reply.CodeModel.Target> referenced = new HashSet<CMakeServerClient.Message.Reply.CodeModel.Target> {
                startupTarget.Target
            };
            int count;
            // Transitive closure by repeated passes. For app→libA→libB: pass one gives {app,
            // libA}, pass two adds libB, and pass three adds nothing and ends. ToArray snapshots
            // the set so it can grow while being read, and the HashSet ignores repeats and cycles,
            // so the loop always ends.
            do {
                count = referenced.Count;
                foreach (var target in referenced.ToArray())
                    foreach (var reference in (target.ParsedReferences?.References).EnsureNotNull())
                        if (reference.RelatedTarget != null)
                            referenced.Add(reference.RelatedTarget);
            } while (referenced.Count != count);
            if (this.IsRemote) {
                info.FirstDependentArtifactIsPrimaryTarget = true;
                // Fallback order for the deployment directory: the project setting, then
                // ayz.o1.j2, then "/tmp".
                info.DeploymentDirectory = this.b1.ProjectModeSettings.DeploymentDirectory ?? this.ayz?.o1?.j2 ?? "/tmp";
            }
            List<string> libraryPaths = new List<string>();
            foreach (var target in this.Targets) {
                var targetSettings = this.z3.GetOrDefault(target.DisplayName);
                // Targets marked DeployIfNotSpecificallyReferenced are included even when nothing
                // reachable from the startup target references them.
                if (targetSettings.Deployment.DeployIfNotSpecificallyReferenced || referenced.Contains(target.Target)) {
                    if (this.IsRemote) {
                        // The deployment path defaults to "$(DeployDir)/%(FileName)". For example,
                        // k.g "libfoo.so" gives "$(DeployDir)/libfoo.so".
                        DependentArtifact artifact = new DependentArtifact {
                            BuildHost = this.ayz.n4,
                            DeploymentHost = this.ayz.g,
                            DeploymentCondition = targetSettings.Deployment.Mode,
                            BuildPath = target.k.i,
                            DeploymentPath = (targetSettings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", target.k.g)
                        };
                        // The startup artifact is inserted at index 0, matching
                        // FirstDependentArtifactIsPrimaryTarget, and stays out of the library
                        // paths. Other artifacts are appended and their deployment paths join the
                        // library path list.
                        if (target == startupTarget) {
                            info.DependentArtifacts.Insert(0, artifact);
                            workingDir = "$(DeployDir)";
                        } else {
                            libraryPaths.Add(artifact.DeploymentPath);
                            info.DependentArtifacts.Add(artifact);
                        } //if

                        if (!targetSettings.Deployment.DoNotDeployVersionedBinaries) {
                            // Each guessed versioned path gets a clone with the same hosts and
                            // condition. Its deployment file name comes from that path, so the
                            // versioned files land next to the main binary.
                            if ((target.Target.OtherPathsGuessedFromReferences?.Count ?? 0) > 0) {
                                foreach (var otherPath in target.Target.OtherPathsGuessedFromReferences) {
                                    var copy = artifact.Clone();
                                    copy.BuildPath = otherPath;
                                    copy.DeploymentPath = (targetSettings.Deployment.Path ?? "$(DeployDir)/%(FileName)").Replace("%(FileName)", PathHelper.GetFileName(otherPath));
                                    info.DependentArtifacts.Add(copy);
                                } //for
                            } //if
                        } //if
                    } else if (target != startupTarget) {
                        // Locally, every included non-startup target contributes its build output
                        // directory path k.i.
                        libraryPaths.Add(target.k.i);
                    } //if
                } //if
            } //for
            if (this.b1.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts)
                info.ExtraLibrariesForLDLibraryPath = libraryPaths.ToArray();
        } //if
        // A working directory set by the user wins; the computed one is written into the startup
        // target's settings only when none is set.
        if (startupSettings.Debug.WorkingDirectory.IsNullOrEmpty()) {
            startupSettings.Debug.WorkingDirectory = workingDir;
        } //if

        // These replace the variables set by FillProjectInfo. StartDebugSession compares the
        // launch settings against exactly these names: the one in j5, SelectedCMakeTargetArgs and
        // the one in s4.
        Dictionary<string, string> properties = new Dictionary<string, string> {
            [j5] = startupTarget.k.i,
            ["SelectedCMakeTargetArgs"] = startupSettings.Debug.Arguments,
            [s4] = startupSettings.Debug.WorkingDirectory
        };
        info.ExtraProjectVariables = PropertyDictionary.MakePropertyDictionary(properties);
    }

    /// <summary>
    /// Restarts the CMake integration for the active configuration. It disposes the old client and
    /// context, builds a new context, may resolve and save a toolchain ID, creates the binary
    /// directory and shows any cached model. It then starts a new server client with directories,
    /// -D definitions, generator and executor. Any exception stores t and switches to the failed
    /// state. Does nothing while no configuration is active.
    /// </summary>
    public void Load(bool deleteCache, bool isRetry = false)
    {
        try {
            ua config = this.d5;
            if (config == null) {
                return;
            } //if
            if (this.u4 != null) {
                // The handler is removed before disposal, so a late reply from the old client is
                // not applied; OnCodeModelReceived also drops replies whose sender is not u4.
                this.u4.f1 -= this.OnCodeModelReceived;
                this.u4.Dispose();
                this.u4 = null;
            } //if
            this.z5?.l();
            IDELevelProjectInfoForBuilding info = new IDELevelProjectInfoForBuilding();
            this.FillProjectInfo(info, config);
            this.ayz?.Dispose();
            this.ayz = new ju(this.ayy, ExtensionHost.w.f, null, ju.k1.f, ur.e, info);
            var buildSettings = this.ayy.Build as BuildSubsystemSettingsWithToolchain;
            // A toolchain without an ID gets one resolved from the host and the toolchain, and
            // b1() is called. The context is then recreated, with ur.b instead of ur.e.
            if (buildSettings?.Toolchain != null && buildSettings.ToolchainID.ID == null) {
                buildSettings.ToolchainID = ExtensionHost.m1.o1.y(this.ayz.n4, buildSettings.Toolchain, this.ayz.l3);
                this.b1();
                this.ayz = new ju(this.ayy, ExtensionHost.w.f, null, ju.k1.f, ur.b, info);
            }
            // When w4 is null but an ID is set, a key is resolved again. A different key is stored
            // and b1() is called; the context is recreated in both cases.
            if (this.ayz.w4 == null && this.ayz.r1.ID != null) {
                ju context = this.ayz;
                BSPEngine.ToolchainKey toolchain = ExtensionHost.m1.o1.x(context.r1, context.n4, context.l3, null, null);
                if (!toolchain.Equals(context.r1)) {
                    buildSettings.ToolchainID = toolchain;
                    this.b1();
                    context.d3<c82>()?.v(toolchain);
                }
                this.ayz = new ju(this.ayy, ExtensionHost.w.f, null, ju.k1.f, ur.b, info);
            }
            this.g();
            // The binary directory defaults to x5 when unset. It is expanded through h1.w,
            // combined with ayz.w (or the dx base) and created locally, so StoreCodeModelFile has
            // somewhere to write.
            string binaryDir = this.ayz.h1.w(this.b1.BinaryDirectory ?? x5);
            this.b6 = Path.Combine(this.ayz.w ?? ((dx)this.ayz).b, binaryDir);
            Directory.CreateDirectory(this.b6);

            // A cached model replaces the current one only when it is found, so the previous tree
            // stays visible while CMake runs. UpdateState(LinkMode.d) then shows it.
            this.CodeModelReply = this.LoadCachedCodeModel(this.b6) ?? this.CodeModelReply;
            qk1.m layout = this.ayz.q1<qk1>().j(this.ayz, true);
            this.UpdateState(LinkMode.d);
            // The cache directory layout.g is deleted through ayz.a before the server starts, so
            // it configures from scratch.
            if (deleteCache) {
                this.z5?.k(string.Format("Deleting {0}...", layout.g));
                this.ayz.a.n(layout.g);
            } //if
            // Only -D definitions pass to the server. The command arguments are expanded, split by
            // jl.b, filtered, parsed and joined with layout.e; "-G Ninja -DFOO=1" keeps just
            // -DFOO=1. The generator falls back to the default CMake generator when unset.
            ek.k parameters = new ek.k {
                c = layout.a,
                d = layout.g,
                b = jl.b(this.ayz.h1.w(this.b1.CMakeCommand.Arguments)).Where(x => x.StartsWith("-D")).Select(x => qk1.m.i.c(x)).Concat(layout.e).Select(x => x.b(false)).ToArray(),
                a = this.b1.CMakeMakefileType ?? ExtensionHost.w.j.Common.Tools.DefaultCMakeGenerator
            };
            // When u2 is false the directories are local, so they are made absolute with
            // Path.GetFullPath.
            if (!this.ayz.u2) {
                parameters.c = Path.GetFullPath(parameters.c);
                parameters.d = Path.GetFullPath(parameters.d);
            }

            // Stored for ProjectFile and for rewriting relative include directories in
            // UpdateIncludeDirectories.
            this.m5 = parameters.c;
            ModifiedEnvirionment environment = this.b1.CMakeCommand.Environment?.Clone() ?? new ModifiedEnvirionment();
            // The command's environment is copied before merging the toolchain environment, so the
            // stored settings object is not changed.
            environment = ModifiedEnvirionment.Merge(this.ayz?.w4?.ComputedToolchain?.Environment, environment, true);
            z32 executor;
            // Executor choice: zi2 with the expanded command through ayz.a when u2 is true, e3
            // running "cmake" from a Cygwin toolchain location, otherwise hg.
            if (this.ayz.u2) {
                executor = new zi2(this.ayz.a, this.ayz.h1.w(this.b1.CMakeCommand.Command), environment);
            } else if (this.ayz.e3()?.IsCygwin ?? false) {
                executor = new e3(this.ayz.e3().Location, "cmake", environment);
            } else {
                executor = new hg(ExtensionHost.b(true, false), environment);
            }
            // e1 is the inverse of AutoRefreshProject.
            this.u4 = new ek(executor, parameters) {
                e1 = !this.ItemSettings.AutoRefreshProject
            };
            ((CMakeServerClient)this.u4).w += this.LogLine;
            // Server output lines are parsed with the CMake build-message expression and marked
            // through e.c.
            var messageRegex = VisualGDB.Backend.RegularExpressionCollection.Instance.BuildMessages.CMakeMessage.Regex;
            ((CMakeServerClient)this.u4).e1 += (sender, e) => { e.a = zr.d(messageRegex, this.ayz, e.b); e.c = true; };
            this.u4.n1 += this.OnFileChanged;
            this.u4.j1 += this.OnServerEvent;
            this.u4.b1 += (sender, status) => ExtensionHost.w1(() => {
                // Status updates run through ExtensionHost.w1. An active status with text shows
                // "CMake: " plus the text and its two numbers; anything else clears it with null
                // and zeros.
                if (!status.b && !string.IsNullOrEmpty(status.a)) {
                    ExtensionHost.w.d?.t("CMake: " + status.a, status.c, status.d);
                    return;
                }
                ExtensionHost.w.d?.t(null, 0, 0);
            }, false);
            ((CMakeServerClient)this.u4).f1 += (server, error, recover) => {
                // Every error is logged. With recover set, a server below 3.8 (or with d1 set)
                // triggers a one-time prompt guarded by v when ayz.u2 is true. A background retry
                // then uploads sources and reloads with isRetry true, so a second error in that
                // load goes straight to the failed state, which limits retries to one.
                this.z5?.k(error.Message);
                if (recover) {
                    if (server.t != null) {
                        if (om1.a(server.t, "3.8") < 0 || server.d1) {
                            if (!this.v) {
                                if (this.ayz?.u2 ?? false) {
                                    string version = server.t;
                                    this.v = true;
                                    ExtensionHost.w1(() => {
                                        if (MessageBoxService.j(string.Format("Looks like you are using an old CMake build ({0}) that does not support CMake Server Mode. The Advanced CMake Project Subsystem requires requires at least CMake 3.8 (3.10+ is recommended for 2-way synchronization). Show more details?", version), new object[0])) {
                                            y9.b(y9.a.j);
                                        }
                                    }, false);
                                }
                            }
                        }
                    }
                    // The upload runs on its own thread; both outcomes return to ExtensionHost.w1
                    // as ReloadFull or SetFailedState.
                    new System.Threading.Thread(() => {
                        try {
                            if (!isRetry && this.UploadSourcesForServer()) {
                                ExtensionHost.w1(this.ReloadFull, false);
                            } else {
                                this.t = error;
                                ExtensionHost.w1(this.SetFailedState, false);
                            }
                        }
                        catch (System.Exception retryError) {
                            this.t = retryError;
                            ExtensionHost.w1(this.SetFailedState, false);
                        }
                    }).Start();
                }
            };
            // Subscribed before y1() starts the client, so the first reply cannot be missed.
            this.u4.f1 += this.OnCodeModelReceived;
            this.u4.y1();
        }
        catch (System.Exception ex) {
            this.t = ex;
            this.UpdateState(LinkMode.b);
        } //try-catch
    }
    void OnServerEvent(object sender, System.EventArgs e)
    {
    }
    /// <summary>
    /// Returns false without uploading when ayz.u2 is not true. Otherwise qq uploads using the
    /// active configuration, with output forwarded through OutputSink, and true is returned after
    /// the helper is disposed.
    /// </summary>
    bool UploadSourcesForServer()
    {
        ju context = this.ayz;
        if (context?.u2 != true)
            return false;
        this.z5?.k("Uploading sources to the build machine to initialize CMake Server...");
        IDELevelProjectInfoForBuilding info = new IDELevelProjectInfoForBuilding();
        this.FillProjectInfo(info, this.ActiveConfiguration);
        using (qq helper = new qq(this.ayy, ExtensionHost.w.f, info, new OutputSink(this))) {
            bool cancel;
            helper.h.a_2(false, out cancel);
        }

        return true;
    }
    void LogLine(string line)
    {
        this.z5?.k(line);
    }

    /// <summary>
    /// Only events named "fileChange" that carry a path are written out; everything else is
    /// ignored.
    /// </summary>
    void OnFileChanged(object sender, nm.d e)
    {
        if (e != null) {
            if (e.b?.path != null) {
                if (e.b?.name == "fileChange") {
                    this.z5?.k($"{e.b.path} has changed");
                } //if
            } //if
        } //if
    }
    /// <summary>
    /// Reads the three files written by StoreCodeModelFile. The code model is required, while the
    /// build files and cache may be absent and stay null. Any read or parse error is logged and
    /// treated as no cache.
    /// </summary>
    ek.r LoadCachedCodeModel(string directory)
    {
        try {
            var codeModelFile = Path.Combine(directory, "CodeModel.json");
            var buildFilesFile = Path.Combine(directory, "BuildFiles.json");
            var cacheFile = Path.Combine(directory, "Cache.json");
            CMakeServerClient.Message.Reply.CodeModel codeModel = null;
            CMakeServerClient.Message.Reply.BuildFiles buildFiles = null;
            CMakeServerClient.Message.Reply.Cache cache = null;

            if (File.Exists(codeModelFile)) {
                codeModel = @if.c(typeof(CMakeServerClient.Message.Reply.CodeModel), r31.c(File.ReadAllText(codeModelFile))) as CMakeServerClient.Message.Reply.CodeModel;
            } //if
            if (File.Exists(buildFilesFile)) {
                buildFiles = @if.c(typeof(CMakeServerClient.Message.Reply.BuildFiles), r31.c(File.ReadAllText(buildFilesFile))) as CMakeServerClient.Message.Reply.BuildFiles;
            } //if
            if (File.Exists(cacheFile)) {
                cache = @if.c(typeof(CMakeServerClient.Message.Reply.Cache), r31.c(File.ReadAllText(cacheFile))) as CMakeServerClient.Message.Reply.Cache;
            } //if
            if (codeModel != null) {
                return new ek.r(codeModel, buildFiles, cache);
            } //if
            return null;
        }
        catch (System.Exception ex) {
            zq1.y.k(ex, "Failed to load cached code model");
            return null;
        } //try-catch
    }
    /// <summary>
    /// A parameterless method group so it can be queued through ExtensionHost.w1.
    /// </summary>
    void SetFailedState()
    {
        this.UpdateState(LinkMode.b);
    }
    /// <summary>
    /// u4 becomes null, so a reply still in flight from the disposed client fails the sender check
    /// in OnCodeModelReceived.
    /// </summary>
    public void Unload()
    {
        if (this.u4 != null) {
            this.u4.Dispose();
            this.u4 = null;
        } //if
        this.UpdateState(LinkMode.b);
    }
    /// <summary>
    /// Applied through ExtensionHost.w1. Replies from any client other than the current u4 are
    /// dropped, which covers clients replaced by Load or cleared by Unload. Writing the JSON cache
    /// is best effort: a failure is logged and the reply is still applied. c2.u1() runs before
    /// UpdateState(LinkMode.a).
    /// </summary>
    void OnCodeModelReceived(object sender, ek.r reply)
    {
        ExtensionHost.w1(() =>
                {
                    try {
                        if (sender != this.u4) {
                            return;
                        } //if
                        try {
                            this.StoreCodeModelFile("CodeModel.json", reply.b?.OriginalText);
                            this.StoreCodeModelFile("BuildFiles.json", reply.c?.OriginalText);
                            this.StoreCodeModelFile("Cache.json", reply.a?.OriginalText);
                        }
                        catch (System.Exception storeError) {
                            zq1.y.k(storeError, "Failed to store CMake code model");
                        }
                        this.CodeModelReply = reply;
                        this.c2.u1();
                        this.UpdateState(LinkMode.a);
                    }
                    catch (System.Exception ex) {
                        this.t = ex;
                        this.UpdateState(LinkMode.b);
                    } //try-catch
                }, false);
    }
    /// <summary>
    /// Null contents delete the stale file, so the next LoadCachedCodeModel does not combine parts
    /// from different runs.
    /// </summary>
    void StoreCodeModelFile(string fileName, string contents)
    {
        string path = Path.Combine(this.b6, fileName);
        if (contents == null) {
            if (File.Exists(path)) {
                File.Delete(path);
            } //if
        } else {
            File.WriteAllText(path, contents);
        } //if
    }
    /// <summary>
    /// Disposal order: client, g2, context, then z5 last, after the final message has been written.
    /// </summary>
    public void Dispose()
    {
        this.z5?.k($"Shutting down CMake project for {this.ayy.SavedFileName}...");
        this.u4?.Dispose();
        this.g2?.Dispose();
        this.ayz?.Dispose();
        this.z5?.Dispose();
    }

    public bool IsReadOnly() => false;

    public void OnSaveSettings(string path)
    {
    }
    /// <summary>
    /// The in-memory item settings and per-target settings are copied back into the build settings
    /// before q1 writes them.
    /// </summary>
    void IProjectFeature.SaveProjectSettings(string a, bool b)
    {
        this.b1.ProjectModeSettings.ProjectItemSettings = this.ItemSettings;
        this.b1.ProjectModeSettings.TargetSpecificSettings = this.z3.Values.ToArray();
        this.q1(a, b);
    }
    public bool IsConfigurationOf(IFileSource configuration)
    {
        return configuration is ua;
    }
    public ua ActiveConfiguration { get { return this.d5; } }

    /// <summary>
    /// Always opened with flag false and no explicit target, so the active target a5 is used.
    /// </summary>
    public void SetConfiguration(IFileSource configuration, bool startDebugging)
    {
        this.StartDebugSession(configuration, startDebugging, false, null);
    }
    public IDELevelProjectInfoForDebugging GetDebugInfo()
    {
        var info = new IDELevelProjectInfoForDebugging();
        // Uses the active target; FillDebugInfo throws when there is none.
        this.FillDebugInfo(info, this.ActiveConfiguration, this.a5);
        return info;
    }
    /// <summary>
    /// Clears base.i after calling b1(). It prepares debug info for the given or active target,
    /// then offers to point the launch settings at the variables FillDebugInfo defines. With
    /// startDebugging, an xh1 session runs on a new thread; otherwise the options go to
    /// ExtensionHost.w.d.o2 with flag. A non-ua configuration becomes null, which FillProjectInfo
    /// skips.
    /// </summary>
    internal void StartDebugSession(IFileSource configuration, bool startDebugging, bool flag, CMakeTargetItem target)
    {
        ua config = configuration as ua;
        var debugInfo = new IDELevelProjectInfoForDebugging();
        if (base.i) {
            this.b1();
            base.i = false;
        }

        this.PrepareDebugInfo(target, config, debugInfo);

        if (this.ayy.Debug is DirectDebugSubsystemSettingsBase debugSettings) {
            var launch = debugSettings.LaunchGDBSettings as GDBLaunchParametersWithMainEXE;
            // The prompt appears only for a fixed program path other than $(TargetPath) or the j5
            // variable, and never for Python launch settings.
            if (launch != null && launch.DebuggedProgram != null && launch.DebuggedProgram != "$(TargetPath)" && launch.DebuggedProgram != $"$({j5})" && !(launch is GDBLaunchParametersPython) && MessageBoxService.r("The project debug settings are not configured to debug the startup or selected target. Do you want to fix the debug settings?", new object[0])) {
                launch.DebuggedProgram = "$(TargetPath)";
                this.b1();
            } //if
            if (debugSettings.LaunchGDBSettings is GDBLaunchParametersNewInstance newInstance) {
                if (newInstance.WorkingDirectory != $"$({s4})" || newInstance.ProgramArguments != "$(SelectedCMakeTargetArgs)") {
                    if (MessageBoxService.r("The project debug settings are not configured to inherit the per-target working directory/program arguments specified via VS Properties. Do you want to fix the debug settings?", new object[0])) {
                        newInstance.WorkingDirectory = $"$({s4})";
                        newInstance.ProgramArguments = "$(SelectedCMakeTargetArgs)";
                        base.f2();
                        this.b1();
                    } //if
                } //if
            } //if
        } //if

        var options = new VisualGDB.GDBSessionLaunchOptions {
            MainSettingsFile = new VisualGDB.ProjectSettingsFileInfo(this.ayy.SavedFileName),
            ProjectInfo = debugInfo
        };
        if (startDebugging) {
            new System.Threading.Thread(() => {
                // Until the session exists, failure windows get a null state. Once created, the
                // factory is replaced so the window receives the session's state m.
                System.Func<System.Exception, VisualGDB.GUI.WPF.DebuggingFailedWindow> createFailureWindow = error => new VisualGDB.GUI.WPF.DebuggingFailedWindow(error, null);
                try {
                    using (xh1 session = new xh1(this.ayy, ExtensionHost.w.f, options, null, true)) {
                        var state = session.m;
                        createFailureWindow = error => new VisualGDB.GUI.WPF.DebuggingFailedWindow(error, state);
                        p2 listener = new p2();
                        state.b = listener;
                        session.q(listener);
                    }
                }
                catch (System.Exception ex) {
                    ExtensionHost.w1(() => {
                        MessageBoxService.l(ex);
                        if (!(ex is System.OperationCanceledException)) {
                            createFailureWindow(ex).ShowDialog();
                        }
                    }, false);
                }
            }).Start();
            return;
        } //if
        ExtensionHost.w.d.o2(options, flag);
    }
    /// <summary>
    /// Uses the explicit target, else a5. Only for Python launch settings does it fall back to the
    /// first enumerated target, and First throws when there is none.
    /// </summary>
    protected virtual void PrepareDebugInfo(CMakeTargetItem target, ua config, IDELevelProjectInfoForDebugging info)
    {
        CMakeTargetItem targetToUse = target ?? this.a5;
        if (targetToUse == null) {
            if ((this.ayy.Debug as DirectDebugSubsystemSettingsBase)?.LaunchGDBSettings is GDBLaunchParametersPython)
                targetToUse = EnumerateTargets(this.TargetTree).First();
        }

        if (targetToUse == null) {
            throw new System.Exception("No startup target defined for CMake project. Please define a startup target by right-clicking on it.");
        } //if
        this.FillDebugInfo(info, config, targetToUse);
    }
    public void OnConfigurationSelected(IFileSource configuration)
    {
    }
    public CMakeBuildSubsystemSettings.CMakeProjectModeSettings.CMakeProjectItemSettings ItemSettings { get { return this.x4; } private set { this.x4 = value; } }
    public override FilePath ProjectFile { get { return this.t(this.m5); } }
    /// <summary>
    /// Sorting happens before the reply is stored. A new IntelliSense provider is built for each
    /// model and handed to aza.q; null is passed when the reply has no code model.
    /// </summary>
    internal ek.r CodeModelReply
    {
        get { return this.p3; }
        set {
            this.SortCodeModel(value?.b);
            this.p3 = value;
            ye1 provider = null;
            if (value?.b != null) {
                provider = new IntelliSenseSourceProvider(this, value.b, this.ayz);
            }
            aza.q(provider);
        }
    }
    /// <summary>
    /// Reorders projects and their targets in place by name, treating null names as empty. Because
    /// this runs only in the CodeModelReply setter, toggling SortTargetsByName affects the next
    /// assigned model.
    /// </summary>
    void SortCodeModel(CMakeServerClient.Message.Reply.CodeModel model)
    {
        if (model?.configurations == null) {
            return;
        } //if
        foreach (var configuration in model.configurations) {
            if (configuration.projects != null && this.ItemSettings.SortTargetsByName) {
                configuration.projects = configuration.projects.OrderBy(x => x.name ?? "").ToArray();
                foreach (var project in configuration.projects) {
                    if (project.targets != null) {
                        project.targets = project.targets.OrderBy(x => x.name ?? "").ToArray();
                    } //if
                } //for
            } //if
        } //for
    }

    public oj1 GetOutputWindow(bool create = true)
    {
        return ExtensionHost.w.d?.i1(Activity.a, create);
    }
    public override string ActiveConfigurationName { get { return this.d5?.j; } }
    public bool IsRemote { get { return this.ayz?.v3 ?? false; } }
    public RemoteHostSettings RemoteHost { get { return this.ayz.n4; } }
    public yu1[] CacheVariables
    {
        get
        {
            // Null when there is no cache reply; entries with a null key are left out.
            CMakeServerClient.Message.Reply.Cache cache = this.p3?.a;
            if (cache?.cache == null) {
                return null;
            } //if
            return cache.cache.Select(x => new yu1 { a = x.key, b = x.value }).Where(x => x.a != null).ToArray();
        }
    }
    public override SccInformation SourceControl
    {
        get
        {
            return this.ProjectModeSettings.SourceControl;
        }
        set
        {
            // Writes through to the project mode settings and flags them through f2.
            this.ProjectModeSettings.SourceControl = value;
            base.f2();
        }
    }
    public System.Type SettingsType
    {
        get
        {
            return null;
        }
    }
    ITargetWriter<CMakeServerClient.Message.Reply.CodeModel.Target> ITargetAdapter<CMakeServerClient.Message.Reply.CodeModel.Target>.Handler { get { return this.c2; } }

    /// <summary>
    /// Built from the property-editing info, which reflects the active configuration.
    /// </summary>
    public override SettingsUpdater CreateProjectHandle()
    {
        return new SettingsUpdater(base.k2, null, this.GetPropertyEditingInfo(), false, null, ur.e);
    }

    /// <summary>
    /// An explicit subdirectory is appended to the target's source directory, and without guessing
    /// that directory is returned. Otherwise the distinct directories of all sources are compared:
    /// one is used directly, several reduce to the shortest if every other starts with it. {"src",
    /// "src/util"} gives src; {"src", "lib"} or any exception gives the source directory. The
    /// prefix test is a plain string comparison.
    /// </summary>
    public string GetSourceDirectory(CMakeServerClient.Message.Reply.CodeModel.Target target, string subdirectory, bool guessFromSources)
    {
        if (!subdirectory.IsNullOrEmpty())
            return target.sourceDirectory + "/" + subdirectory;

        if (!guessFromSources)
            return target.sourceDirectory;

        try {
            var allDirs = target.AllSources.Select(x => PathHelper.GetExtension(PathHelper.c(target.sourceDirectory, x))).Distinct().ToArray();
            if (allDirs.Length == 1)
                return PathHelper.Combine(target.sourceDirectory, allDirs[0]);
            if (allDirs.Length > 1) {
                var sorted = allDirs.OrderBy(x => x.Length).ToArray();
                if (sorted.Skip(1).FirstOrDefault(x => !x.StartsWith(sorted[0])) == null)
                    return PathHelper.Combine(target.sourceDirectory, sorted[0]);
            }
        } catch {
        }
        return target.sourceDirectory;
    }
    bool IsMainTarget(CMakeTargetItem target)
    {
        // Compares SafeTargetName, the same form SetActiveTarget stores in MainCMakeTarget.
        return CMakeTargetItem.SafeTargetName(target.Target) == this.b1.MainCMakeTarget;
    }
    bool ReconfigureFromBuild(ju context)
    {
        // Refuses in the failed state. Otherwise the context goes to u4.u and true is returned,
        // even when no client exists.
        if (this.w1 == LinkMode.b) {
            return false;
        } //if
        this.u4?.u(context);
        return true;
    }

    void ReloadAfterFailure()
    {
        // Normal reload that keeps the one-retry allowance, used from StartBuildWatch.
        this.Load(false, false);
    }

    void ReloadFull()
    {
        // Reload after a successful source upload; isRetry true prevents another upload-and-retry
        // cycle.
        this.Load(false, true);
    }

    private partial class LaunchArguments : bk {
    }

    private partial class ProjectTree : TargetRef {
        public ProjectTree(CMakeProject project)
        {
            this.h = project;
        }
        public object[] j
        {
            get
            {
                // Only executable targets are offered as startup choices.
                return this.h.Targets.Where(x => x.IsExecutable).ToArray();
            }
        }
        public object e
        {
            get
            {
                return this.h.a5;
            }
            set
            {
                // Only CMakeTargetItem values are accepted; anything else throws rather than
                // clearing the selection.
                if (value is CMakeTargetItem target) {
                    this.h.SetActiveTarget(target);
                    return;
                } //if
                throw new System.Exception("Invalid property value");
            }
        }
        public bool c
        {
            get
            {
                return false;
            }
        }
        public bool f_2(object a)
        {
            return false;
        }
    }
    private partial class SolutionExplorerPropertyWrapper : SettingsPageBase {
        [System.ComponentModel.Category("Sorting/Grouping")]
        [PropertyDisplay("Group Sources By Types", "If enabled, sources inside CMake targets will be grouped into virtual filters like 'Source Files' and 'Header Files' according to extensions.")]
        public bool GroupSourcesByTypes {
            get { return this._Settings.GroupSourcesByTypes; }
            set { this._Settings.GroupSourcesByTypes = value; }
        } //GroupSourcesByTypes
        [PropertyDisplay("Group Sources By Paths", "If enabled, sources from multiple directories will be grouped according to their directories.")]
        [System.ComponentModel.Category("Sorting/Grouping")]
        public bool GroupSourcesByPaths {
            get { return this._Settings.GroupSourcesByPaths; }
            set { this._Settings.GroupSourcesByPaths = value; }
        } //GroupSourcesByPaths
        [PropertyDisplay("Group Targets By Paths", "If enabled, targets from multiple directories will be grouped according to their directories.")]
        [System.ComponentModel.Category("Sorting/Grouping")]
        public bool GroupTargetsByPaths {
            get { return this._Settings.GroupTargetsByPaths; }
            set { this._Settings.GroupTargetsByPaths = value; }
        } //GroupTargetsByPaths

        [PropertyDisplay("Sort Targets By Name", "If enabled, targets will be shown in the alphabetic order (regardless of the order reported by CMake)")]
        [System.ComponentModel.Category("Sorting/Grouping")]
        public bool SortTargetsByNames {
            // Backs SortTargetsByName, which SortCodeModel reads when a model is assigned.
            get { return this._Settings.SortTargetsByName; }
            set { this._Settings.SortTargetsByName = value; }
        } //SortTargetsByNames

        [PropertyDisplay("Sort Sources By Name", "If enabled, sources will be shown in the alphabetic order (regardless of the order reported by CMake)")]
        [System.ComponentModel.Category("Sorting/Grouping")]
        public bool SortSourcesByNames {
            get { return this._Settings.SortSourcesByName; }
            set { this._Settings.SortSourcesByName = value; }
        } //SortSourcesByNames

        [PropertyDisplay("Reload Project Automatically", "Automatically reload the project if CMake reports it as outdated.")]
        [System.ComponentModel.Category("Up-to-date Checks")]
        public bool AutoRefreshProject {
            // Read by Load to set the server client's e1 flag.
            get { return this._Settings.AutoRefreshProject; }
            set { this._Settings.AutoRefreshProject = value; }
        } //AutoRefreshProject
        [PropertyDisplay("Rely on CMake up-to-date Check", "If this option is enabled, VisualKernel will query CMake whether the project is up-to-date and will skip the build if it is.")]
        [System.ComponentModel.Category("Up-to-date Checks")]
        public bool UseCMakeUpToDateCheck {
            // Read by IsUpToDate; when false, builds are never skipped.
            get { return this._Settings.UseCMakeUpToDateCheck; }
            set { this._Settings.UseCMakeUpToDateCheck = value; }
        } //UseCMakeUpToDateCheck

        [PropertyDisplay("Hide Redundant Targets", "This option allows hiding CMake targets that are reported multiple types within different projects (this normally happens when one CMake-level project references another one)")]
        [System.ComponentModel.Category("Usability")]
        public CMakeBuildSubsystemSettings.RedundantTargetHideMode RedundantTargetMode {
            // Passed to DiscoverReferencesAndExtraOutputs in UpdateState.
            get { return this._Settings.RedundantTargetMode; }
            set { this._Settings.RedundantTargetMode = value; }
        } //RedundantTargetMode
        /// <summary>
        /// _Settings is taken from the project's ItemSettings, and the snapshot recorded here is
        /// what EndCommit compares against.
        /// </summary>
        public SolutionExplorerPropertyWrapper(CMakeProject project)
        {
            this._Project = project;
            this._Settings = this._Project.ItemSettings;
            this._Original = this.Snapshot();

        }
        private string _Original;
        /// <summary>
        /// Joins all eight option values with "|", for example
        /// "True|False|False|True|False|True|False|&lt;mode&gt;". Any single change alters the
        /// string.
        /// </summary>
        private string Snapshot()
        {
            return string.Join("|", GroupSourcesByTypes, GroupSourcesByPaths, GroupTargetsByPaths, SortTargetsByNames, SortSourcesByNames, AutoRefreshProject, UseCMakeUpToDateCheck, RedundantTargetMode);
        }
        public void BeginCommit()
        {
        }
        public void EndCommit()
        {
            // Nothing happens unless a value differs from the snapshot. Otherwise the settings are
            // assigned back, Refresh redraws the tree, and f2 flags them.
            if (this.Snapshot() == this._Original) {
                return;
            } //if
            this._Project.ItemSettings = _Settings;
            this._Project.Refresh();
            this._Project.f2();
        } //EndCommit
    } //SolutionExplorerPropertyWrapper
    private partial class DeploymentSettingsWrapper : SettingsPageBase {
        public DeploymentSettingsWrapper(CMakeProject project)
        {
            this._Project = project;
            // Both values are copied in, so edits stay local until EndCommit.
            this.DeploymentDirectory = _Project.b1.ProjectModeSettings.DeploymentDirectory;
            this.SetLDLibraryPathFromDependentArtifacts = _Project.b1.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts;

        } //DeploymentSettingsWrapper
        public void BeginCommit()
        {
        } //BeginCommit
        public void EndCommit()
        {
            // Writes back and flags the settings only when either value changed.
            if (this._Project.b1.ProjectModeSettings.DeploymentDirectory == this.DeploymentDirectory && this._Project.b1.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts == this.SetLDLibraryPathFromDependentArtifacts) {
                return;
            } //if
            this._Project.b1.ProjectModeSettings.DeploymentDirectory = this.DeploymentDirectory;
            this._Project.b1.ProjectModeSettings.SetLDLibraryPathFromDependentArtifacts = SetLDLibraryPathFromDependentArtifacts;
            this._Project.f2();
        } //EndCommit
    } //DeploymentSettingsWrapper
    private partial class OutputSink : w9 {
        public OutputSink(CMakeProject project)
        {
            this.a = project;
        }
        /// <summary>
        /// Each line from the upload helper goes to the project's z5. handled stays false, so the
        /// helper still treats the line as unhandled.
        /// </summary>
        public void HandleProjectContextOutputLine(string line, out bool handled)
        {
            this.a.z5?.k(line);
            handled = false;
        }
        public System.Threading.EventWaitHandle TryGetAbortEvent()
        {
            return null;
        }
    } //OutputSink
    private partial class IntelliSenseSourceProvider : ye1 {
        /// <summary>
        /// When the context's u2 is true, a host name is extracted and g is resolved through
        /// bz().j. Any failure there leaves g unset, and e_2 passes it as is.
        /// </summary>
        public IntelliSenseSourceProvider(CMakeProject project, CMakeServerClient.Message.Reply.CodeModel model, ju context)
        {
            this.h = project;
            this.d = model;
            this.c = context;
            if (context?.u2 == true) {
                try {
                    string hostName;
                    if (RemoteHostSettings.ExtractHostName(context.n4, out hostName)) {
                        this.g = new bz().j(hostName, true);
                    }
                }
                catch {
                }
            } //if
        }
        /// <summary>
        /// Marks every source of every target in the model. A file is excluded only when its file
        /// name is listed with true. Each target's overrides are then applied through i.
        /// </summary>
        public void b_2(SourceFileCollection files, Dictionary<string, bool> excludedFiles)
        {
            foreach (var target in this.d?.AllTargets.EnsureNotNull()) {
                if (target.fileGroups != null) {
                    foreach (var group in target.fileGroups) {
                        if (group.sources != null) {
                            foreach (var source in group.sources) {
                                try {
                                    // A source whose path cannot be resolved is skipped silently.
                                    var path = this.h.t(target.sourceDirectory + "/" + source).o;
                                    files[path] = excludedFiles.TryGetValue(PathHelper.GetFileName(path), out var excluded) && excluded;
                                }
                                catch {
                                }
                            }
                        }
                    }
                    this.i(files, target);
                }
            }
        }

        public void f(SourceFileCollection files)
        {
            // Skipped entirely while c2.p is true.
            if (this.h.c2.p)
                return;
            foreach (CMakeServerClient.Message.Reply.CodeModel.Target target in this.d?.AllTargets.EnsureNotNull()) {
                this.i(files, target);
            } //for
        }
        /// <summary>
        /// Applies c2's overrides for a target: each added file is set to true, and each replaced
        /// file is removed, with its replacement added when one is given. No overrides means no
        /// change.
        /// </summary>
        void i(SourceFileCollection files, CMakeServerClient.Message.Reply.CodeModel.Target target)
        {
            var overrides = this.h.c2.h1(target);
            if (overrides == null) {
                return;
            } //if
            foreach (var added in overrides.f) {
                files[this.h.t(target.sourceDirectory + "/" + added).o] = true;
            } //for
            foreach (var replaced in overrides.d) {
                files.Remove(this.h.t(target.sourceDirectory + "/" + replaced.Key).o);
                if (replaced.Value.a != null) {
                    files[this.h.t(target.sourceDirectory + "/" + replaced.Value.a).o] = true;
                } //if
            } //for
        }
        public bool e_2(string path)
        {
            // False without a context; otherwise the check is delegated to y3 with g.
            return this.c?.y3(path, this.g) ?? false;
        }
        /// <summary>
        /// Builds one flags object per file group with sources: defines, include paths marked
        /// system or not, sysroot and compile flags. Each source path, compared case-insensitively,
        /// maps to the flags of the last group listing it. The override pass through f is queued
        /// with ExtensionHost.j instead of running inline.
        /// </summary>
        public CodeModelSetup j(CFLAGSFilters filters, SourceFileCollection files, Dictionary<string, bool> excludedFiles, IntelliSenseSetupProgressObject progress, JalsaVioProfile profile)
        {
            List<yw> groups = new List<yw>();
            Dictionary<string, yw> fileFlags = new Dictionary<string, yw>(System.StringComparer.InvariantCultureIgnoreCase);
            foreach (CMakeServerClient.Message.Reply.CodeModel.Target target in this.d?.AllTargets.EnsureNotNull()) {
                if (target.fileGroups != null) {
                    foreach (CMakeServerClient.Message.Reply.CodeModel.FileGroup group in target.fileGroups) {
                        if (group.sources != null) {
                            // Any language other than exactly "C", including a null language, sets
                            // a to true.
                            yw flags = new yw(filters) {
                                a = group.language != "C"
                            };
                            groups.Add(flags);
                            foreach (string define in group.defines.EnsureNotNull()) {
                                ((y4)flags).g.Add(BSPEngine.PreprocessorMacro.FromAEqualsBForm(define, true));
                            } //for
                            foreach (CMakeServerClient.Message.Reply.CodeModel.IncludePathEntry include in group.includePath.EnsureNotNull()) {
                                ((y4)flags).d.Add(new y4.f { b = PathHelper.i(include.path), blz = include.isSystem ? y4.c.b : y4.c.a });
                            } //for
                            if (!target.sysroot.IsNullOrEmpty()) {
                                flags.h.Add("--sysroot=" + target.sysroot);
                            } //if
                            flags.l(jl.b(group.compileFlags), false);
                            foreach (string source in group.sources) {
                                try {
                                    string path = this.h.t(target.sourceDirectory + "/" + source).o;
                                    fileFlags[path] = flags;
                                    bool excluded = false;
                                    if (files != null) {
                                        // True only when the file name is found and listed as
                                        // excluded; a missing entry leaves excluded false.
                                        files[path] = (excludedFiles?.TryGetValue(PathHelper.GetFileName(path), out excluded) ?? false) & excluded;
                                    } //if
                                }
                                catch {
                                }
                            } //for
                        } //if
                    } //for
                } //if
            } //for
            if (files != null) {
                ExtensionHost.j(() => this.f(files));
            } //if
            return new CodeModelSetup { a = fileFlags, c = groups };
        }
    } //IntelliSenseSourceProvider

    public partial class SettingsFileList : BuildTarget {
        /// <summary>
        /// A null file list becomes empty, so e always yields a list.
        /// </summary>
        public SettingsFileList(string directory, IEnumerable<string> files)
        {
            this.c = directory;
            this.b = files?.ToList() ?? new List<string>();
        }
        public string d
        {
            get
            {
                // Fixed label, not tied to any file.
                return "<settings file list>";
            }
        }
        public List<TreeFileItem> e(TargetTreeBase tree)
        {
            // Each stored relative name becomes a tree item under the stored directory, with n set
            // to 15.
            return this.b.EnsureNotNull()
                .Select(x => new TreeFileItem(this.c, x, tree) { n = 15 }).ToList();
        }
    } //SettingsFileList
}
