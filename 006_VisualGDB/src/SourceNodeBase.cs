/*
 * Provides the shared tree-node logic for project source nodes, plus static code that turns a flat
 * list of build items into a folder tree. ArrangeItemsWithOptions anchors paths at the root of the
 * first located item, adds placeholders for empty folders and calls GetItemsSorted. That method
 * recursively groups items by path segment into FolderGroupNode entries, followed by the loose
 * files. ResolveItems chooses between that tree and a flat sorted list. Each node keeps an
 * observable child collection that UpdateChildren merges against a new sorted item list, reusing
 * children whose MatchesSource accepts an item and building the rest through the item factory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using System.IO;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;
using MeldeTia.Tools;
using Dravidor.VisualGDB.CppArchitectLibrary._2013CommandPackage;

internal abstract class SourceNodeBase<_ProjectType, _IconIndexType, _TargetType> : ISessionState, IProjectNode2
where _IconIndexType : struct
where _TargetType : INamedResource
{
    /// <summary>
    /// Child nodes shown under this node; null when the node was built with createChildren false,
    /// which makes UpdateChildren throw.
    /// </summary>
    private ObservableRangeCollection<IProjectNode2> _FileItem;
    /// <summary>
    /// Builds a child node from a build item for Project; the empty-list path of UpdateChildren
    /// drops null results, and the merge path skips those items.
    /// </summary>
    private readonly IProjectBuilder<_ProjectType> _FileItemFactory;
    private bool _IsIconVisible;
    private object _Tag;
    private FilePath _URIpath;
    private string _shortname;
    private ItemCategory _Source;
    private _IconIndexType _IconIndex;
    /// <summary>
    /// Icon used when the node is expanded; null means no separate expanded icon is reported
    /// through IProjectNode2.Metadata.
    /// </summary>
    protected _IconIndexType? ExpandedIconIndex;
    private CommandHandlerBase _Context;
    private bool _IsBold;
    private Decoration _Toolchain;
    protected readonly _ProjectType Project;
    /// <summary>
    /// When true, ResolveItems returns the children of a lone top-level folder group instead of the
    /// group itself; false by default.
    /// </summary>
    protected virtual bool ShouldUnwrapSingleGroup
    {
    get
    {
    return false;
    }
    }

    public abstract bool MatchesSource(object source);

    public bool IsEnabled
    {
        get { return _IsIconVisible; }
        protected set { _IsIconVisible = value; }
    }

    public object Tag
    {
        get { return _Tag; }
        set { _Tag = value; }
    }

    public virtual SourcedPath Parent
    {
        get { return ItemPath.ToLocation(); }
    }

    public FilePath ItemPath
    {
        get { return _URIpath; }
        protected set { _URIpath = value; }
    }

    /// <summary>
    /// Falls back to the file name of ItemPath when no ShortName is set.
    /// </summary>
    public string Label
    {
        get { return ShortName ?? ItemPath.GetFileName(); }
    }

    protected string ShortName
    {
        get { return _shortname; }
        // StateChanged fires only on an actual change, with the property name ShortName.
        set {
            if (_shortname == value)
                return;

            _shortname = value;
            StateChanged?.Invoke(this, "ShortName");
        }
    }

    public ItemCategory Source
    {
        get { return _Source; }
        protected set { _Source = value; }
    }

    ObservableCollection<IProjectNode2> IProjectNode2.Items
    {
        get { return this._FileItem; }
    }

    public _IconIndexType Metadata
    {
        get { return _IconIndex; }
        protected set {
            if (_IconIndex.Equals(value))
                return;

            _IconIndex = value;
            StateChanged?.Invoke(this, "IconIndex");
        }
    }

    OptionalInt IProjectNode2.Metadata
    {
        get {
            // Converts the icon value and the optional expanded icon to ints; with no expanded
            // icon the second part is null.
            int icon = Convert.ToInt32(Metadata);
            return new OptionalInt(icon, ExpandedIconIndex.HasValue ? (int?) Convert.ToInt32(ExpandedIconIndex.Value) : null);
        }
    }

    public event LogMessageHandler StateChanged;

    public CommandHandlerBase Context
    {
        get { return _Context; }
        protected set { _Context = value; }
    }

    public bool IsRunning
    {
        get { return _IsBold; }
        set {
            if (value == _IsBold)
                return;

            _IsBold = value;
            StateChanged?.Invoke(this, "IsBold");
        }
    }

    public Decoration Toolchain
    {
        get { return _Toolchain; }
        protected set { _Toolchain = value; }
    }

    public virtual BrowseObjectBase Validate()
    {
        return null;
    }

    public virtual bool Validate2()
    {
        return true;
    }

    /// <summary>
    /// Replaces all children with the given node, or leaves the list empty when node is null.
    /// </summary>
    protected void SetSingleChild(IProjectNode2 node)
    {
        _FileItem.Clear();
        if (node != null)
            _FileItem.Add(node);
    }

    /// <summary>
    /// Merges a new ordered item list into the existing children, so that matching nodes are kept
    /// and refreshed in place rather than rebuilt.
    /// </summary>
    protected void UpdateChildren(IEnumerable<BuildRequest3> sortedChildren)
    {
        if (_FileItem == null)
            throw new InvalidOperationException("UpdateChildrenRecursively() called for a node that supports no children");

        // With no children yet, every item is built directly and null results are dropped.
        if (_FileItem.Count == 0)
            _FileItem.InsertRange(0, sortedChildren.Select(CreateNode).Where(item => item != null));
        else
        {
            // childrenPos is the index where the current item's node must end up; nodes between it
            // and a later match are removed. Example: children [A,B,C], items [B,D]. B matches at
            // index 1, so A is removed, giving [B,C]. D matches nothing from index 1, so it is
            // built and inserted, giving [B,D,C]. The trailing C is then cut, leaving [B,D].
            int childrenPos = 0;
            foreach (var item in sortedChildren)
            {
                bool foundNode = false;
                for (int j = childrenPos; j < _FileItem.Count; j++)
                {
                    // MatchesSource both tests the item and, on a match, refreshes the child from
                    // it; children of other types never match.
                    if (((_FileItem[j] as SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>)?.MatchesSource(item) ?? false))
                    {
                        foundNode = true;
                        if (j != childrenPos)
                            _FileItem.RemoveRange(childrenPos, j - childrenPos);
                        break;
                    }
                }

                if (!foundNode)
                {
                    IProjectNode2 nodeFound = _FileItemFactory.Build(Project, item);
                    // An item the factory cannot build is skipped without advancing childrenPos.
                    if (nodeFound == null)
                        continue;
                    _FileItem.Insert(childrenPos, nodeFound);
                }
                childrenPos++;
            }

            // Anything after the last placed node had no matching item and is removed.
            if (childrenPos < _FileItem.Count)
                _FileItem.RemoveRange(childrenPos, _FileItem.Count - childrenPos);
        }
    }

    /// <summary>
    /// With createChildren false no child list is made, so the node cannot take children.
    /// </summary>
    protected SourceNodeBase(_ProjectType parent, IProjectBuilder<_ProjectType> itemFactory, bool createChildren = true)
    {
        _FileItemFactory = itemFactory;

        if (createChildren)
            _FileItem = new ObservableRangeCollection<IProjectNode2>();
        Project = parent;
    }

    /// <summary>
    /// Groups items by the path segment at filterDepth, making one FolderGroupNode per distinct
    /// segment and recursing one level deeper inside it. Items with no deeper folder segment stay
    /// at this level, after the folders.
    /// </summary>
    private static BuildRequest3[] GetItemsSorted(ChildItemNode basePath, IEnumerable<BuildRequest3> files, int filterDepth, _TargetType filterOwner, ItemFlags3 options, INamed parentFolder)
    {
        BuildRequest3[] items = files.ToArray();
        // Keys are compared case-sensitively only when no item's UniqueID passes
        // PathHelper.IsValidPath.
        bool caseSensitive = items.FirstOrDefault(item => PathHelper.IsValidPath(item.UniqueID)) == null;

        var groups = items.GroupBy(item =>
            {
                string[] parts = (item as IProjectItem)?.Location?.GetSegments();
                // For segments [src, net, a.c], depth 0 gives src and depth 1 gives net; at depth
                // 2 the last segment is the file name, so the key is empty. Items without a
                // Location also get the empty key.
                if (parts == null || filterDepth >= parts.Length - 1)
                    return "";

                return parts[filterDepth];
            }, caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase).ToArray();

        // With IsSelected the folder groups are ordered by lower-cased name; otherwise they keep
        // the order in which each key first appears.
        if (options.IsSelected)
            groups = groups.OrderBy(group => group.Key?.ToLower() ?? "", ComparerFactory.Default).ToArray();

        // Folder groups come first, with single-subfolder merging controlled by IsVisible. Loose
        // items follow, minus empty-folder placeholders, so a folder known only from a placeholder
        // ends up with no children.
        return groups.Where(group => group.Key != "")
            .Select(group => (BuildRequest3)new FolderGroupNode(basePath, group.Key, GetItemsSorted(basePath.Combine(group.Key), group, filterDepth + 1, filterOwner, options, parentFolder), filterOwner, options.IsVisible, parentFolder))
            .Concat(SortItems(groups.Where(group => group.Key == "").SelectMany(group => group).Where(item => !(item is EmptyPlaceholderNode)), options.IsSelected))
            .ToArray();
    }

    /// <summary>
    /// With sortByPriority, items are ordered by IOrderedEntity.Order (0 when absent), then by the
    /// lower-cased text after the last slash or backslash of UniqueID, so src\Main.c sorts as
    /// main.c. Otherwise the input order is returned unchanged.
    /// </summary>
    private static IEnumerable<BuildRequest3> SortItems(IEnumerable<BuildRequest3> items, bool sortByPriority)
    {
        if (sortByPriority)
        {
            return items.OrderBy(item => (item as IOrderedEntity)?.Order ?? 0).ThenBy(item =>
            {
                if (item == null || item.UniqueID == null)
                    return "";

                int pos = item.UniqueID.LastIndexOfAny(new char[] { '\\', '/' });
                if (pos == -1)
                    return item.UniqueID.ToLower();
                return item.UniqueID.Substring(pos + 1).ToLower();
            });
        }

        return items;
    }

    public static BuildRequest3[] ArrangeItems(IEnumerable<BuildRequest3> files, _TargetType filterOwner, HashSet<ChildItemNode> emptyFolders = null, INamed parentFolder = null)
    {
        return ArrangeItemsWithOptions(files, filterOwner, ItemFlags3.AllEnabled, emptyFolders, parentFolder);
    }

    public static BuildRequest3[] ArrangeItemsWithOptions(IEnumerable<BuildRequest3> files, _TargetType filterOwner, ItemFlags3 options, HashSet<ChildItemNode> emptyFolders = null, INamed parentFolder = null)
    {
        // Paths are anchored at the root of the first item that has a Location; with no such item
        // the input is returned as an unarranged array.
        ChildItemNode basePath = files.OfType<IProjectItem>().Select(item => item.Location).FirstOrDefault(path => path != null);
        if (basePath == null)
            return files.ToArray();

        basePath = basePath.Root.GetChild("");
        // Each empty folder contributes a placeholder one level inside it, so the grouping creates
        // a folder group for it.
        if (emptyFolders != null)
            files = files.Concat(emptyFolders.Select(folder => (BuildRequest3)new EmptyPlaceholderNode(folder)).ToArray());

        return GetItemsSorted(basePath, files, 0, filterOwner, options, parentFolder);
    }

    /// <summary>
    /// Counts the folder levels that directly hold at least one FileNode, recursing through folder
    /// groups. Root files plus files inside src give 2, while files only under src/net give 1.
    /// </summary>
    public static int CountVisibleItems(IEnumerable<BuildRequest3> items)
    {
        bool hasFiles = items.FirstOrDefault(item => item is FileNode) != null;
        return items.OfType<FolderGroupNode>().Sum(folder => CountVisibleItems(folder.ChildItems)) + (hasFiles ? 1 : 0);
    }

    /// <summary>
    /// Builds the child items with all options enabled and no parent folder.
    /// </summary>
    protected IEnumerable<BuildRequest3> BuildItems(bool groupByFolders, string contextName, IEnumerable<BuildRequest3> files, _TargetType filterOwner, HashSet<ChildItemNode> emptyFolders = null)
    {
        ItemFlags3 options = ItemFlags3.AllEnabled;
        return ResolveItems(groupByFolders, new DebugContext(contextName, ItemSortOrder.Default), files, filterOwner, options, emptyFolders, null);
    }

    /// <summary>
    /// Picks the child item list: the folder tree when grouping is on, or a flat sorted list
    /// otherwise.
    /// </summary>
    protected IEnumerable<BuildRequest3> ResolveItems(bool groupByFolders, DebugContext context, IEnumerable<BuildRequest3> files, _TargetType filterOwner, ItemFlags3 options, HashSet<ChildItemNode> emptyFolders = null, INamed parentFolder = null)
    {
        if (groupByFolders)
        {
            BuildRequest3[] arranged = ArrangeItemsWithOptions(files, filterOwner, options, emptyFolders, parentFolder);
            // When all files sit in a single folder level and there are no empty folders, the tree
            // adds nothing, so the flat sorted list is returned instead.
            if (CountVisibleItems(arranged) == 1)
            {
                if (emptyFolders == null || emptyFolders.Count == 0)
                    return SortItems(files, options.IsSelected);
            }

            // Applies only if the single arranged entry is a folder group; a single file falls
            // through to the arranged array.
            if (ShouldUnwrapSingleGroup && arranged.Length == 1)
            {
                var folder = arranged[0] as FolderGroupNode;
                if (folder != null)
                    return folder.ChildItems;
            }

            return arranged;
        }

        return SortItems(files, options.IsSelected);
    }

    private IProjectNode2 CreateNode(BuildRequest3 item)
    {
        return _FileItemFactory.Build(Project, item);
    }

    /// <summary>
    /// Build item for one folder level holding its already arranged children; its UniqueID is the
    /// prefix plus FullPath.
    /// </summary>
    public class FolderGroupNode : BuildRequest3
    {
        private ChildItemNode _PathInfo;
        public readonly BuildRequest3[] ChildItems;
        public readonly string FolderName;
        public readonly _TargetType Target;
        public readonly INamed ParentFolder;
        private readonly string _Prefix;

        public ChildItemNode PathInfo
        {
            get { return _PathInfo; }
            private set { _PathInfo = value; }
        }

        public string FullPath
        {
            get { return PathInfo.FullPath; }
        }

        public string RelativePath
        {
            get { return PathInfo.RelativePath; }
        }

        /// <summary>
        /// FullPath, RelativePath and UniqueID all follow the updated PathInfo.
        /// </summary>
        public void AddSegment(string segment)
        {
            PathInfo = PathInfo.AppendSegment(segment);
        }

        public FolderGroupNode(ChildItemNode basePath, string folderName, IEnumerable<BuildRequest3> items, _TargetType target, bool mergeSingleSubfolder, INamed parentFolder)
        {
            FolderName = folderName;
            PathInfo = basePath.Combine(folderName);
            ChildItems = items as BuildRequest3[] ?? items.ToArray();
            Target = target;
            ParentFolder = parentFolder;

            // A target gives tdir:Title:; otherwise a parent folder gives its Label2 and a slash;
            // otherwise the prefix is dir:.
            if (target != null)
                _Prefix = "tdir:" + target.Title + ":";
            else if (parentFolder != null)
                _Prefix = parentFolder.Label2 + "/";
            else
                _Prefix = "dir:";

            // A folder whose only child is a subfolder absorbs it: src containing only net becomes
            // src/net, with net's path and children. Children are built first, so a chain src/a/b
            // collapses into one node src/a/b.
            if (mergeSingleSubfolder && ChildItems.Length == 1)
            {
                var subfolder = ChildItems[0] as FolderGroupNode;
                if (subfolder != null)
                {
                    FolderName = FolderName + "/" + subfolder.FolderName;
                    PathInfo = subfolder.PathInfo;
                    ChildItems = subfolder.ChildItems;
                }
            }
        }

        public string UniqueID
        {
            get { return _Prefix + FullPath; }
        }
    }

    /// <summary>
    /// Build item for one project file, identified by its full path.
    /// </summary>
    public class FileNode : BuildRequest3, IProjectItem
    {
        public AccessFlags4 Flags;
        public readonly IItemExpandable Category;
        private ChildItemNode _Location;
        public int Order;
        public object Data;

        public bool HasFlag(AccessFlags4 flag)
        {
            // True when any bit of flag is set, so a combined flag matches if either part is
            // present.
            return (Flags & flag) != 0;
        }

        public FileNode(ChildItemNode location, IItemExpandable category, AccessFlags4 flags = AccessFlags4.None)
        {
            Category = category;
            Flags = flags;
            if (location == null)
                throw new ArgumentNullException("Source object must have a path");
            Location = location;
        }

        public void ExtendPath(string segment, bool atFront)
        {
            // A null segment leaves the path unchanged; atFront adds the segment before the
            // existing path, otherwise after it.
            if (segment == null)
                return;

            if (atFront)
            {
                Location = Location.PrependSegment(segment);
                return;
            }

            Location = Location.AppendSegment(segment);
        }

        public override string ToString()
        {
            return FullPath;
        }

        public string RelativePath
        {
            get { return Location.RelativePath; }
        }

        /// <summary>Points the node at another path under the same root (a renamed file).</summary>
        public void SetRelativePath(string relativePath)
        {
            Location = new ChildItemNode(Location.Root, relativePath);
        }

        public ChildItemNode Location
        {
            get { return _Location; }
            private set { _Location = value; }
        }

        public string FullPath
        {
            get { return Location.FullPath; }
        }

        public string UniqueID
        {
            get { return FullPath; }
        }
    }

    /// <summary>
    /// Build item for one filter category; Items is a mutable list whose contents SourceFilterNode
    /// turns into its children.
    /// </summary>
    public class FilterCategoryNode : BuildRequest3
    {
        public readonly string FilterName;
        public readonly int Priority;
        public readonly string Extensions;
        public readonly _TargetType Target;
        public List<BuildRequest3> Items = new List<BuildRequest3>();

        public FilterCategoryNode(SourceFileCategory category, _TargetType target)
        {
            Priority = category.Priority;
            FilterName = category.FilterName;
            Extensions = category.Extensions;
            Target = target;
        }

        public string UniqueID
        {
            get { return "vfilter:" + FilterName; }
        }
    }

    /// <summary>
    /// Build item whose children can be replaced after creation; SetChildrenAndNotify stores them
    /// and raises Changed with the new array.
    /// </summary>
    public class VirtualNode : BuildRequest3, IProjectSettingsProvider2
    {
        private ChildItemNode _PathInfo;
        private BuildRequest3[] _Children;
        public readonly IItemExpandable Category;
        public readonly VirtualNode Parent;
        public IResolver2 Provider;
        public _IconIndexType? CustomIcon;
        public _IconIndexType? OverlayIcon;
        public string Label;

        public ChildItemNode PathInfo
        {
            get { return _PathInfo; }
            private set { _PathInfo = value; }
        }

        public BuildRequest3[] Children
        {
            get { return _Children; }
            private set { _Children = value; }
        }

        public event Action<VirtualNode, BuildRequest3[]> Changed;

        public VirtualNode(ChildItemNode pathInfo, BuildRequest3[] children = null, IItemExpandable category = null)
        {
            PathInfo = pathInfo;
            Children = children;
            Category = category;
        }

        /// <summary>
        /// A child inherits Category, Provider and OverlayIcon from its parent, but not CustomIcon
        /// or Label.
        /// </summary>
        protected VirtualNode(VirtualNode parent, string name, BuildRequest3[] children = null)
        {
            PathInfo = parent.PathInfo.Combine(name);
            Parent = parent;
            Children = children;
            Category = parent.Category;
            Provider = parent.Provider;
            OverlayIcon = parent.OverlayIcon;
        }

        public virtual VirtualNode CreateChild(string name)
        {
            return new VirtualNode(this, name, null);
        }

        public void SetChildrenAndNotify(BuildRequest3[] children, Exception error)
        {
            Children = children;
            Changed?.Invoke(this, children);
        }

        public bool Validate(string path, bool flag)
        {
            // Delegates to Provider; with no provider every check passes.
            return Provider?.Check(this, path, flag) ?? true;
        }

        public void SetFileName(string name)
        {
            PathInfo = PathInfo.WithFileName(name);
        }

        public string UniqueID
        {
            // Uses the provider's name, falling back to the full path when there is no provider or
            // it returns null.
            get { return Provider?.GetName(this) ?? PathInfo.FullPath; }
        }
    }

    /// <summary>
    /// Stands in for an empty folder. Its location is the folder plus an (empty) segment, so it is
    /// grouped under that folder and then dropped at the leaf level.
    /// </summary>
    private class EmptyPlaceholderNode : IProjectItem, BuildRequest3
    {
        private ChildItemNode _Location;

        public EmptyPlaceholderNode(ChildItemNode location)
        {
            _Location = location.Combine("(empty)");
        }

        public ChildItemNode Location
        {
            get { return _Location; }
        }

        public string UniqueID
        {
            get { return _Location.FullPath; }
        }
    }

    private enum NodeKindFlags
    {
        Unspecified = 0,
        Category = 1,
        Directory = 2,
    }
}
