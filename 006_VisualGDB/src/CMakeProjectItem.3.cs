/*
 * Root node of a CMake project tree, rebuilt from a code model reply and carrying the project's
 * commands. MatchesSource uses only the first configuration. It turns configured virtual folders
 * into nodes and attaches matching targets to them. It then adds either the single project's
 * targets directly or one child per project, followed by the project's source file providers.
 * Dropping pipeline targets onto the root takes them out of virtual folders, saves the
 * configuration and refreshes. The nested handler routes commands to the CMakeProject and enables
 * them according to its LoadStatus.Mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Messaging;
using System.IO;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build.CMake;
using CMakeIcons = ProjectHost;
using BuildMode = CMakeProject.BuildMode;
using BuildTarget = BuildRequest3;

class CMakeProjectItem : SourceItemBase, IRootItem
{
    /// <summary>
    /// Backing field for IsFailed; the property setter also switches the icon and the label.
    /// </summary>
    bool _IsFailed;

    public bool IsFailed
    {
        get { return _IsFailed;}
        set
        {
            Metadata = value ? CMakeIcons.ImageIndex.CMakeError : CMakeIcons.ImageIndex.CMake;
            // For a project file named CMakeLists.txt, the label becomes "CMakeLists (failed)"
            // when failed and "CMakeLists" otherwise.
            ShortName = value ? Path.GetFileNameWithoutExtension(ItemPath.Path) + " (failed)" : Path.GetFileNameWithoutExtension(ItemPath.Path);
            _IsFailed = value;
        }
    }

    public CMakeProjectItem(CMakeProject parentInstance, CMakeServerClient.Message.Reply.CodeModel model) : base(parentInstance, true)
    {
        ItemPath = new FilePath(parentInstance.ProjectFilePath, parentInstance.ProjectFilePath, false);

        Source = ItemCategory.General;
        Metadata = CMakeIcons.ImageIndex.CMake;
        // Going through the property rather than the field also resets Metadata and ShortName to
        // the non-failed state.
        IsFailed = false;
        Context = new CMakeCommandHandler(parentInstance);
        // The result is ignored, so a model with no usable project leaves UpdateChildren uncalled
        // from here.
        MatchesSource(model);
    }

    /// <summary>
    /// Walks the folder settings depth-first. Each folder becomes a node under parent, appended to
    /// result at the top level or to the parent's ChildFolders when nested. Every entry of a
    /// folder's Contents is mapped to that folder's node in pathMapping. If two folders list the
    /// same entry, the folder visited later wins, because the indexer overwrites the earlier
    /// mapping.
    /// </summary>
    static void ParseVirtualFolderPaths(List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders, List<SourceFilterItem.VirtualFolderNode> result, SourceFilterItem.VirtualFolderNode parent, Dictionary<string, SourceFilterItem.VirtualFolderNode> pathMapping)
    {
        foreach (var folder in folders.EnsureNotNull())
        {
            var newItem = new SourceFilterItem.VirtualFolderNode(folder, parent);
            result.Add(newItem);
            foreach (var item in folder.Contents)
                pathMapping[item] = newItem;
            ParseVirtualFolderPaths(folder.Subfolders, newItem.ChildFolders, newItem, pathMapping);
        }
    }

    public override bool MatchesSource(object data)
    {
        var model = data as CMakeServerClient.Message.Reply.CodeModel;
        if (model == null)
            return false;

        // Returns false without touching the children when data is not a CodeModel, there is no
        // configuration, or the first configuration has no projects.
        var configuration = model.configurations?.FirstOrDefault();
        if ((configuration?.projects?.Length ?? 0) == 0)
            return false;

        var map = new List<SourceFilterItem.VirtualFolderNode>();

        // Virtual folder nodes are collected in map even when no target matches them, so empty
        // folders still appear. Without configured folders, ClaimingVirtualFolder is left as it
        // was.
        if (Project.ProjectModeSettings.VirtualFolders?.Count > 0)
        {
            var pathMap = new Dictionary<string, SourceFilterItem.VirtualFolderNode>();
            ParseVirtualFolderPaths(Project.ProjectModeSettings.VirtualFolders, map, null, pathMap);
            foreach (var target in configuration.projects.SelectMany(p => p.targets.EnsureNotNull()))
            {
                // Targets from all projects are matched by IDForVirtualFolders. A target with no
                // matching folder has its claim cleared explicitly rather than keeping an earlier
                // value.
                if (pathMap.TryGetValue(target.IDForVirtualFolders, out var link))
                {
                    link.ChildTargets.Add(target);
                    target.ClaimingVirtualFolder = link;
                }
                else
                    target.ClaimingVirtualFolder = null;
            }
        }

        IEnumerable<BuildTarget> parsed;

        // With one project, its targets are listed straight under the root, grouped by path
        // relative to its source directory. With several projects, each project object is passed
        // as a child as is.
        if (configuration.projects.Length == 1)
        {
            configuration.projects[0].ComputeRelativeTargetPaths();
            parsed = BuildItems(Project.ProjectItemSettings.GroupTargetsByPaths, configuration.projects[0].sourceDirectory, configuration.projects[0].UnclaimedTargets, null, null);
        }
        else
            parsed = configuration.projects;

        // The children are ordered as virtual folder nodes first, then targets or projects, then
        // source file providers.
        UpdateChildren(map.Cast<BuildTarget>().Concat(parsed).Concat(Project.GetSourceFileProviders())); //those wih VisualFolder set applied go first

        // The command handler is replaced after every successful match, and also when called from
        // the constructor.
        Context = new CMakeCommandHandler(Project);
        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ObjectDescriptor(new BrowseObject(this), Label, "CMake Project"){ChildSettingsObjects = Project.GetPropertyPages()};
    }

    /// <summary>
    /// Moves are allowed only for a non-empty selection made entirely of PipelineTargetItem nodes.
    /// Two targets give Move; a target together with any other node gives None.
    /// </summary>
    public DropEffect GetDropEffect(IEnumerable<IProjectNode> items)
    {
        if (items.FirstOrDefault() != null && items.OfType<PipelineTargetItem>().Count() == items.Count())
            return DropEffect.Move;
        return DropEffect.None;
    }

    public void Drop(IEnumerable<IProjectNode> items, DropEffect effect)
    {
        // Taking a dropped target out of every virtual folder returns it to the root's own
        // grouping once the refresh runs.
        foreach (var target in items.OfType<PipelineTargetItem>())
            SourceFilterItem.RemoveFromFolders(target, Project.ProjectModeSettings.VirtualFolders);

        // The settings are written out before the refresh, so the rebuilt tree reads the updated
        // folder lists.
        Project.RequestConfigurationFileUpdate();
        Project.RefreshProject(false);

        var firstTarget = items.OfType<PipelineTargetItem>().First();
        if (firstTarget != null)
            Project.ActivateFile(firstTarget.ItemPath, false);
    }

    public class BrowseObject
    {
        /// <summary>
        /// Both properties read the live project on each access instead of storing copies.
        /// </summary>
        readonly CMakeProjectItem _Item;

        public string FullPath => _Item.Project.ProjectFilePath;
        public CompilerOption StartupTarget => _Item.Project.StartupTargetSelector;

        public BrowseObject(CMakeProjectItem rootCodeModelItem)
        {
            _Item = rootCodeModelItem;
        }
    }

    class CMakeCommandHandler : CMakeItemCommands
    {
        public CMakeCommandHandler(CMakeProject instance) : base(instance, default(FilePath))
        {
        }

        public override object DefaultTag => null;

        /// <summary>
        /// A CommandId is handled in the switch and then also passed on to base.HandleCommand,
        /// because the switch has no return.
        /// </summary>
        public override void HandleCommand(CommandContext context, object arg)
        {
            if (arg is CommandId command)
            {
                switch (command)
                {
                    case CommandId.Reconfigure:
                        project.Reconfigure(false);
                        break;
                    case CommandId.ReconfigureClean:
                        project.Reconfigure(true);
                        break;
                    case CommandId.StartDebugging:
                        project.StartDebugging();
                        break;
                    case CommandId.BuildAll:
                        project.RaiseBuildEvent(null, VisualGDB.ProjectEngine.VirtualProjectBuildType.Rebuild, true, false);
                        break;
                    case CommandId.CloseProject:
                        project.Dispose2();
                        break;
                    case CommandId.NewVirtualFolder:
                        project.ProjectModeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder{Name = "New Virtual Folder"});
                        project.RequestConfigurationFileUpdate();
                        project.RefreshProject(false);
                        project.ActivateFile(new FilePath("vfolder://New Virtual Folder"), true);
                        break;
                    case CommandId.Refresh:
                        project.Reload(false);
                        break;
                    case CommandId.AddReference:
                    case CommandId.AddSubdirectory:
                        project.AddCMakeDirectoryReference(command);
                        break;
                    case CommandId.AddDebugOnlyTarget:
                        project.AddDebugOnlyTarget();
                        break;
                }
            }

            // The default BuildConfig only retries a pending save and is not passed on to the base
            // handler.
            if (arg is BuildConfig config && config == BuildConfig.Default)
            {
                project.RetryPendingSave();
                return;
            }

            base.HandleCommand(context, arg);
        }

        /// <summary>
        /// Enable rules by load mode: Reconfigure and StartDebugging need any mode but None.
        /// ReconfigureClean needs Rebuilding, CloseProject needs None and BuildAll needs Ready.
        /// Folder and reference commands are always enabled. Unlisted commands and other arguments
        /// defer to the base class.
        /// </summary>
        public override bool? QueryCommandState(object arg)
        {
            if (arg is CommandId cmd)
                switch (cmd)
                {
                    case CommandId.Reconfigure:
                    case CommandId.StartDebugging:
                        return project.LoadStatus.Mode != BuildMode.None;
                    case CommandId.ReconfigureClean:
                        return project.LoadStatus.Mode == BuildMode.Rebuilding;
                    case CommandId.CloseProject:
                        return project.LoadStatus.Mode == BuildMode.None;
                    case CommandId.NewVirtualFolder:
                    case CommandId.Refresh:
                    case CommandId.AddReference:
                    case CommandId.AddSubdirectory:
                    case CommandId.AddDebugOnlyTarget:
                        return true;
                    case CommandId.BuildAll:
                        return project.LoadStatus.Mode == BuildMode.Ready;
                    default:
                        return base.QueryCommandState(arg);
                }

            if (arg is BuildConfig config && config == BuildConfig.Default)
                return true;

            return base.QueryCommandState(arg);
        }
    }
}
