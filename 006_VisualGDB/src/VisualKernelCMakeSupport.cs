using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static CMakeServerClient;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

/// <summary>
/// Common base that passes the project's feature set down. Items are manual unless a subclass
/// passes false.
/// </summary>
internal abstract class SourceItemBase : SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>
{
    protected SourceItemBase(CMakeProject support, bool manual = true) : base(support, support.ProjectFeatures, manual) { }
}

internal class FolderItem : SourceItemBase
{
    /// <summary>
    /// Describes one directory to mirror. Path doubles as its unique id, and a null Filter shows
    /// every child.
    /// </summary>
    public class FolderEntry : BuildTarget
    {
        public Predicate<ChildDescriptor> Filter;
        public string Name;
        public string Path;
        public CMakeIcons.ImageIndex? Icon;

        public string UniqueID => Path;
    }

    /// <summary>
    /// The only information a filter sees about a child: its bare file name and whether it is a
    /// directory.
    /// </summary>
    public class ChildDescriptor
    {
        public bool IsFolder;
        public string Name;
    }

    public class BrowseObject
    {
        public readonly FolderItem _Item;

        public BrowseObject(FolderItem item) { _Item = item; }

        [LocalizedProperty(DescriptionKey = "AbsolutePath", DisplayNameKey = "AbsolutePath", Order = -100, ReadOnly = true, PropertyNameKey = "Path", ValueKey = "Path")]
        public string Path
        {
            get => _Item.entry.Path;
        }
    }

    readonly FolderEntry entry;

    public FolderItem(CMakeProject support, FolderEntry entry) : base(support, true)
    {
        this.entry = entry;
        // A custom icon replaces only the collapsed icon; the expanded icon is set only when the
        // default folder icons are used.
        if (entry.Icon.HasValue)
            Metadata = entry.Icon.Value;
        else
        {
            Metadata = CMakeIcons.ImageIndex.Folder_Normal_Closed;
            ExpandedIconIndex = CMakeIcons.ImageIndex.Folder_Normal_Open;
        }
        ItemPath = support.GetFilePath(entry.Path);
        ShortName = entry.Name;
        // Populates the children at once by matching against the node's own entry.
        MatchesSource(this.entry);
    }

    /// <summary>
    /// Accepts only a FolderEntry with the same Path and then rebuilds the children from disk.
    /// Subfolders become new FolderEntry objects that carry the same filter, so the filter applies
    /// at every depth. The two listings sit in separate try blocks, so if the directory is missing
    /// or unreadable the node simply gets fewer or no children, and a failure listing folders does
    /// not stop the file listing.
    /// </summary>
    public override bool MatchesSource(object subItem)
    {
        if ((subItem as FolderEntry)?.Path != entry.Path)
            return false;

        var item = new List<BuildTarget>();

        try
        {
            foreach (var path in System.IO.Directory.GetDirectories(entry.Path))
            {
                if (entry.Filter == null || entry.Filter(new ChildDescriptor { IsFolder = true, Name = System.IO.Path.GetFileName(path) }))
                    item.Add(new FolderEntry { Filter = entry.Filter, Path = path, Name = System.IO.Path.GetFileName(path) });
            }
        }
        catch { }
        try
        {
            // Files are enumerated from the matcher's FolderPath, and each disk path is passed
            // through the matcher before it becomes a file node.
            var matcher = new PathMatcher(entry.Path, ItemSortOrder.c);
            foreach (var path in System.IO.Directory.GetFiles(matcher.FolderPath))
            {
                if (entry.Filter == null || entry.Filter(new ChildDescriptor { IsFolder = false, Name = System.IO.Path.GetFileName(path) }))
                {
                    item.Add(new SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode(matcher.b(path), null)
                    { Order = (int)CMakeIcons.ImageIndex.File_Generic });
                }
            }
        }
        catch { }

        // Runs even when both listings failed, which leaves the node with an empty child list
        // instead of stale children.
        UpdateChildren(item);
        return true;
    }

    /// <summary>
    /// Builds the property-grid object, which shows the folder's absolute path as a read-only
    /// value.
    /// </summary>
    public override BrowseObjectBase Validate() => new ObjectDescriptor(new BrowseObject(this), Label, "Folder Properties");
}

internal class ArtifactItem : SourceItemBase
{
    public class BrowseObject
    {
        public readonly ArtifactItem _Item;

        public BrowseObject(ArtifactItem sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string FullPath => _Item.output?.FullPath;
    }

    readonly Message.Reply.CodeModel.Artifact output;

    /// <summary>
    /// Reference-category node for one build output. The output must be non-null because its
    /// FullPath is read straight away.
    /// </summary>
    public ArtifactItem(CMakeProject support, Message.Reply.CodeModel.Artifact output) : base(support, false)
    {
        Source = ItemCategory.Reference;
        Metadata = CMakeIcons.ImageIndex.File_Gear;
        ItemPath = support.GetFilePath(output.FullPath);
        this.output = output;
        MatchesSource(output);
    }

    /// <summary>
    /// A match requires an Artifact with the same FullPath. Unlike FolderItem, a match rebuilds no
    /// children.
    /// </summary>
    public override bool MatchesSource(object subItem)
    {
        if (!(subItem is Message.Reply.CodeModel.Artifact a))
            return false;

        if (a.FullPath != output.FullPath)
            return false;

        return true;
    }

    public override BrowseObjectBase Validate() => new ObjectDescriptor(new BrowseObject(this), Label, "Additional Output");
}

internal abstract class CodeModelGroup<_UnderlyingType> : GroupNodeBase<_UnderlyingType, CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>, IItemExpandable
    where _UnderlyingType : class
{
    /// <summary>
    /// Base for the code-model groups. Each subclass supplies the display name and the child list
    /// from its underlying object.
    /// </summary>
    protected CodeModelGroup(CMakeProject support, string name, CMakeIcons.ImageIndex imageIndex, CMakeIcons.ImageIndex selectedImageIndex, _UnderlyingType parent)
        : base(support, name, imageIndex, selectedImageIndex, support.ProjectFeatures, parent, false)
    {

    }

    /// <summary>The handler of the commands on the group's items (remove, rename); null when its items have none.</summary>
    public IItemCommands ItemCommands { get; protected set; }
}

internal class ArtifactListGroup : CodeModelGroup<Message.Reply.CodeModel.ArtifactList>
{
    public ArtifactListGroup(CMakeProject support, Message.Reply.CodeModel.ArtifactList parent)
        : base(support, "Additional Outputs", CMakeIcons.ImageIndex.Folder_Output_Closed, CMakeIcons.ImageIndex.Folder_Output_Open, parent)
    {
        ItemPath = new FilePath($"cmake://{parent.RelatedTarget?.FullPath}/outputs");
    }

    protected override string GetName(Message.Reply.CodeModel.ArtifactList target) => target.RelatedTarget?.name;

    protected override IEnumerable<BuildTarget> LoadChildren(Message.Reply.CodeModel.ArtifactList item)
    {
        // Only non-primary artifacts are listed, each cast to a build target so it can become a
        // child node.
        return item.Artifacts.Where(a => !a.IsPrimary).Cast<BuildTarget>();
    }
}

internal class ReferenceListGroup : CodeModelGroup<Message.Reply.CodeModel.ReferenceList>, CommandHandlerBase
{
    public ReferenceListGroup(CMakeProject support, Message.Reply.CodeModel.ReferenceList parent)
        : base(support, "References", CMakeIcons.ImageIndex.Reference, CMakeIcons.ImageIndex.Reference, parent)
    {
        ItemPath = new FilePath($"cmake://{parent.RelatedTarget?.FullPath}/references");
        // Setting Context to itself makes the group answer its own folder menu through the members
        // below.
        Context = this;
    }

    public object Command => CommandId.ReferencesFolderMenu;

    /// <summary>
    /// The only command acted on is ManageReferences, which is passed to the code-model proxy for
    /// the list's target; every other command is ignored.
    /// </summary>
    public void HandleCommand(CommandContext b, object a)
    {
        switch (a)
        {
            case CommandId paction when paction == CommandId.ManageReferences:
                Project.CodeModelProxy.ManageReferences(Underlying.RelatedTarget);
                break;
        }
    }

    public bool? QueryCommandState(object a)
    {
        switch (a)
        {
            case CommandId paction when paction == CommandId.ManageReferences:
                return true;
        }
        return null;
    }


    protected override string GetName(Message.Reply.CodeModel.ReferenceList a)
    {
        return a.RelatedTarget?.name;
    }

    protected override IEnumerable<BuildTarget> LoadChildren(Message.Reply.CodeModel.ReferenceList a)
    {
        // Combines the stored references with edits not yet applied. For example, references A and
        // B with B pending removal and C pending addition give A, C. Removed entries are matched
        // by FullPath.
        var g = Project.CodeModelProxy.GetPendingChanges(a.RelatedTarget);
        if (g == null)
            return a?.References?.ToArray();

        return a.References.EnsureNotNull().Where(r => !g.RemovedReferences.Contains(r.FullPath)).Concat(g.AddedReferences.Values)?.ToArray();
    }
}

/// <summary>
/// Acts as its own command handler, item-command provider and callback for the new-item window. Its
/// underlying entry list holds paths relative to the project file's directory.
/// </summary>
internal class NatvisGroup : CodeModelGroup<CMakeProject.ExtraSettingsFileSource>, CommandHandlerBase, IItemCommands, VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.INewProjectWindowItemCallbacks, INodeMetadata
{
    public object Command => null;

    public NatvisGroup(CMakeProject support, CMakeProject.ExtraSettingsFileSource parent) : base(support, "Natvis Files", CMakeIcons.ImageIndex.Folder_Filter_Closed, CMakeIcons.ImageIndex.Folder_Filter_Open, parent)
    {
        ItemCommands = this;
        Context = this;
        ItemPath = new FilePath($"cmake://natvis_files");
    }

    protected override string GetName(CMakeProject.ExtraSettingsFileSource target) => Project.ActiveContext?.ProjectName;

    /// <summary>
    /// The file source builds its own file nodes, with this group passed in as their owner.
    /// </summary>
    protected override IEnumerable<BuildTarget> LoadChildren(CMakeProject.ExtraSettingsFileSource item) => item.GetFileNodes(this).ToArray();

    public bool? QueryCommandState(object a)
    {
        switch (a)
        {
            case CommandId.AddNewItem:
            case CommandId.AddExistingItem:
                return true;
            default:
                return null;
        }
    }

    /// <summary>
    /// AddNewItem offers a single natvis template starting in the project file's directory, then
    /// creates and registers the file. AddExistingItem opens a multi-select dialog filtered to
    /// .natvis, and cancelling it changes nothing.
    /// </summary>
    public void HandleCommand(CommandContext b, object a)
    {
        switch (a)
        {
            case CommandId.AddNewItem: //Add new item
                AddCreatedItem(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Run(new[] { new VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.Item
            {
                Name = "Debugger Visualization File", FileNameBase = "natvis.natvis", Type = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.ItemType.GenericFile,
            }}, System.IO.Path.GetDirectoryName(Project.ProjectFilePath), this));
                break;
            case CommandId.AddExistingItem: //Add existing items
                var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Natvis files (*.natvis)|*.natvis", InitialDirectory = System.IO.Path.GetDirectoryName(Project.ProjectFilePath), Title = "Add Natvis files", Multiselect = true };
                if (dlg.ShowDialog() == true)
                    AddExistingItem(dlg.FileNames);
                break;
        }
    }

    /// <summary>
    /// Stores each path relative to the project file's directory and skips entries already in the
    /// list. It then saves the list through SetExtraFiles and refreshes the children from the
    /// updated source.
    /// </summary>
    void AddExistingItem(string[] paths)
    {
        var directory = System.IO.Path.GetDirectoryName(Project.ProjectFilePath);
        Underlying.Entries.AddRange(paths.Select(p => PathHelper.MakeRelative(directory, p, false)).Where(p => !Underlying.Entries.Contains(p)));
        Project.SetExtraFiles(Underlying);
        MatchesSource(Underlying);
    }

    void AddCreatedItem(VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow.RunResult res)
    {
        var fullPath = System.IO.Path.Combine(res.Location, res.FinalName);
        // Writes an empty AutoVisualizer skeleton; File.WriteAllText replaces any existing file at
        // that path.
        System.IO.File.WriteAllText(fullPath, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<AutoVisualizer xmlns=\"http://schemas.microsoft.com/vstudio/debugger/natvis/2010\">\n</AutoVisualizer>");
        AddExistingItem(new[] { fullPath });
    }

    public void RemoveItem(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode item)
    {
        // Removes every entry equal to the item's relative path using a case-sensitive invariant
        // comparison. Only the list entry goes and no file is deleted; saving and refreshing
        // happen only if at least one entry was removed.
        if (Underlying.Entries.RemoveAll(a => StringComparer.InvariantCulture.Compare(a, item.RelativePath) == 0) > 0)
        {
            Project.SetExtraFiles(Underlying);
            MatchesSource(Underlying);
        }
    }
    /// <summary>
    /// Replaces only the file-name part of the first matching entry. For example, "vis/old.natvis"
    /// renamed to "new.natvis" finds the last separator at index 3 and gives "vis/new.natvis",
    /// while an entry with no separator becomes just the new name. The returned operation holds
    /// both paths resolved through the matcher, and an item not in the list gives the default
    /// value.
    /// </summary>
    public FileOperation RenameItem(SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode item, string fileName)
    {
        for (int i = 0; i < Underlying.Entries.Count; i++)
        {
            if (StringComparer.InvariantCulture.Compare(Underlying.Entries[i], item.RelativePath) == 0)
            {
                string oldPath = Underlying.Entries[i];
                string newPath = oldPath;
                if (newPath.LastIndexOfAny(new[] { '\\', '/' }) is int j && j != -1)
                    newPath = newPath.Substring(0, j + 1) + fileName;
                else
                    newPath = fileName;
                Underlying.Entries[i] = newPath;
                // The node's own path is updated directly, because this method does not rebuild
                // the children through MatchesSource.
                item.SetRelativePath(newPath);
                Project.SetExtraFiles(Underlying);
                return new FileOperation { Source = FilePath.FromRaw(Underlying.Matcher.d(oldPath)), Target = FilePath.FromRaw(Underlying.Matcher.d(newPath)) };
            }
        }
        return default;
    }

    public bool FileExists(string newPath) => System.IO.File.Exists(Underlying.Matcher.d(newPath));
    public string GetUniqueItemName(string prefix, string extension)
    {
        // The unique name is made inside the project directory from the prefix and extension
        // joined together.
        return Project.MakeUniqueFileName(Project.ProjectDirectory, prefix + extension, false);
    }

    public string BrowseForFolder(string initialPath)
    {
        return Project.BrowseForFolder(new FilePath(initialPath, initialPath, false)).Path;
    }

    public bool AcceptsItem(object parameter)
    {
        return true;
    }
}

internal class CMakeFilesGroup : CodeModelGroup<Message.Reply.BuildFiles>
{
    public CMakeFilesGroup(CMakeProject support, Message.Reply.BuildFiles parent)
        : base(support, "CMake Files", CMakeIcons.ImageIndex.Folder_CMake_Closed, CMakeIcons.ImageIndex.Folder_CMake_Open, parent)
    {
        ItemPath = new FilePath($"cmake://cmake_files");
    }

    protected override string GetName(Message.Reply.BuildFiles item) => Project.ActiveContext?.ProjectName;

    SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode[] CreateItems(Message.Reply.BuildFiles item)
    {
        // Returns null when there is no data or no source directory, and LoadChildren passes that
        // null on as no children.
        if (item == null || item.sourceDirectory == null)
            return null;
        var path = new PathMatcher(item.sourceDirectory, Project.Platform);

        // Drops entries flagged as CMake or temporary, then flattens every source of each
        // remaining entry into a file node whose path is resolved against the source directory.
        return item.buildFiles.EnsureNotNull().Where(b => !b.isCMake && !b.isTemporary).SelectMany(b => b.sources.Select(s => new SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode(path.b(s), this){Order = (int)CMakeIcons.ImageIndex.File_CMake})).ToArray();
    }

    protected override IEnumerable<BuildTarget> LoadChildren(Message.Reply.BuildFiles item)
    {
        var children = CreateItems(item);
        if (children == null)
            return null;

        return SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.ArrangeItemsWithOptions(children, null, Project.DisplayOptions, null);
    }

    /// <summary>
    /// Builds a fresh set of nodes from the current underlying data on each call; the tree's own
    /// children are not reused.
    /// </summary>
    public SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode[] GetBuildFileItems() => CreateItems(Underlying);
}

internal class ResourceDirectoryItem : CodeModelGroup<FallbackHandler>, IFolderActions
{
    public ResourceDirectoryItem(CMakeProject support, FallbackHandler parent) : base(support, parent.a?.Name, CMakeIcons.ImageIndex.Folder_Resource_Closed, CMakeIcons.ImageIndex.Folder_Resource_Open, parent)
    {
        ItemPath = new FilePath(parent.UniqueID);
    }

    /// <summary>
    /// Also requires the resource directory's name to equal this node's short name before the base
    /// check runs. A renamed directory therefore no longer matches this node.
    /// </summary>
    public override bool MatchesSource(object a)
    {
        if (!(a is FallbackHandler ci))
            return false;

        if (ShortName != ci.a.Name)
            return false;
        return base.MatchesSource(a);
    }

    public VisualGDB.Core.CMakeClient.ResourceDirectoryReference ResourceDirectory => Underlying.a;
    public ItemStyle Category => ItemStyle.c;
    public string Tooltip => null;
    public bool IsReadOnly => false;

    protected override string GetName(FallbackHandler a) => a.a.Name;

    protected override GroupNodeBase<FallbackHandler, CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.BrowseObject CreateBrowseObject() => new BrowseObject(this);

    public class BrowseObject : GroupNodeBase<FallbackHandler, CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.BrowseObject
    {
        public readonly ResourceDirectoryItem _Item;

        public BrowseObject(ResourceDirectoryItem item) : base(item) { _Item = item; }

        [LocalizedProperty(ValueKey = "Name", PropertyNameKey = "Name", Order = 15, DescriptionKey = "ResourceDirectoryName", DisplayNameKey = "ResourceDirectoryName")]
        public string Name
        {
            get => _Item.ResourceDirectory.Name;
            // Each property setter writes into the shared resource-directory settings and calls
            // ApplyChanges at once, so every single edit triggers a configuration update and a
            // refresh.
            set
            {
                _Item.ResourceDirectory.Name = value;
                _Item.ApplyChanges();
            }
        }

        [LocalizedProperty(ValueKey = "RelativePath", PropertyNameKey = "RelativePath", Order = 20, DescriptionKey = "RelativePath", DisplayNameKey = "RelativePath")]
        public string RelativePath
        {
            get => _Item.ResourceDirectory.RelativePath;
            set
            {
                _Item.ResourceDirectory.RelativePath = value;
                _Item.ApplyChanges();
            }
        }

        [LocalizedProperty(ValueKey = "FileMasks", PropertyNameKey = "FileMasks", Order = 25, DescriptionKey = "FileMasks", DisplayNameKey = "FileMasks")]
        public string FileMasks
        {
            get => _Item.ResourceDirectory.FileMasks;
            set
            {
                _Item.ResourceDirectory.FileMasks = value;
                _Item.ApplyChanges();
            }
        }

        [LocalizedProperty(ValueKey = "IncludeSubdirectories", PropertyNameKey = "IncludeSubdirectories", Order = 30, DescriptionKey = "IncludeSubdirectories", DisplayNameKey = "IncludeSubdirectories")]
        public bool IncludeSubdirectories
        {
            get => _Item.ResourceDirectory.IncludeSubdirectories;
            set
            {
                _Item.ResourceDirectory.IncludeSubdirectories = value;
                _Item.ApplyChanges();
            }
        }
    }

    /// <summary>
    /// The settings are found by the target's name. If that target has no resource-directory list,
    /// nothing is removed and no refresh is requested.
    /// </summary>
    public void RemoveFromTarget(bool a)
    {
        var settings = Project.TargetSettings.GetOrDefault(PipelineTargetItem.GetTargetName(Underlying.c));
        if (settings.ResourceDirectories != null)
        {
            settings.ResourceDirectories.Remove(Underlying.a);
            ApplyChanges();
        }
    }

    /// <summary>
    /// Requests the configuration-file update first and then refreshes the project.
    /// </summary>
    void ApplyChanges()
    {
        Project.RequestConfigurationFileUpdate();
        Project.RefreshProject(true);
    }

    /// <summary>
    /// Renaming through the tree is refused with NotSupportedException, and label edits are
    /// ignored; the name changes only through the Name property.
    /// </summary>
    public void Rename(string a) => throw new NotSupportedException();
    public void SetLabel(string a) { }

    protected override IEnumerable<BuildTarget> LoadChildren(FallbackHandler item)
    {
        var children = GetItems();
        if (children == null)
            return null;

        return SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.ArrangeItemsWithOptions(children, null, Project.DisplayOptions, null);
    }

    public SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode[] GetItems() => CreateItems(Underlying);
    /// <summary>
    /// Creates one generic-file node per element of the handler's b sequence, with this group as
    /// the owner.
    /// </summary>
    SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode[] CreateItems(FallbackHandler item)
    {
        return item.b.Select(e => new SourceNodeBase<CMakeProject, CMakeIcons.ImageIndex, Message.Reply.CodeModel.Target>.FileNode(e, this) {Order = (int)CMakeIcons.ImageIndex.File_Generic}).ToArray();
    }
}
