/*
 * Builds the root node of the CMake project tree from a CodeModel reply and keeps it in sync when
 * the model is reloaded. LoadModel uses only the first configuration. It first turns the virtual
 * folders in the mode settings into a folder tree and attaches targets to those folders by ID. The
 * node's children are the virtual folders, then the targets (if there is one project) or the
 * project list (if there are several), then the project's source items. The nested
 * CodeModelCommands routes root-level commands to CMakeProject and enables each one according to
 * the model status.
 */
using static CMakeServerClient.Message.Reply;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend.Subsystems.Build.CMake;

class CMakeCodeModelItem : BaseProjectItem, ISystemFolderContainer
{
    bool isFailed;

    public bool IsFailed
    {
        get
        {
            return isFailed;
        }
        set
        {
            // The image and display name are recomputed on every assignment. For a root of
            // "C:/work/app", the name is "app" normally and "C:/work/app (failed)" when failed.
            _ImageIndex = value ? ProjectHost.ImageIndex.CMakeError : ProjectHost.ImageIndex.CMake;
            // Reads FullPath, so FullPath must be set before this setter first runs.
            _DisplayName = value ? FullPath.Text + " (failed)" : Path.GetFileNameWithoutExtension(FullPath.Text);
            isFailed = value;
        }
    }

    public CMakeCodeModelItem(CMakeProject project, CodeModel codeModel) : base(project, true)
    {
        // This comes before IsFailed = false below because the IsFailed setter builds the display
        // name from FullPath.Text.
        FullPath = new NodeIdentifier(project.CMakeProjectRoot, project.CMakeProjectRoot, false);
        Category = ItemCategory.Project;
        _ImageIndex = ProjectHost.ImageIndex.CMake;
        IsFailed = false;
        // Set here as well as in LoadModel because LoadModel returns false before reaching its own
        // assignment when the reply is unusable, which would otherwise leave no handler.
        CommandHandler = new CodeModelCommands(project);
        LoadModel(codeModel);
    }

    /// <summary>
    /// Walks the settings folders depth-first. Each folder becomes a node appended to
    /// siblingFolders, and its children go into its own SubItems. Every content path is mapped to
    /// its folder, so a path listed in two folders ends up mapped to the one visited last.
    /// </summary>
    static void CreateVirtualFolder(
        List<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders,
        List<VirtualFolderUtils.CMakeItemVirtualFolder> siblingFolders,
        VirtualFolderUtils.CMakeItemVirtualFolder parentFolder,
        Dictionary<string, VirtualFolderUtils.CMakeItemVirtualFolder> map)
    {
        foreach (var folder in folders.EnsureNotNull())
        {
            var item = new VirtualFolderUtils.CMakeItemVirtualFolder(folder, parentFolder);
            siblingFolders.Add(item);
            foreach (var path in folder.Contents)
            {
                map[path] = item;
            }

            CreateVirtualFolder(folder.Subfolders, item.SubItems, item, map);
        }
    }

    public override bool LoadModel(object source)
    {
        var reply = source as CodeModel;
        if (reply == null)
            return false;

        // Only the first configuration is used. A missing configuration list, a missing projects
        // array or an empty one all make the load fail without changing the existing children.
        var config = reply.configurations?.FirstOrDefault();
        if ((config?.projects?.Length ?? 0) == 0)
            return false;

        var topLevelItems = new List<VirtualFolderUtils.CMakeItemVirtualFolder>();
        // When no virtual folders are configured, this whole block is skipped and targets keep
        // whatever ClaimingVirtualFolder they already had.
        if ((Project.ModeSettings.VirtualFolders?.Count ?? 0) > 0)
        {
            var virtualFolders = new Dictionary<string, VirtualFolderUtils.CMakeItemVirtualFolder>();
            CreateVirtualFolder(Project.ModeSettings.VirtualFolders, topLevelItems, null, virtualFolders);

            foreach (var target in config.projects.SelectMany(p => p.targets.EnsureNotNull()))
            {
                // Targets from all projects are matched by IDForVirtualFolders. Unmatched targets
                // have their claim cleared so a folder from an earlier load does not keep them.
                if (virtualFolders.TryGetValue(target.IDForVirtualFolders, out var container))
                {
                    container.Targets.Add(target);
                    target.ClaimingVirtualFolder = container;
                }
                else
                    target.ClaimingVirtualFolder = null;
            }
        }

        IEnumerable<IHierarchyNode> roots;
        // With exactly one project, its targets sit directly under the root, grouped by path if
        // the settings say so. ComputeRelativeTargetPaths runs first so the grouping works on
        // up-to-date relative paths. With several projects, the project objects themselves become
        // the roots.
        if (config.projects.Length == 1)
        {
            var project = config.projects.FirstOrDefault();
            project.ComputeRelativeTargetPaths();
            roots = TransformTargetList(
                Project.ProjectItemSettings.GroupTargetsByPaths,
                project.sourceDirectory,
                project.UnclaimedTargets,
                null, null);
        }
        else
        {
            roots = config.projects;
        }

        // Child order is fixed: virtual folders first, then targets or projects, then the
        // project's source items.
        var items = topLevelItems.Cast<IHierarchyNode>().Concat(roots).Concat(Project.GetSourceItems());
        this.UpdateGeneratedTargetList(items);

        // A fresh command handler is bound on each successful load.
        CommandHandler = new CodeModelCommands(Project);
        return true;
    }

    public override PropertyBag CreateProperties()
    {
        return new CodeModelItemBrowseObject(new BrowseObject(this), VisibleObjectName, "CMake Project")
        {
            ExpandableObject = Project.GetPropertyPages()
        };
    }

    /// <summary>
    /// A selection qualifies only if it is non-empty and every item is a TargetItem. For example,
    /// two target items give SupportsAddFilesFromDisk, while a target plus any other item, or an
    /// empty selection, gives Invalid.
    /// </summary>
    public NodeState GetSelectionStatus(IEnumerable<IBrowseItem> sourceItems)
    {
        if (sourceItems.FirstOrDefault() != null && sourceItems.OfType<TargetItem>().Count() == sourceItems.Count())
            return NodeState.SupportsAddFilesFromDisk;

        return NodeState.Invalid;
    }

    public void RemoveItems(IEnumerable<IBrowseItem> sourceItems, NodeState capabilities)
    {
        foreach (var sourceItem in sourceItems.OfType<TargetItem>())
        {
            // Virtual folder settings are updated for each target before the refresh below, so the
            // reloaded tree reflects the new folder contents.
            VirtualFolderUtils.AddRemoveFolderReferences(sourceItem, Project.ModeSettings.VirtualFolders);
        }

        ((BuildMessageParserBase)Project).RefreshCodeModel();
        // After the model refresh and project reload, the first selected target is looked up again
        // by its FullPath in the rebuilt tree.
        Project.ReloadProject(false);

        var firstItem = sourceItems.OfType<TargetItem>().First();
        if (firstItem != null)
            Project.RunForSource(((SourceNodeBase<CMakeProject, ProjectHost.ImageIndex, CodeModel.Target>)firstItem).FullPath, false);
    }

    /// <summary>
    /// Feeds the property grid for the root node, showing the CMake root directory and the startup
    /// target.
    /// </summary>
    public class BrowseObject
    {
        readonly CMakeCodeModelItem _Item;

        public string FullPath => _Item.Project.CMakeProjectRoot;

        public BrowseObject(CMakeCodeModelItem rootCodeModelItem)
        {
            _Item = rootCodeModelItem;
        }

        public CompilerOption StartupTarget => _Item.Project.StartupTarget;
    }

    /// <summary>
    /// Created with a default FilePath and returns null from ExtraInfo, so it carries no file
    /// context of its own.
    /// </summary>
    class CodeModelCommands : ProjectItemCreator
    {
        public CodeModelCommands(CMakeProject project) : base(project, default(FilePath))
        {
        }

        public override object ExtraInfo => null;

        /// <summary>
        /// Every ProjectCommand still falls through to base.HandleCommand after its case runs. Only
        /// the Properties command returns early.
        /// </summary>
        public override void HandleCommand(CommandContext context, object command)
        {
            if (command is ProjectCommand projectCommand)
            {
                switch (projectCommand)
                {
                    case ProjectCommand.Reconfigure:
                        // false means a normal reconfigure; CleanReconfigure below passes true.
                        Project.ReconfigureProject(false);
                        break;
                    case ProjectCommand.CleanReconfigure:
                        Project.ReconfigureProject(true);
                        break;
                    case ProjectCommand.Debug:
                        Project.StartDebugSession();
                        break;
                    case ProjectCommand.ActivateTarget:
                        Project.RaiseTargetActivated(null, ActivationSource.Default, true, false);
                        break;
                    case ProjectCommand.ResetModel:
                        Project.ResetModel();
                        break;
                    case ProjectCommand.AddVirtualFolder:
                        Project.ModeSettings.VirtualFolders.Add(new CMakeBuildSubsystemSettings.VirtualProjectItemFolder { Name = "New Virtual Folder" });
                        ((BuildMessageParserBase)Project).RefreshCodeModel();
                        Project.ReloadProject(false);
                        Project.RunForSource(new NodeIdentifier("vfolder://New Virtual Folder"), true);
                        break;
                    case ProjectCommand.CreateTarget:
                        Project.ScriptEditor.CreateTarget(null);
                        break;
                    case ProjectCommand.AddReference:
                    case ProjectCommand.AddReferenceFolder:
                        Project.AddReferenceDirectory(projectCommand);
                        break;
                    case ProjectCommand.SelectExecutable:
                        Project.SelectDebugExecutable();
                        break;
                }
            }

            if (command is StandardCommand standardCommand && standardCommand == StandardCommand.Properties)
            {
                Project.ShowProjectProperties();
                return;
            }

            base.HandleCommand(context, command);
        }

        /// <summary>
        /// Enable rules: Reconfigure and Debug are enabled unless the model is Busy.
        /// CleanReconfigure is enabled only when it has Failed, ResetModel only while it is Busy,
        /// and ActivateTarget only when it is Ready. The folder, target, reference and executable
        /// commands are always enabled, and anything else is left to the base class.
        /// </summary>
        public override bool? QueryCommandState(object command)
        {
            if (command is ProjectCommand projectCommand)
            {
                switch (projectCommand)
                {
                    case ProjectCommand.Reconfigure:
                    case ProjectCommand.Debug:
                        return Project.Status.State != ModelState.Busy;
                    case ProjectCommand.CleanReconfigure:
                        return Project.Status.State == ModelState.Failed;
                    case ProjectCommand.ResetModel:
                        return Project.Status.State == ModelState.Busy;
                    case ProjectCommand.AddVirtualFolder:
                    case ProjectCommand.CreateTarget:
                    case ProjectCommand.AddReference:
                    case ProjectCommand.AddReferenceFolder:
                    case ProjectCommand.SelectExecutable:
                        return true;
                    case ProjectCommand.ActivateTarget:
                        return Project.Status.State == ModelState.Ready;
                }
            }
            else if (command is StandardCommand standardCommand && standardCommand == StandardCommand.Properties)
                return true;

            return base.QueryCommandState(command);
        }
    }
}
