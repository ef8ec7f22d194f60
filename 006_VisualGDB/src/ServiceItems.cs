/*
 * Builds the CMake project-tree nodes for targets, filters, folders and the configuration state.
 * The target folder node allows a drag-and-drop move only when every dragged item belongs to its
 * own target. The filter and folder nodes choose a command handler from the group's target, the
 * folder's target or the folder's target children, and assign the same object to both Context and
 * Toolchain. The configuration selector shows one child node for the project's build mode. Its
 * nested handler sends project-menu commands to the project and enables each one from the
 * project's current model state.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System.Collections.Generic;
using System.Linq;
using static VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder;
using static CMakeServerClient;
using CMakeIcons = ProjectHost;
using BuildMode = CMakeProject.BuildMode;

internal class TargetFolderNode : VirtualFolderNode2<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>
{
    public TargetFolderNode(CMakeProject support, BackendObject<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target> owner, IProjectBuilder<CMakeProject> project) : base(support, owner, project, CMakeIcons.ImageIndex.Folder_Filter_Closed, CMakeIcons.ImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// Returns Move for an empty selection. Otherwise any item that is not a file node, or whose
    /// Category is not a PipelineTargetItem, yields null here, which differs from a non-null
    /// backend target and so blocks the drop, as does a file node belonging to another target.
    /// </summary>
    public override SetupOptions CanDrop(IEnumerable<DataItem> selection)
    {
        var target = Backend.Target;
        if (selection.FirstOrDefault(i => ((i as SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode)?.Category as PipelineTargetItem)?.Target != target) != null)
            return SetupOptions.None;

        return SetupOptions.Move;
    }
}

internal class ProjectGroupNode : SourceFilterNode<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>
{
    public ProjectGroupNode(CMakeProject support, SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FilterCategoryNode group, HandlerFactory factory) : base(support, group, factory, CMakeIcons.ImageIndex.Folder_Filter_Closed, CMakeIcons.ImageIndex.Folder_Filter_Open)
    {
    }

    protected override void ApplyFilter(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FilterCategoryNode group)
    {
        // When the group has a target, the same handler serves both roles; otherwise both are
        // cleared so no stale handler remains from an earlier update.
        if (group.Target != null)
        {
            // The handler gets a null relative path because it covers the whole group, and it
            // takes the node's label as its item name.
            var handler = new ItemCommandHandler<CMakeProject, Message.Reply.CodeModel.Target>(Project, group.Target, null) { itemName = Label };
            Context = handler;
            Toolchain = handler;
            return;
        }

        Context = null;
        Toolchain = null;
    }
}

internal class TargetGroupNode : SourceFolderNode2<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>
{
    public TargetGroupNode(CMakeProject support, SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FolderGroupNode itemEvent, HandlerFactory factory) : base(support, itemEvent, factory, CMakeIcons.ImageIndex.Folder_Normal_Closed, CMakeIcons.ImageIndex.Folder_Normal_Open)
    {
    }

    protected override void ApplyFolder(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FolderGroupNode itemEvent)
    {
        // ItemPath is set before the branches, so it is kept whichever handler is chosen below,
        // including none.
        ItemPath = Project.GetFilePath(itemEvent.FullPath);
        // A folder of a target takes priority over the target-based node created below.
        if (itemEvent.Target != null)
        {
            var handler = new ItemCommandHandler<CMakeProject, Message.Reply.CodeModel.Target>(Project, itemEvent.Target, itemEvent.RelativePath);
            Context = handler;
            Toolchain = handler;
            return;
        }

        // Only direct children are checked. A folder that directly holds at least one target gets
        // the path-based command set for its own ItemPath.
        if (itemEvent.ChildItems.FirstOrDefault(i => i is Message.Reply.CodeModel.Target) != null)
        {
            var node = new CMakeItemCommands(Project, ItemPath);
            Context = node;
            Toolchain = node;
            return;
        }

        // Neither case applies, so both handlers are cleared and no handler from an earlier update
        // remains.
        Context = null;
        Toolchain = null;
    }
}

internal class ConfigurationSelector : ProjectTreeNode
{
    public ConfigurationSelector(CMakeProject project) : base(project, new CommandHandler(project))
    {
    }

    /// <summary>
    /// Clears the children first, so calling this again replaces the previous mode node rather than
    /// adding to it. A mode other than a or b leaves the node with no children.
    /// </summary>
    public void SetMode(BuildMode mode)
    {
        Items.Clear();
        switch (mode)
        {
            case BuildMode.a:
                Items.Add(new PrimaryModeAction(handler));
                return;
            case BuildMode.b:
                Items.Add(new SecondaryModeAction(handler));
                return;
        }
    }

    private class PrimaryModeAction : ProjectTreeNode.LoadingNodeBase
    {
        public PrimaryModeAction(CommandHandlerBase handler) : base(handler)
        {
        }

        /// <summary>
        /// The metadata values 1 and 2 are the only thing, apart from the base class, that tells
        /// the two mode nodes apart.
        /// </summary>
        public override OptionalInt Metadata => OptionalInt.FromInt(1);

        public override bool Validate2()
        {
            // The CMake output pane (where the configuration is logged) is brought up and
            // released right away; the call happens only for its side effect.
            using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.CMake, true))
            {
            }
            return true;
        }
    }

    private class SecondaryModeAction : ProjectTreeNode.ErrorNodeBase
    {
        public SecondaryModeAction(CommandHandlerBase handler) : base(handler)
        {
        }

        public override OptionalInt Metadata => OptionalInt.FromInt(2);

        public override bool Validate2()
        {
            using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.CMake, true))
            {
            }
            return true;
        }
    }

    /// <summary>
    /// Routes the project actions menu for the selector node. Every action reads or changes the
    /// CMakeProject passed to the constructor.
    /// </summary>
    private class CommandHandler : CommandHandlerBase
    {
        readonly CMakeProject project;

        public CommandHandler(CMakeProject project)
        {
            this.project = project;
        }

        public object Command => CommandId.ProjectActionsMenu;

        /// <summary>
        /// Parameters that are not a CommandId, and command ids not listed, are ignored. Reload and
        /// Reconfigure call the same method and differ only in its first argument.
        /// </summary>
        public void HandleCommand(CommandContext context, object parameter)
        {
            if (parameter is CommandId id)
            {
                switch (id)
                {
                    case CommandId.StopBuild:
                        project.Dispose2();
                        return;
                    case CommandId.Reload:
                        project.Reload(false, false, 0);
                        return;
                    case CommandId.Reconfigure:
                        project.Reload(true, false, 0);
                        return;
                    case CommandId.StartDebugging:
                        project.StartDebugging();
                        return;
                    case CommandId.OpenLog:
                        // Unlike in the mode actions, a missing session host or pane is tolerated here.
                        HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, true)?.Dispose();
                        return;
                }
            }
        }

        /// <summary>
        /// Null means the command is not handled here, which differs from false, which means
        /// handled but disabled.
        /// </summary>
        public bool? QueryCommandState(object parameter)
        {
            if (parameter is CommandId id)
            {
                switch (id)
                {
                    case CommandId.StopBuild:
                        // StopBuild is available only in mode a, while Reload and StartDebugging
                        // are available in every other mode. Reconfigure requires mode b exactly,
                        // so a third mode would allow Reload and StartDebugging but not it.
                        return project.LoadStatus.ModelState == BuildMode.a;
                    case CommandId.OpenLog:
                        return true;
                    case CommandId.Reload:
                    case CommandId.StartDebugging:
                        return project.LoadStatus.ModelState != BuildMode.a;
                    case CommandId.Reconfigure:
                        return project.LoadStatus.ModelState == BuildMode.b;
                    default:
                        return null;
                }
            }
            return null;
        }
    }
}
