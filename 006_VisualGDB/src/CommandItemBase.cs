/// <summary>
/// A folder of the project tree that stands for a group of the project's own items (the BSPs, the
/// CMake projects) rather than for a directory: it shows the virtual node it was made from with its
/// children, and the derived node gives it the commands of its context menu. The one-letter
/// members are the names the derived nodes use.
/// </summary>
internal abstract class CommandItemBase : SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>
{
	VirtualNode _Node;

	protected CommandItemBase(ProjectBase owner, VirtualNode description, IProjectBuilder<ProjectBase> factory)
		: base(owner, factory, true)
	{
		if (description?.CustomIcon.HasValue == true)
			Metadata = description.CustomIcon.Value;
		else
		{
			Metadata = ProjectHost.ImageIndex.Folder_Normal_Closed;
			ExpandedIconIndex = ProjectHost.ImageIndex.Folder_Normal_Open;
		}
		MatchesSource(description);
		InitializeCommands(description);
	}

	/// <summary>Sets the node's command handler (d_4) and its add-item handler (n_2, null for none).</summary>
	protected abstract void InitializeCommands(VirtualNode description);

	/// <summary>The virtual node the folder shows.</summary>
	protected VirtualNode Node => _Node;

	/// <summary>
	/// Binds the folder to <paramref name="source"/> when it is a virtual node: the folder takes its
	/// path, label and children, and follows its later changes.
	/// </summary>
	public override bool MatchesSource(object source)
	{
		var node = source as VirtualNode;
		if (node == null)
			return false;

		if (_Node != null)
			_Node.Changed -= OnNodeChanged;
		_Node = node;
		_Node.Changed += OnNodeChanged;

		ItemPath = new FilePath(node.UniqueID);
		ShortName = node.Label;
		UpdateChildren(node.Children ?? new BuildRequest3[0]);
		return true;
	}

	void OnNodeChanged(VirtualNode node, BuildRequest3[] children)
	{
		// Events of a node the folder was bound to before are ignored.
		if (!ReferenceEquals(node, _Node))
			return;
		UpdateChildren(children ?? new BuildRequest3[0]);
	}

	protected CommandHandlerBase d_4
	{
		get { return Context; }
		set { Context = value; }
	}

	protected Decoration n_2
	{
		get { return Toolchain; }
		set { Toolchain = value; }
	}

	/// <summary>The project the node belongs to.</summary>
	internal ProjectBase ccw => Project;

	internal VirtualNode a => _Node;
}
