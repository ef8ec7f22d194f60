/*
 * Maps each kind of kernel project item to the tree node class that shows it, and gives those
 * nodes their commands. A NodeFactory is passed to the node base classes so that child items get
 * nodes the same way. Folder and file nodes route Build and OpenTerminal back to
 * LinuxKernelProject, which runs make or opens a terminal in the matching directory. Build is
 * offered only under kernel source trees and module folders, while OpenTerminal is always offered.
 */
using KernelItems = SourceNodeBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>;
using MeldeTia.Tools;

/// <summary>
/// Type tests run in order and the first match wins; null input or an unknown type gives null.
/// </summary>
internal class NodeFactory
{
    public IProjectNode2 CreateNode(LinuxKernelProject project, BuildRequest3 item)
    {
        if (item == null)
            return null;

        ProjectItem projectItem = item as ProjectItem;
        if (projectItem != null)
            return new KernelTargetNode(project, projectItem, false);

        KernelItems.FileNode file = item as KernelItems.FileNode;
        if (file != null)
            return new SourceFileNode(project, file, this);

        KernelItems.FilterCategoryNode filter = item as KernelItems.FilterCategoryNode;
        if (filter != null)
            return new FilterFolderNode(project, filter, this);

        KernelItems.FolderGroupNode folder = item as KernelItems.FolderGroupNode;
        if (folder != null)
            return new SourceFolderNode(project, folder, this);

        KernelSource references = item as KernelSource;
        if (references != null)
            return new ReferencesGroupNode(project, references);

        ModuleSource modules = item as ModuleSource;
        if (modules != null)
            return new ModulesGroupNode(project, modules);

        KernelReleaseInfo release = item as KernelReleaseInfo;
        if (release != null)
            return new KernelReleaseNode(project, release);

        return null;
    }
}

/// <summary>
/// Each node built on this base gets its own NodeFactory.
/// </summary>
internal abstract class KernelNodeBase : KernelItems
{
    protected KernelNodeBase(LinuxKernelProject project, bool isRoot = true) : base(project, new NodeFactory(), isRoot)
    {
    }
}

internal class FilterFolderNode : SourceFilterNode<LinuxKernelProject, Icons.ImageIndex, ProjectItem>
{
    public FilterFolderNode(LinuxKernelProject project, KernelItems.FilterCategoryNode filter, NodeFactory factory) : base(project, filter, factory, Icons.ImageIndex.Folder_Filter_Closed, Icons.ImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// When the filter has an item, one handler serves both menu and toolbar commands; otherwise
    /// both are cleared and the folder offers no item commands.
    /// </summary>
    protected override void RefreshFolder(KernelItems.FilterCategoryNode filter)
    {
        if (filter.Item != null)
        {
            ItemCommandHandler<LinuxKernelProject, ProjectItem> handler = new ItemCommandHandler<LinuxKernelProject, ProjectItem>(Project, filter.Item, null);
            CommandHandler = handler;
            ToolbarHandler = handler;
            return;
        }

        CommandHandler = null;
        ToolbarHandler = null;
    }
}

internal class SourceFolderNode : FolderNodeBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>
{
    public SourceFolderNode(LinuxKernelProject project, KernelItems.FolderGroupNode folder, NodeFactory factory) : base(project, folder, factory, Icons.ImageIndex.Folder_Normal_Closed, Icons.ImageIndex.Folder_Normal_Open)
    {
    }

    /// <summary>
    /// The folder location is refreshed from the folder path every time, even when there is no
    /// item. The handler keeps the sub-path so that commands act on this folder rather than on the
    /// item's root.
    /// </summary>
    protected override void UpdateFolderContents(KernelItems.FolderGroupNode folder)
    {
        FolderLocation = Project.GetProjectPath(folder.Path);
        if (folder.Item != null)
        {
            SourceFolderItem handler = new SourceFolderItem(Project, folder.Item, folder.SubPath);
            CommandHandler = handler;
            ToolbarHandler = handler;
            return;
        }

        CommandHandler = null;
        ToolbarHandler = null;
    }

    private class SourceFolderItem : ItemCommandHandler<LinuxKernelProject, ProjectItem>
    {
        public SourceFolderItem(LinuxKernelProject project, ProjectItem item, string subPath = null) : base(project, item, subPath)
        {
        }

        /// <summary>
        /// The target's directory joined with initialFolder; a null target passes a null directory
        /// to Combine.
        /// </summary>
        private string FolderPath
        {
            get { return PathUtils.Combine(target?.Directory, initialFolder); }
        }

        /// <summary>
        /// Build runs make in this folder and OpenTerminal opens a terminal there; the command is
        /// then still passed to the base handler.
        /// </summary>
        public override void HandleCommand(CommandContext sender, object command)
        {
            if (command is ToolbarCommand)
            {
                switch ((ToolbarCommand)command)
                {
                    case ToolbarCommand.Build:
                        project.RunMakefile(FolderPath);
                        break;
                    case ToolbarCommand.OpenTerminal:
                        project.RegisterFile(FolderPath);
                        break;
                }
            }

            base.HandleCommand(sender, command);
        }

        /// <summary>
        /// Build is claimed only under kernel source trees and module folders, and OpenTerminal
        /// always; anything else is left to the base.
        /// </summary>
        public override bool? CanHandleCommand(object command)
        {
            bool isBuildable = target is ProjectItem.KernelSourceTree || target is ProjectItem.ModuleFolder;
            if (command is ToolbarCommand)
            {
                ToolbarCommand toolbarCommand = (ToolbarCommand)command;
                if (isBuildable && toolbarCommand == ToolbarCommand.Build)
                    return true;
                if (toolbarCommand == ToolbarCommand.OpenTerminal)
                    return true;
            }

            return base.CanHandleCommand(command);
        }
    }
}

internal class SourceFileNode : SourceFileItemBase<LinuxKernelProject, Icons.ImageIndex, ProjectItem>
{
    public SourceFileNode(LinuxKernelProject project, KernelItems.FileNode file, NodeFactory factory) : base(project, file, factory)
    {
        CommandHandler = new SourceFileActions(this);
    }

    /// <summary>
    /// Renaming a Makefile uploads it, which also refreshes the Makefile nodes and reloads the
    /// project configuration.
    /// </summary>
    public override void OnItemRenamed(string name)
    {
        base.OnItemRenamed(name);
        if (LinuxKernelProject.IsMakefileNode(NodeEntry))
            Project.UploadFile(NodeEntry);
    }

    protected override bool CanUpload
    {
        get { return Project.CanUploadNode(NodeEntry); }
    }

    protected override FileOperation DeleteNode(KernelItems.FileNode entry)
    {
        return Project.DeleteItem(entry);
    }

    protected override FileOperation RenameNode(KernelItems.FileNode entry, string newName)
    {
        return Project.RenameItem(entry, newName);
    }

    /// <summary>
    /// Commands act on the directory that contains the file, not on the file itself.
    /// </summary>
    private class SourceFileActions : ICommandHandler
    {
        private readonly SourceFileNode _node;

        public SourceFileActions(SourceFileNode node)
        {
            _node = node;
        }

        public object CommandParameter
        {
            get { return null; }
        }

        public void ExecuteCommand(EventSender sender, object command)
        {
            if (command is ToolbarCommand)
            {
                switch ((ToolbarCommand)command)
                {
                    case ToolbarCommand.Build:
                        _node.Project.RunMakefile(PathUtils.GetDirectoryName(_node.Entry.FullPath));
                        return;
                    case ToolbarCommand.OpenTerminal:
                        _node.Project.RegisterFile(PathUtils.GetDirectoryName(_node.Entry.FullPath));
                        return;
                }
            }
        }

        /// <summary>
        /// Build is claimed only when the owning target is a kernel source tree or module folder,
        /// and OpenTerminal always; for anything else it returns null rather than false.
        /// </summary>
        public bool? CanExecuteCommand(object command)
        {
            ProjectItem item = (_node.Entry.OwnerNode as KernelTargetNode)?.Item;
            bool isBuildable = item is ProjectItem.KernelSourceTree || item is ProjectItem.ModuleFolder;
            if (command is ToolbarCommand)
            {
                ToolbarCommand toolbarCommand = (ToolbarCommand)command;
                if (isBuildable && toolbarCommand == ToolbarCommand.Build)
                    return true;
                if (toolbarCommand == ToolbarCommand.OpenTerminal)
                    return true;
            }

            return null;
        }
    }
}
