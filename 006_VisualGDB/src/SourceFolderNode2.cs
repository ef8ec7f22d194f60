/*
 * Shows one grouped source folder as a tree node kept in step with a FolderGroupNode. Folder must
 * be assigned before the constructor's MatchesSource call, because matching compares full paths
 * against the stored folder. That first call matches itself, runs ApplyFolder and builds the
 * children. Later refreshes match by full path, swap in the new folder object and merge its child
 * items into the existing nodes. ApplyFolder runs before the swap, so Folder still holds the old
 * folder during it.
 */
using System;
using System.Linq;

internal abstract class SourceFolderNode2<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
    where _IconIndexType : struct
    where _TargetType : INamedResource
{
    protected FolderGroupNode Folder;

    protected abstract void ApplyFolder(FolderGroupNode folder);

    public SourceFolderNode2(_ProjectType parent, FolderGroupNode folder, IProjectBuilder<_ProjectType> itemFactory, _IconIndexType icon, _IconIndexType highlightedIcon)
        : base(parent, itemFactory, true)
    {
        Source = ItemCategory.SourceFolder;
        ShortName = folder.FolderName;

        Metadata = icon;
        ExpandedIconIndex = highlightedIcon;

        // IsEnabled is set only when the folder's sole child is another folder group.
        if (folder.ChildItems.Length == 1 && folder.ChildItems[0] is FolderGroupNode)
            IsEnabled = true;

        Folder = folder;
        MatchesSource(folder);
    }

    public override bool MatchesSource(object source)
    {
        var node = source as FolderGroupNode;
        if (Folder.FullPath != node?.FullPath)
            return false;

        ApplyFolder(node);
        Folder = node;
        UpdateChildren(Folder.ChildItems.ToArray());

        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ItemSet(new BrowseObject(this), Label, "Source Filter Properties");
    }

    public override string ToString()
    {
        return Folder?.FolderName ?? "(unknown folder)";
    }

    public class BrowseObject
    {
        SourceFolderNode2<_ProjectType, _IconIndexType, _TargetType> _Item;

        public BrowseObject(SourceFolderNode2<_ProjectType, _IconIndexType, _TargetType> item)
        {
            _Item = item;
        }

        public string Type
        {
            get { return "Source Folder"; }
        }

        public string FullPath
        {
            get { return _Item.Folder?.FullPath; }
        }

        public string RelativePath
        {
            get { return _Item.Folder?.RelativePath; }
        }
    }
}
