/*
 * Shows one source-file filter category as a tree node whose children follow the category's item
 * list. The constructor takes labels, icons and a vfilter path from the category. It then calls
 * MatchesSource with that same category, which always matches, so ApplyFilter runs and the first
 * children are built. Later refreshes pass a new category through MatchesSource. On a name match,
 * that category replaces the stored one and its items are merged into the existing child nodes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories;

internal abstract class SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
    where _IconIndexType : struct
    where _TargetType : INamedResource
{
    private FilterCategoryNode _Placeholder;

    protected abstract void ApplyFilter(FilterCategoryNode placeholder);

    public _TargetType Target
    {
        get { return _Placeholder.Target; }
    }

    public SourceFilterNode(_ProjectType parent, FilterCategoryNode fileObject, IProjectBuilder<_ProjectType> fileChildren, _IconIndexType icon, _IconIndexType highlightedIcon)
        : base(parent, fileChildren, true)
    {
        Source = ItemCategory.IconsFolder;

        ShortName = fileObject.FilterName;
        ItemPath = new FilePath("vfilter://" + (fileObject.Target != null ? fileObject.Target.Title : null) + "/" + fileObject.FilterName);

        Metadata = icon;
        ExpandedIconIndex = highlightedIcon;
        _Placeholder = fileObject;

        // IsEnabled is set only when the category holds exactly one item and that item is a folder
        // group.
        if (fileObject.Items.Count == 1 && fileObject.Items[0] is FolderGroupNode)
            IsEnabled = true;

        MatchesSource(fileObject);
    }

    public override bool MatchesSource(object source)
    {
        var node = source as FilterCategoryNode;
        if (_Placeholder.FilterName != node?.FilterName)
            return false;

        // During ApplyFilter, Target and _Placeholder still refer to the previous category; in the
        // constructor's call both are the same object.
        ApplyFilter(node);
        _Placeholder = node;
        UpdateChildren(_Placeholder.Items.ToArray());

        return true;
    }

    public override BrowseObjectBase Validate()
    {
        return new ItemSet(new BrowseObject(this), Label, "Source Filter Properties");
    }

    public class BrowseObject
    {
        SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> _Item;

        public BrowseObject(SourceFilterNode<_ProjectType, _IconIndexType, _TargetType> sourceFileItem)
        {
            _Item = sourceFileItem;
        }

        public string Name
        {
            get { return _Item.Label; }
        }

        public string Extensions
        {
            get { return _Item._Placeholder?.Extensions; }
        }
    }
}
