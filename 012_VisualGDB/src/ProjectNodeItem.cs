using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

/// <summary>
/// A node of a project's tree, as the project classes build it (IProjectNode2), shown as an item
/// of the project hierarchy. The child list follows the node's: children added, removed or moved
/// there are added, removed or moved here, each keeping its item (and so its hierarchy node).
/// </summary>
internal class ProjectNodeItem : ProjectItem2
{
	IProjectNode2 _Node;
	readonly ObservableCollection<ProjectItem2> _Children = new ObservableCollection<ProjectItem2>();
	CommandHandler _Commands;

	public ProjectNodeItem(IProjectNode2 node)
	{
		SetNode(node);
	}

	public IProjectNode2 Node => _Node;

	/// <summary>Shows another node in this item's place (a project's root node is replaced when its code model loads).</summary>
	public void SetNode(IProjectNode2 node)
	{
		if (ReferenceEquals(node, _Node))
			return;
		if (_Node?.Items != null)
			_Node.Items.CollectionChanged -= OnNodeChildrenChanged;
		_Node = node;
		_Commands = null;
		if (_Node?.Items != null)
			_Node.Items.CollectionChanged += OnNodeChildrenChanged;
		SyncChildren();
	}

	void OnNodeChildrenChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => SyncChildren();

	/// <summary>Brings the child items to the node's children, in their order, reusing the items of the children that stay.</summary>
	void SyncChildren()
	{
		IProjectNode2[] nodes = _Node?.Items?.ToArray() ?? new IProjectNode2[0];
		for (int i = _Children.Count - 1; i >= 0; i--)
		{
			if (Array.IndexOf(nodes, ((ProjectNodeItem)_Children[i]).Node) < 0)
				_Children.RemoveAt(i);
		}

		for (int i = 0; i < nodes.Length; i++)
		{
			int found = -1;
			for (int j = i; j < _Children.Count && found < 0; j++)
			{
				if (ReferenceEquals(((ProjectNodeItem)_Children[j]).Node, nodes[i]))
					found = j;
			}

			if (found == i)
				continue;
			if (found > i)
				_Children.Move(found, i);
			else
				_Children.Insert(i, new ProjectNodeItem(nodes[i]));
		}
	}

	public override string b_2() => _Node?.Label ?? "";

	public override OptionalInt b_8() => _Node?.Metadata ?? default(OptionalInt);

	/// <summary>Null for a node that keeps no child list (a file).</summary>
	public override ObservableCollection<ProjectItem2> k_2() => _Node?.Items == null ? null : _Children;

	public override DocumentLocator g_2()
	{
		SourcedPath path = _Node?.Parent ?? default(SourcedPath);
		if (string.IsNullOrEmpty(path.Path))
			return default(DocumentLocator);
		return new DocumentLocator(path.Path, path.Origin == PathKind.Remote ? DocumentKind.Remote : DocumentKind.Local);
	}

	/// <summary>A node without a child list is a file; one with children is a real folder when its path is a local directory, a virtual one otherwise.</summary>
	public override HierarchyItemType o_2()
	{
		if (_Node?.Items == null)
			return HierarchyItemType.File;
		DocumentLocator location = g_2();
		return location.Kind == DocumentKind.Local && Directory.Exists(location.Path) ? HierarchyItemType.RealFolder : HierarchyItemType.VirtualFolder;
	}

	public override IItemCommandHandler f_2()
	{
		if (_Node?.Context == null)
			return null;
		return _Commands ?? (_Commands = new CommandHandler(_Node.Context));
	}

	/// <summary>The nodes show their properties through their browse objects (IProjectNode2.Validate), not through property page lists.</summary>
	internal override ProjectPageSource b_4() => null;

	/// <summary>Reads the node's children again.</summary>
	public override void RefreshState() => SyncChildren();

	/// <summary>The commands of the node, handled by the node's own handler.</summary>
	class CommandHandler : IItemCommandHandler
	{
		readonly CommandHandlerBase _Handler;

		public CommandHandler(CommandHandlerBase handler)
		{
			_Handler = handler;
		}

		public bool? QueryCommandState(object command) => _Handler.QueryCommandState(command);

		/// <summary>The nodes name no menu of their own: the hierarchy shows its default menu of the item's kind.</summary>
		public object GetContextMenu() => null;

		public void HandleCommand(ISelectionCommandTarget target, object command) => _Handler.HandleCommand(new CommandContext(), command);
	}
}
