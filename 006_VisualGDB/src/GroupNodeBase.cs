using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A tree node that stands for one object of the project's model (a target's reference list, its
/// additional outputs, the CMake files, a kernel module list...) and shows the items that object
/// lists. Each time the node is matched against a new version of its object, its label is taken
/// again from GetName (the name given at construction when GetName gives none) and its children
/// are rebuilt from LoadChildren.
/// </summary>
internal abstract class GroupNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> : SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>
	where _UnderlyingType : class
	where _IconIndexType : struct
	where _TargetType : INamedResource
{
	readonly string _DefaultName;
	readonly bool _GroupByFolders;
	_UnderlyingType _Underlying;

	/// <summary>The model object the node shows now.</summary>
	protected _UnderlyingType Underlying => _Underlying;

	/// <summary>
	/// groupByFolders arranges the children into folder nodes by their paths; otherwise they are
	/// shown flat, in the order LoadChildren gives them.
	/// </summary>
	protected GroupNodeBase(_ProjectType project, string name, _IconIndexType icon, _IconIndexType expandedIcon, IProjectBuilder<_ProjectType> factory, _UnderlyingType underlying, bool groupByFolders)
		: base(project, factory, true)
	{
		_DefaultName = name;
		_GroupByFolders = groupByFolders;
		Metadata = icon;
		ExpandedIconIndex = expandedIcon;
		IsEnabled = true;
		ShortName = name;
		MatchesSource(underlying);
	}

	/// <summary>The label for the given version of the object; null keeps the name given at construction.</summary>
	protected abstract string GetName(_UnderlyingType item);

	/// <summary>The items listed under the node; null lists none.</summary>
	protected abstract IEnumerable<BuildRequest3> LoadChildren(_UnderlyingType item);

	/// <summary>
	/// Takes a new version of the node's object: anything that is not of the node's object type
	/// does not match and leaves the node as it is.
	/// </summary>
	public override bool MatchesSource(object source)
	{
		_UnderlyingType item = source as _UnderlyingType;
		if (item == null)
			return false;

		_Underlying = item;
		ShortName = GetName(item) ?? _DefaultName;
		IEnumerable<BuildRequest3> children = LoadChildren(item) ?? Enumerable.Empty<BuildRequest3>();
		if (_GroupByFolders)
			children = BuildItems(true, _DefaultName, children, default(_TargetType));
		UpdateChildren(children);
		return true;
	}

	protected virtual BrowseObject CreateBrowseObject() => new BrowseObject(this);

	public override BrowseObjectBase Validate() => CreateBrowseObject();

	/// <summary>
	/// What the properties window shows for the node: its label. Nodes with editable settings
	/// derive their own browse object from this one.
	/// </summary>
	public class BrowseObject : BrowseObjectBase
	{
		protected readonly GroupNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> Node;

		public BrowseObject(GroupNodeBase<_UnderlyingType, _ProjectType, _IconIndexType, _TargetType> node)
		{
			Node = node;
		}

		public string Label => Node.Label;
	}
}
