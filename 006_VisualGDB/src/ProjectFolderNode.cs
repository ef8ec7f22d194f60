/*
 * Builds the solution-tree nodes for a CMake project. These include folders for outputs,
 * references, source groups, CMake input files and resource directories, leaf nodes for output
 * artifacts and loading packages, and the action node shown while the project loads or after it
 * fails. Each CMakeFolderNode subclass wraps one model object, names itself through GetName and
 * builds its children through GetChildItems. Nodes that accept menu commands set Context, and
 * sometimes Toolchain, to themselves or to a handler, and answer QueryCommandState with true for
 * the commands they take and null for all others. Edits go through Project.EditManager or the
 * target-specific settings and are followed by a configuration update or a tree refresh.
 */
using Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Core.CMakeClient;
using static MeldeTia.Tools.DataExtensions;

/// <summary>
/// Plain folder node that passes its directory's own node factory to the base, together with the
/// open and closed folder icons.
/// </summary>
internal class ProjectFolderNode : ProjectItemNode4<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
    public ProjectFolderNode(ProjectBase directory, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.VirtualNode parent) : base(directory, directory.NodeFactory, parent, ProjectHost.ImageIndex.Folder_Normal_Open, ProjectHost.ImageIndex.Folder_Normal_Closed)
    {
    }
}

/// <summary>
/// Leaf node for one build output artifact, shown as a reference with a gear icon.
/// </summary>
class SourceFileNode : ProjectItemNode
{
    /// <summary>
    /// The artifact this node stands for; MatchesSource compares other artifacts against its
    /// Path.FullPath.
    /// </summary>
    internal ProjectModel.OutputArtifact Output;

    public SourceFileNode(ProjectBase host, ProjectModel.OutputArtifact output) : base(host, false)
    {
        Source = ItemCategory.Reference;
        Metadata = ProjectHost.ImageIndex.File_Gear;
        ItemPath = host.GetFilePath(output.Path?.FullPath);
        Output = output;
        MatchesSource(output);
    }

    /// <summary>
    /// An object matches only when it is an OutputArtifact with the same full path; two artifacts
    /// that both have a null path also match, since null equals null.
    /// </summary>
    public override bool MatchesSource(object o)
    {
        var input = o as ProjectModel.OutputArtifact;
        if (input == null)
            return false;

        if (input.Path?.FullPath != Output.Path?.FullPath)
            return false;
        return true;
    }

    /// <summary>
    /// Wraps the node's BrowseObject in an item set under the label "Additional Output".
    /// </summary>
    public override BrowseObjectBase Validate()
    {
        return new ItemSet(new BrowseObject(this), Label, "Additional Output");
    }

    public class BrowseObject
    {
        private readonly SourceFileNode _Item;

        public BrowseObject(SourceFileNode sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        /// <summary>
        /// Null when either Output or its Path is null.
        /// </summary>
        public string FullPath => _Item.Output?.Path?.FullPath;
    }
}

/// <summary>
/// Common base for CMake folder nodes: every subclass gets the host's NodeFactory and passes false
/// as the last base flag.
/// </summary>
abstract class CMakeFolderNode<_UnderlyingType> : FileItemBase<_UnderlyingType, ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> where _UnderlyingType : class
{
    protected CMakeFolderNode(ProjectBase host, string defaultName, ProjectHost.ImageIndex closedIcon, ProjectHost.ImageIndex openIcon, _UnderlyingType item) : base(host, defaultName, closedIcon, openIcon, host.NodeFactory, item, false)
    {
    }
}

/// <summary>
/// Folder that lists a target's outputs and hides the internal ones.
/// </summary>
class AdditionalOutputsNode : CMakeFolderNode<ProjectModel.OutputList>
{
    public AdditionalOutputsNode(ProjectBase host, ProjectModel.OutputList target) : base(host, "Additional Outputs", ProjectHost.ImageIndex.Folder_Output_Closed, ProjectHost.ImageIndex.Folder_Output_Open, target)
    {
        ItemPath = new FilePath("cmake://" + target.Target?.Title + "/outputs");
    }

    protected override string GetName(ProjectModel.OutputList converted) => converted.Target?.Info.name;

    protected override IEnumerable<BuildRequest3> GetChildItems(ProjectModel.OutputList apiItem)
    {
        // Only outputs with IsInternal false become children.
        return (from o in apiItem.Outputs where !o.IsInternal select o).Cast<BuildRequest3>();
    }
}

/// <summary>
/// Folder of a target's link references; it merges pending edits into the list and handles the
/// ManageReferences menu command.
/// </summary>
class ReferencesNode : CMakeFolderNode<ProjectModel.ReferenceList2>, CommandHandlerBase
{
    public ReferencesNode(ProjectBase host, ProjectModel.ReferenceList2 group) : base(host, "References", ProjectHost.ImageIndex.Reference, ProjectHost.ImageIndex.Reference, group)
    {
        // Path pattern matches AdditionalOutputsNode's, with "/references" in place of "/outputs".
        ItemPath = new FilePath("cmake://" + group.target?.Title + "/references");
        // Making the node its own Context routes its menu commands to HandleCommand and
        // QueryCommandState below.
        Context = this;
    }

    public object ItemTypeTag => CommandId.ReferencesFolderMenu;

    /// <summary>
    /// Only ManageReferences is acted on; non-CommandId objects and other commands return without
    /// effect.
    /// </summary>
    public void HandleCommand(CommandContext a, object b)
    {
        if (!(b is CommandId))
            return;
        var cmd = (CommandId)b;
        if (cmd == CommandId.ManageReferences)
        {
            Project.EditManager.ManageReferences(source.target);
            return;
        }
    }

    /// <summary>
    /// Reports ManageReferences as enabled and returns null for every other command or
    /// non-CommandId object.
    /// </summary>
    public bool? QueryCommandState(object a)
    {
        if (!(a is CommandId))
            return null;
        var cmd = (CommandId)a;
        if (cmd == CommandId.ManageReferences)
            return true;
        
        return null;
    }

    protected override string GetName(ProjectModel.ReferenceList2 item) => item.target?.Info.name;

    protected override IEnumerable<BuildRequest3> GetChildItems(ProjectModel.ReferenceList2 item)
    {
        // Edits not yet written are applied over the links reported by CMake: keys listed in RemovedReferences are
        // removed and the values in AddedReferences are appended. Example: links {A,B} with RemovedReferences={B} and AddedReferences={C} show
        // as A, C.
        var settings = Project.EditManager.GetEditableTarget(item.target);
        IEnumerable<BuildRequest3> children;
        // With no pending edits the CMake-reported links are used as they are, and children
        // becomes null when item or links is null.
        if (settings == null)
            children = item?.links?.ToArray();
        else
        {
            // EnsureNotNull turns null links into an empty sequence, so pending additions still
            // appear for a target that has no reported links.
            children = ((item?.links).EnsureNotNull().Where(i => !settings.RemovedReferences.Contains(i.Key)).Concat(settings.AddedReferences.Values)).ToArray();
        }

        // Hook for subclasses to replace the sequence; the default implementation leaves it
        // unchanged.
        FilterChildren(ref children);
        return children;
    }

    protected virtual void FilterChildren(ref IEnumerable<BuildRequest3> children)
    {

    }
}

/// <summary>
/// Source group folder backed by an IItemBase; it handles Add New Item and Add Existing Item and
/// serves as the callback object for the add-new-item window.
/// </summary>
internal class SourceFolderNode : CMakeFolderNode<IItemBase>, CommandHandlerBase, Decoration, VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.INewProjectWindowItemCallbacks
{
    public object ItemTypeTag => null;

    public SourceFolderNode(ProjectBase host, IItemBase filesConfig) : base(host, filesConfig.DisplayName, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open, filesConfig)
    {
        // The node acts as both its own Toolchain and its own Context.
        Toolchain = this;
        Context = this;
        ItemPath = new FilePath(filesConfig.UniqueID);
    }

    /// <summary>
    /// Returns the project root node's label; the displayed ShortName is instead taken from
    /// DisplayName in MatchesSource.
    /// </summary>
    protected override string GetName(IItemBase item) => Project.RootNode?.Label;

    protected override IEnumerable<BuildRequest3> GetChildItems(IItemBase parentItem)
    {
        // Every child becomes a FileNode ordered by the parent item's SortOrder.
        return parentItem.GetChildren().Select(f => new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode(f, parentItem, AccessFlags4.None) { Order = parentItem.SortOrder }).ToArray();
    }

    /// <summary>
    /// This node uses ResultCode values rather than CommandId and enables only the two add
    /// commands.
    /// </summary>
    public bool? QueryCommandState(object a)
    {
        if (!(a is ResultCode))
            return null;
        var cmd = (ResultCode)a;
        if (cmd == ResultCode.AddNewItem || cmd == ResultCode.AddExistingItem)
            return true;
        
        return null;
    }

    public void HandleCommand(CommandContext a, object b)
    {
        if (!(b is ResultCode))
            return;
        var cmd = (ResultCode)b;
        // Shows the add-new-item window for the source's templates, starting in the project file's
        // directory, and passes the result on to create the file.
        if (cmd == ResultCode.AddNewItem)
            OncreateNewOtherFile(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Run(source.Templates, Path.GetDirectoryName(Project.ProjectFilePath), this));
        else if (cmd == ResultCode.AddExistingItem)
        {
            ItemIcon icon = source.Icon;
            // The file filter and dialog title come from the source's icon; several files may be
            // selected at once.
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = icon.FileFilter, 
                InitialDirectory = Path.GetDirectoryName(Project.ProjectFilePath),
                Title = icon.DialogTitle,
                Multiselect = true };
            // ShowDialog returns a bool?, so false and null both count as a cancelled dialog.
            if (dlg.ShowDialog() == true )
            {
                OnNewFilesCreated(dlg.FileNames);
            }
        }
    }

    /// <summary>
    /// After adding the files, MatchesSource is run again so that ShortName and the change
    /// subscription are refreshed.
    /// </summary>
    private void OnNewFilesCreated(string[] fileNames)
    {
       source.AddFiles(fileNames);
       MatchesSource(source);
    }

    /// <summary>
    /// The handler is detached before it is reattached, so repeated calls keep at most one
    /// ItemChanged subscription.
    /// </summary>
    public override bool MatchesSource(object o)
    {
        if (source != null)
            source.ItemChanged -= OnFilesConfigUpdated;
        
        // The UniqueID is captured before the base check; if the base leaves source with a
        // different non-null UniqueID than before, the match is rejected.
        var convertedItem = source?.UniqueID;
        if (!base.MatchesSource(o))
            return false;
        if (convertedItem != source?.UniqueID && convertedItem != null)
            return false;
        
        base.ShortName = source?.DisplayName;
        
        if (source != null)
            source.ItemChanged += OnFilesConfigUpdated;

        return true;
    }

    /// <summary>
    /// Events from any object other than the current source are ignored.
    /// </summary>
    void OnFilesConfigUpdated(object sender, StatusEventArgs e)
    {
        if (sender == source)
            MatchesSource(source);
    }

    /// <summary>
    /// Creates the chosen file on disk, adds it to the source, then opens it through the project
    /// registry when one is available.
    /// </summary>
    private void OncreateNewOtherFile(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult result)
    {
        var path = Path.Combine(result.Location, result.FinalName);
        // Throws when the chosen template's tag is not a NameHolder.
        var template = result.Item?.Tag as NameHolder ?? throw new Exception("Unexpected template tag");
        // The target directory is created first so that WriteAllText does not fail on a new
        // subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // The file's initial text is the template's Name, or empty when Name is null.
        File.WriteAllText(path, template.Name ?? "");
        OnNewFilesCreated(new[] {path});
        HostHelpers.AppServices.ProjectRegistry?.OpenFile(path, -1, -1, ExportFlags.b);
    }

    public bool FileExists(string a)
    {
        // Names are resolved through source.Context before the existence check.
        return File.Exists(source.Context.Combine(a));
    }

    public string GetUniqueItemName(string b, string a)
    {
        return Project.MakeUniqueFileName(b, a, true);
    }

    public string BrowseForFolder(string a)
    {
        return Project.BrowseForFolder(new FilePath(a, a, false)).Path;
    }
}

/// <summary>
/// Folder of the project's input files that are not flagged isCMake, resolved against the source
/// directory.
/// </summary>
class CMakeFilesNode : CMakeFolderNode<BuildFileSet>, INamed
{
    /// <summary>
    /// Fixed synthetic path, also used as this node's ItemPath.
    /// </summary>
    public string Label2 => "cmake://cmake_files";

    public CMakeFilesNode(ProjectBase host, BuildFileSet files) : base(host, "CMake Files", ProjectHost.ImageIndex.Folder_CMake_Closed, ProjectHost.ImageIndex.Folder_CMake_Open, files)
    {
        ItemPath = new FilePath(Label2);
    }

    protected override string GetName(BuildFileSet item) => Project.RootNode?.Label;

    SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] CreateFileItems(BuildFileSet files)
    {
        // Without a file set or source directory there are no items, and GetChildItems then
        // returns null as well.
        if (files == null || files.SourceDirectory == null)
            return null;

        // Each input path is resolved to a child item through this context, built from the source
        // directory and the project's sort order.
        DebugContext conv = new DebugContext(files.SourceDirectory, Project.SortOrder);
        // Distinct drops repeated inputs by default equality; every node gets Order 24.
        return (from f in files.Inputs.EnsureNotNull().Distinct() where !f.isCMake select f).ArraySelect(f => new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode(conv.GetChild(f.path), source, AccessFlags4.None) { Order = 24 });
    }

    protected override IEnumerable<BuildRequest3> GetChildItems(BuildFileSet chld)
    {
        SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] filtered = CreateFileItems(chld);
        if (filtered == null)
            return null;

        // Items are arranged with the project's ItemFlags and this node as the owner.
        return SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.ArrangeItemsWithOptions(filtered, null, Project.ItemFlags, null, this);
    }

    /// <summary>
    /// Returns the flat, unarranged items for the current source.
    /// </summary>
    public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] GetFileItems()
    {
        return CreateFileItems(source);
    }
}

/// <summary>
/// Node for one resource directory reference of a target; its properties are edited through
/// BrowseObject and it can be removed from the target's settings.
/// </summary>
class ResourceDirectoryNode : CMakeFolderNode<ProjectModel.ResourceDirectory>, IBrowsable, INamed
{
    public ResourceDirectoryReference Directory => source.Reference;
    public ConfigureResult SortOrder => ConfigureResult.e;
    public string Items => null;
    public bool Toolchain => false;
    public string Label2 => "rsrc://" + base.ItemPath.Path;

    public ResourceDirectoryNode(ProjectBase host, ProjectModel.ResourceDirectory dir) : base(host, dir.Reference?.Name, ProjectHost.ImageIndex.Folder_Resource_Closed, ProjectHost.ImageIndex.Folder_Resource_Open, dir)
    {
        ItemPath = new FilePath(dir.UniqueID);
    }

    /// <summary>
    /// A candidate must carry the same reference name as the current ShortName before the base
    /// match is tried, so a renamed directory no longer matches.
    /// </summary>
    public override bool MatchesSource(object o)
    {
        var converted = o as ProjectModel.ResourceDirectory;
        if (converted == null)
            return false;

        if (ShortName != converted.Reference.Name)
            return false;

        return base.MatchesSource(o);
    }

    protected override string GetName(ProjectModel.ResourceDirectory item) => item.Reference.Name;

    protected override FileItemBase<ProjectModel.ResourceDirectory, ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.BrowseObject CreateBrowseObjectInstance()
    {
        return new BrowseObject(this);
    }

    /// <summary>
    /// Every setter writes straight to the directory reference and then calls
    /// UpdateResourcesConfig, so each property change triggers a config update and a tree refresh.
    /// </summary>
    public class BrowseObject : FileItemBase<ProjectModel.ResourceDirectory, ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.BrowseObject
    {
        private readonly ResourceDirectoryNode _Item;

        /// <summary>
        /// Hides the base Name so that the reference's name is shown and edited.
        /// </summary>
        public new string Name
        {
            get { return _Item.Directory.Name; }
            set
            {
                _Item.Directory.Name = value;
                _Item.UpdateResourcesConfig();
            }
        }

        public string RelativePath
        {
            get { return _Item.Directory.RelativePath; }
            set
            {
                _Item.Directory.RelativePath = value;
                _Item.UpdateResourcesConfig();
            }
        }

        public string FileMasks
        {
            get { return _Item.Directory.FileMasks; }
            set
            {
                _Item.Directory.FileMasks = value;
                _Item.UpdateResourcesConfig();
            }
        }

        public bool IncludeSubdirectories
        {
            get { return _Item.Directory.IncludeSubdirectories; }
            set
            {
                _Item.Directory.IncludeSubdirectories = value;
                _Item.UpdateResourcesConfig();
            }
        }

        public BrowseObject(ResourceDirectoryNode item) : base(item)
        {
            _Item = item;
        }
    }

    SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] CreateFileItems(ProjectModel.ResourceDirectory dir)
    {
        // One FileNode per directory entry, built by CreateFileItem.
        return dir.Directories.Select(CreateFileItem).ToArray();
    }

    protected override IEnumerable<BuildRequest3> GetChildItems(ProjectModel.ResourceDirectory chld)
    {
        SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] filtered = CreateFileItems(chld);
        if (filtered == null)
            return null;

        return SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.ArrangeItemsWithOptions(filtered, null, Project.ItemFlags, null, this);
    }

    /// <summary>
    /// Returns flat items for the current source without arranging them.
    /// </summary>
    public SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] GetChildItems()
    {
        return CreateFileItems(source);
    }

    public void RemoveDirectory(bool dummy)
    {
        // Settings are looked up by the owner target's name, or by an empty name when
        // TargetNameOrEmpty finds none.
        CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings settings = Project.TargetSpecificSettings.GetOrDefault(CMakeTargetItem.TargetNameOrEmpty(source.Owner));
        // When the target has no resource directory list, nothing is removed and no update
        // happens.
        if (settings.ResourceDirectories != null)
        {
            settings.ResourceDirectories.Remove(source.Reference);
            UpdateResourcesConfig();
        }
    }

    void UpdateResourcesConfig()
    {
        // The configuration update is requested before the tree is rebuilt.
        Project.RequestConfigurationFileUpdate();
        Project.RefreshTree(true);
    }

    public void RenameItem(string path)
    {
        // Renaming is not supported and always throws; the name is changed through
        // BrowseObject.Name instead.
        throw new NotSupportedException();
    }

    public void OnRenamed(string path)
    {

    }

    SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode CreateFileItem(ChildItemNode item)
    {
        return new SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode(item, source, AccessFlags4.None) { Order = 17 };
    }
}

/// <summary>
/// Placeholder node shown as "&lt;Key&gt; (loading...)" with a package icon.
/// </summary>
class LoadingPackageNode : ProjectItemNode
{
    public LoadingPackageNode(ProjectBase host, PendingItem placeholder) : base(host,false)
    {
        ItemPath = new FilePath(placeholder.UniqueID);
        base.ShortName = $"{placeholder.Key} (loading...)";
        Metadata = ProjectHost.ImageIndex.Package;
    }

    /// <summary>
    /// Never matches any source object.
    /// </summary>
    public override bool MatchesSource(object o)
    {
        return false;
    }
}

/// <summary>
/// Base for the project's item nodes; it passes the host's NodeFactory, and allowEditing defaults
/// to true.
/// </summary>
abstract class ProjectItemNode : SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
    protected ProjectItemNode(ProjectBase host, bool allowEditing = true) : base(host, host.NodeFactory, allowEditing)
    {
    }
}

class VirtualFolderNode : VirtualFolderNode2<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
    public VirtualFolderNode(ProjectBase host, VirtualSourceFolder.BackendObject<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget> folder, IProjectBuilder<ProjectBase> window) : base(host, folder, window, folder.Folder.ClosedImage, folder.Folder.OpenImage)
    {
    }

    /// <summary>
    /// Allows Move only when every item is a FileNode whose Category is this folder's exact target
    /// object; if Backend.Target is null, items that are not FileNodes also pass, because null
    /// equals null.
    /// </summary>
    public override SetupOptions CanDrop(IEnumerable<DataItem> items)
    {
        var target = Backend.Target;
        if (items.FirstOrDefault(i => !ReferenceEquals((i as SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode)?.Category as ProjectModel.BuildTarget, target)) != null)
            return SetupOptions.None;
        else
            return SetupOptions.Move;
    }


    public override void Rename(string name)
    {        
        var host = Project;   
        // CMake source groups with a target are renamed in the edit manager; the base rename runs
        // in every case.
        if (host != null && Backend.Folder is CMakeSourceFolder vsf2 && Backend.Target != null)
            host.EditManager.RenameSourceGroup(Backend.Target, vsf2, name);
        base.Rename(name);
    }

    public override void DropItems(IEnumerable<DataItem> items, SetupOptions effect)
    {
        var host = Project;
        if (host != null)
        {
            // For CMake source groups the CMakeSourceFileItem locations are added through the edit
            // manager and the base drop is skipped; dropped items of any other type are ignored.
            if (Backend.Folder is CMakeSourceFolder vsf && Backend.Target != null)
            {
                host.EditManager.AddFilesToSourceGroup(Backend.Target, vsf, items.OfType<CMakeSourceFileItem>().Select(i => i.Item.Location).ToArray());
                return;
            }
        }
        base.DropItems(items, effect);
    }

    public override void RemoveFromParent(bool a)
    {
        // The base removal runs first, and the CMake source group is then renamed to null through
        // the edit manager.
        base.RemoveFromParent(a);
        var host = Project;
        if (host != null)
        {
            if (Backend.Folder is CMakeSourceFolder vsf && Backend.Target != null)
                host.EditManager.RenameSourceGroup(Backend.Target, vsf, null);
        }
    }
}

class SearchFolderNode : SourceFilterNode<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
    public SearchFolderNode(ProjectBase host, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode folder, ItemViewFactory known) : base(host,folder,known, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open)
    {
    }

    /// <summary>
    /// When the filter has a target, one ItemCommandHandler named after this node's Label serves as
    /// both Context and Toolchain; otherwise both are cleared.
    /// </summary>
    protected override void ApplyFilter(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FilterCategoryNode og2)
    {
        if (og2.Target != null)
        {
            var idecr = new ItemCommandHandler<ProjectBase, ProjectModel.BuildTarget>(Project, og2.Target, null) { itemName = Label };
            Context = idecr;
            Toolchain = idecr;
        }
        else
        {
            Context = null;
            Toolchain = null;
        }
    }
}

class DependencyGroupNode : SourceFolderNode2<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
    public DependencyGroupNode(ProjectBase host, SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FolderGroupNode menuItem, ItemViewFactory window) : base(host,menuItem,window, ProjectHost.ImageIndex.Folder_Normal_Closed, ProjectHost.ImageIndex.Folder_Normal_Open)
    {
    }

    protected override void ApplyFolder(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FolderGroupNode menuItem)
    {
        // ItemPath is set first because the AddItemHandler branch below is built from it.
        ItemPath = Project.GetFolderPath(menuItem.FullPath, menuItem.Target, menuItem.ParentFolder);

        // A folder with its own target gets a handler scoped to its relative path; a folder that
        // only contains BuildTarget children gets an add-item handler; any other folder gets no
        // handlers.
        if (menuItem.Target != null)
        {
            var handler = new ItemCommandHandler<ProjectBase, ProjectModel.BuildTarget>(Project, menuItem.Target, menuItem.RelativePath);
            Context = handler;
            Toolchain = handler;
        }
        else if (menuItem.ChildItems.FirstOrDefault(i => i is ProjectModel.BuildTarget) != null)
        {
            var decr = new AddItemHandler(Project, ItemPath);
            Context = decr;
            Toolchain = decr;
        }
        else
        {
            Context = null;
            Toolchain = null;
        }
    }
}

/// <summary>
/// Action node whose children depend on the build state: Loading shows a refresh entry, Failed
/// shows an error entry plus the CMake files when they are known, and every other state shows
/// nothing.
/// </summary>
class ProjectNodeActions : ProjectTreeNode
{
    public ProjectNodeActions(ProjectBase host) : base(host,new ProjectCommandHandler(host))
    {
    }

    public void UpdateActions(BuildState state)
    {
        // The list is cleared first so that repeated calls do not pile up entries.
        Items.Clear();
        switch (state)
        {
            case BuildState.Loading:
                Items.Add(new RefreshAction(handler));
                break;
            case BuildState.Failed:
                Items.Add(new SecondaryAction(handler));
                BuildFileSet files = project.CMakeFiles;
                if (files != null)
                    Items.Add(new CMakeFilesNode(project, files));
                break;
        }
    }

    class RefreshAction : ProjectTreeNode.LoadingNodeBase
    {
        public RefreshAction(CommandHandlerBase host): base(host)
        {
        }

        public override OptionalInt Metadata => OptionalInt.FromInt(1);

        /// <summary>
        /// Acquires the CMake output pane and disposes it at once, then reports success.
        /// </summary>
        public override bool Validate2()
        {
            using (HostHelpers.AppServices.ProjectRegistry.GetOutputPane(ProjectSettingsKeys.CMake, true))
            {
            }
            return true;
        }
    }

    class SecondaryAction : ProjectTreeNode.ErrorNodeBase
    {
        public SecondaryAction(CommandHandlerBase host) : base(host, null)
        {
        }

        public override OptionalInt Metadata => OptionalInt.FromInt(2);
    }

    class ProjectCommandHandler : CommandHandlerBase
    {
        private readonly ProjectBase Host;

        public ProjectCommandHandler(ProjectBase host)
        {
            Host = host;
        }

        public object ItemTypeTag => CommandId.ProjectActionsMenu;

        /// <summary>
        /// Maps project-level commands onto the host; a non-CommandId object and unlisted commands
        /// are ignored.
        /// </summary>
        public void HandleCommand(CommandContext caller, object command)
        {
            if (!(command is CommandId cmd))
                return;

            switch (cmd)
            {
                case CommandId.StopBuild:
                    Host.CancelBuild();
                    return;
                case CommandId.Reload:
                    Host.RaiseEvent(ProjectBase.ProjectEvent.Reload, 0);
                    return;
                case CommandId.Reconfigure:
                    Host.RaiseEvent(ProjectBase.ProjectEvent.Reconfigure, 0);
                    return;
                case CommandId.OpenLog:
                    // The ?. operators make this a no-op when there is no registry or no pane.
                    HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.CMake, true)?.Dispose();
                    return;
                case CommandId.Program:
                case CommandId.ProgramAndMonitor:
                    // One entry point serves both commands; the flag is true only for ProgramAndMonitor.
                    Host.Program(cmd == CommandId.ProgramAndMonitor, null);
                    return;
            }
        }

        /// <summary>
        /// StopBuild is enabled only while Loading, Reconfigure only after Failed, and OpenLog
        /// always.
        /// </summary>
        public bool? QueryCommandState(object command)
        {
            if (!(command is CommandId c))
                return null;
            switch (c)
            {
                case CommandId.StopBuild:
                    return Host.Status.State == BuildState.Loading;
                case CommandId.OpenLog:
                    return true;
                case CommandId.Reconfigure:
                    return Host.Status.State == BuildState.Failed;
                case CommandId.Reload:
                case CommandId.Program:
                case CommandId.ProgramAndMonitor:
                    // These commands are enabled in every state except Loading, the state that
                    // enables StopBuild.
                    return !(Host.Status.State == BuildState.Loading);
                default:
                    return null;
            }
        }
    }
}
