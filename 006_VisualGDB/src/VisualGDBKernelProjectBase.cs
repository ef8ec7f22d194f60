/*
 * Builds the kernel project's tree nodes and their command handling. ProjectNodeFactory picks a
 * node class for each item that the tree model yields. Folder and file nodes attach handlers that
 * route OpenMakefile and OpenShell to KernelProject, and ProjectRootNode shows a status child and
 * handles cancel, reconfigure and show-output. Folder commands act on the folder's own path under
 * its model, and file commands act on the file's parent directory.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
internal class ProjectNodeFactory
{
    /// <summary>
    /// Type checks run in order and the first match wins. An item of no listed type yields null and
    /// gets no node.
    /// </summary>
    public ProjectNode CreateNode(KernelProject project, BuildRequest3 item)
    {
        if (item is CppCodeModel model)
            return new ModelRootNode(project, model, false);
        if (item is SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode entry)
            return new ProjectFileNode(project, entry, this);
        if (item is SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.VirtualNode container)
            return new FolderTreeNode(project, container, this);
        if (item is SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FolderGroupNode folder)
            return new NormalFolderNode(project, folder, this);
        if (item is ScriptItem script)
            return new ScriptNode(project, script);
        if (item is LinkItem link)
            return new LinkNode(project, link);
        if (item is MessageItem message)
            return new MessageNode(project, message);
        return null;
    }
}

internal abstract class ProjectTreeBase : SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>
{
    /// <summary>
    /// Each tree gets its own factory.
    /// </summary>
    protected ProjectTreeBase(KernelProject project, bool expanded = true)
        : base(project, new ProjectNodeFactory(), expanded)
    {
    }
}

internal class FolderTreeNode : SourceFilterNode<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>
{
    public FolderTreeNode(KernelProject project, SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.VirtualNode container, ProjectNodeFactory factory)
        : base(project, container, factory, LinuxKernelHost.ImageIndex.Folder_Filter_Closed, LinuxKernelHost.ImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// Commands are handled only for containers backed by a model. Otherwise both handlers are
    /// cleared, so none from an earlier load remain.
    /// </summary>
    protected override void LoadFolder(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.VirtualNode container)
    {
        if (container.Model != null)
        {
            var handler = new ModelCommandHandler<KernelProject, CppCodeModel>(Project, container.Model, null);
            CommandHandler = handler;
            ModelHandler = handler;
            return;
        }
        CommandHandler = null;
        ModelHandler = null;
    }
}

internal class NormalFolderNode : FolderNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>
{
    public NormalFolderNode(KernelProject project, SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FolderGroupNode folder, ProjectNodeFactory factory)
        : base(project, folder, factory, LinuxKernelHost.ImageIndex.Folder_Normal_Closed, LinuxKernelHost.ImageIndex.Folder_Normal_Open)
    {
    }

    /// <summary>
    /// The label comes from the project. A folder with a model gets a FolderFileNode bound to its
    /// relative path, and other folders get no handler.
    /// </summary>
    protected override void LoadNormalFolder(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FolderGroupNode folder)
    {
        Label = Project.CreateFolderLabel(folder.Name, folder.Model, folder.Path);
        if (folder.Model != null)
        {
            var handler = new FolderFileNode(Project, folder.Model, folder.RelativePath);
            CommandHandler = handler;
            ModelHandler = handler;
            return;
        }
        CommandHandler = null;
        ModelHandler = null;
    }

    private class FolderFileNode : ModelCommandHandler<KernelProject, CppCodeModel>
    {
        public FolderFileNode(KernelProject project, CppCodeModel model, string relativePath = null)
            : base(project, model, relativePath)
        {
        }

        /// <summary>
        /// Combines the model directory with the relative path; for example, drivers with net gives
        /// drivers/net.
        /// </summary>
        private string FolderPath => PathNames.Combine(Model?.Directory, RelativePath);

        /// <summary>
        /// Kernel commands are handled here, and the command is still passed to the base handler
        /// afterwards.
        /// </summary>
        public override void HandleCommand(CommandContext args, object command)
        {
            if (command is KernelCommand kernelCommand)
            {
                switch (kernelCommand)
                {
                    case KernelCommand.OpenMakefile:
                        Project.OpenMakefile(FolderPath);
                        break;
                    case KernelCommand.OpenShell:
                        Project.RunShell(FolderPath);
                        break;
                }
            }
            base.HandleCommand(args, command);
        }

        /// <summary>
        /// OpenMakefile is enabled only for Kbuild and module directories, and OpenShell for every
        /// folder. Everything else, including OpenMakefile on other folders, is left to the base
        /// handler.
        /// </summary>
        public override bool? GetCommandState(object command)
        {
            bool isBuildFolder = Model is CppCodeModel.KbuildDirectory || Model is CppCodeModel.ModuleDirectory;
            if (command is KernelCommand kernelCommand)
            {
                if (isBuildFolder && kernelCommand == KernelCommand.OpenMakefile)
                    return true;
                if (kernelCommand == KernelCommand.OpenShell)
                    return true;
            }
            return base.GetCommandState(command);
        }
    }
}

internal class ProjectFileNode : SourceFileItemBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>
{
    public ProjectFileNode(KernelProject project, SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode entry, ProjectNodeFactory factory)
        : base(project, entry, factory)
    {
        CommandHandler = new FileNodeActions(this);
    }

    /// <summary>
    /// Saving a Makefile uploads it and, through UploadFile, restarts configuration.
    /// </summary>
    public override void OnFileSet(string path)
    {
        base.OnFileSet(path);
        if (KernelProject.IsMakefile(Entry))
            Project.UploadFile(Entry);
    }

    /// <summary>
    /// Only entries backed by a source item can be renamed.
    /// </summary>
    protected override bool CanRenameFile => Project.HasSourceItem(Entry);

    protected override FileOperation DeleteFile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode entry, bool permanent)
    {
        return Project.DeleteSourceFile(entry);
    }

    protected override FileOperation RenameFile(SourceNodeBase<KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel>.FileNode entry, string newName)
    {
        return Project.RenameSourceFile(entry, newName);
    }

    /// <summary>
    /// Routes kernel commands on a file to the directory that contains it.
    /// </summary>
    private class FileNodeActions : CommandHandlerBase
    {
        ProjectFileNode node;

        public FileNodeActions(ProjectFileNode node)
        {
            this.node = node;
        }

        public object Data => null;

        public void HandleFileCommand(CommandContext args, object command)
        {
            if (command is KernelCommand kernelCommand)
            {
                switch (kernelCommand)
                {
                    case KernelCommand.OpenMakefile:
                        node.Project.OpenMakefile(PathNames.GetDirectoryName(node.Item.Path));
                        return;
                    case KernelCommand.OpenShell:
                        node.Project.RunShell(PathNames.GetDirectoryName(node.Item.Path));
                        return;
                }
            }
        }

        /// <summary>
        /// Null means this handler does not handle the command. OpenMakefile is enabled only when
        /// the file's source is a Kbuild or module directory, while OpenShell is always enabled.
        /// </summary>
        public bool? GetFileCommandState(object command)
        {
            CppCodeModel model = node.Item.Source as CppCodeModel;
            bool isBuildFolder = model is CppCodeModel.KbuildDirectory || model is CppCodeModel.ModuleDirectory;
            if (command is KernelCommand kernelCommand)
            {
                if (isBuildFolder && kernelCommand == KernelCommand.OpenMakefile)
                    return true;
                if (kernelCommand == KernelCommand.OpenShell)
                    return true;
            }
            return null;
        }

        public object Tag => Data;
        void CommandHandlerBase.HandleCommand(CommandContext args, object command) => HandleFileCommand(args, command);
        bool? CommandHandlerBase.QueryCommandState(object command) => GetFileCommandState(command);
    }
}

internal class ProjectRootNode : RootNodeBase
{
    public ProjectRootNode(KernelProject project)
        : base(project, new RootCommandHandler(project))
    {
    }

    /// <summary>
    /// Clears the children each time. Configuring and Failed each add one status item, and any
    /// other state leaves the root empty.
    /// </summary>
    public void ShowState(ProjectState state)
    {
        Children.Clear();
        switch (state)
        {
            case ProjectState.Configuring:
                Children.Add(new RefreshStateItem(Commands));
                return;
            case ProjectState.Failed:
                Children.Add(new ErrorStateItem(Commands));
                return;
        }
    }

    private class RefreshStateItem : RootNodeBase.StatusItem
    {
        public RefreshStateItem(CommandHandlerBase commands)
            : base(commands)
        {
        }

        public override StatusKind Kind => StatusKind.FromIndex(1);

        public override bool RunCleanup()
        {
            // Opens the kernel output pane and disposes the returned handle at once.
            using (IdeHost.Instance.Services.OpenLog(OutputPaneKind.Kernel, true))
            {
            }
            return true;
        }
    }

    private class ErrorStateItem : RootNodeBase.ErrorItem
    {
        public ErrorStateItem(CommandHandlerBase commands)
            : base(commands, null)
        {
        }

        public override StatusKind Kind => StatusKind.FromIndex(2);
    }

    private class RootCommandHandler : CommandHandlerBase
    {
        KernelProject owner;

        public RootCommandHandler(KernelProject project)
        {
            owner = project;
        }

        public object Tag => KernelCommand.ProjectRoot;

        public void HandleRootCommand(CommandContext args, object command)
        {
            if (command is KernelCommand kernelCommand)
            {
                switch (kernelCommand)
                {
                    case KernelCommand.CancelConfiguration:
                        owner.CancelConfiguration();
                        return;
                    case KernelCommand.Reconfigure:
                        owner.Reconfigure();
                        return;
                    case KernelCommand.ShowOutput:
                        // Opening and disposing the kernel log brings its output pane into view.
                        IdeHost.Instance.Services?.OpenLog(OutputPaneKind.Kernel, true)?.Dispose();
                        return;
                }
            }
        }

        /// <summary>
        /// Cancel is enabled only while configuring and Reconfigure only when not configuring.
        /// ShowOutput is always enabled, and other commands return null.
        /// </summary>
        public bool? GetRootCommandState(object command)
        {
            if (command is KernelCommand kernelCommand)
            {
                switch (kernelCommand)
                {
                    case KernelCommand.CancelConfiguration:
                        return owner.status.State == ProjectState.Configuring;
                    case KernelCommand.ShowOutput:
                        return true;
                    case KernelCommand.Reconfigure:
                        return !(owner.status.State == ProjectState.Configuring);
                    default:
                        return null;
                }
            }
            return null;
        }

        void CommandHandlerBase.HandleCommand(CommandContext args, object command) => HandleRootCommand(args, command);
        bool? CommandHandlerBase.QueryCommandState(object command) => GetRootCommandState(command);
    }
}

/// <summary>
/// Base for nodes that wrap an item of a reference type. Each node creates its own
/// ProjectNodeFactory.
/// </summary>
internal abstract class TypedKernelNode<_UnderlyingType> : FileItemBase<_UnderlyingType, KernelProject, LinuxKernelHost.ImageIndex, CppCodeModel> where _UnderlyingType : class
{
    protected TypedKernelNode(KernelProject project, string name, LinuxKernelHost.ImageIndex closedIcon, LinuxKernelHost.ImageIndex openIcon, _UnderlyingType item)
        : base(project, name, closedIcon, openIcon, new ProjectNodeFactory(), item, false)
    {
    }
}
