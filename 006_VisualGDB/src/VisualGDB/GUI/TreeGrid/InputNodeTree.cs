using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

/// <summary>
/// The model of a WPF tree list: its root nodes, the keyboard handling that expands, collapses
/// and walks the tree through the host's selected node, and a way to hold row change
/// notifications during bulk edits.
/// </summary>
public class InputNodeTree
{
	readonly ISelectionHost _Host;
	int _SuspendLevel;
	int _PendingFlags;
	bool _RowsChangedWhileSuspended;

	public InputNodeTree(ISelectionHost host)
	{
		_Host = host;
		Nodes = new GridNode.GridNodeCollection(null) { _Tree = this };
	}

	/// <summary>
	/// The root nodes of the tree.
	/// </summary>
	public GridNode.GridNodeCollection Nodes { get; }

	/// <summary>
	/// Raised when rows were added, removed, expanded, collapsed or filtered, with the flags of the
	/// update scopes held while they changed (0 outside any scope). While a scope is held, one
	/// event is raised when the outermost scope ends.
	/// </summary>
	public event Action<int> RowsChanged;

	/// <summary>
	/// Every loaded node of the tree, depth first.
	/// </summary>
	public IEnumerable<GridNode> AllNodes => Nodes.ToArray().SelectMany(n => n.EnumerateSubtree());

	/// <summary>
	/// Replaces the root nodes; null leaves the tree empty.
	/// </summary>
	public void SetRootNodes(IEnumerable<GridNode> nodes)
	{
		Nodes.ReplaceRange(0, Nodes.Count, nodes?.ToArray() ?? new GridNode[0]);
	}

	/// <summary>
	/// Holds row change notifications until the returned scope is disposed. The flags tell the
	/// RowsChanged handlers why the rows changed.
	/// </summary>
	public IDisposable SuspendRowUpdates(int reasonFlags = 0)
	{
		_SuspendLevel++;
		_PendingFlags |= reasonFlags;
		return new UpdateScope(this);
	}

	sealed class UpdateScope : IDisposable
	{
		InputNodeTree _Tree;

		public UpdateScope(InputNodeTree tree)
		{
			_Tree = tree;
		}

		public void Dispose()
		{
			var tree = _Tree;
			_Tree = null;
			tree?.EndUpdate();
		}
	}

	void EndUpdate()
	{
		if (--_SuspendLevel > 0)
			return;
		int flags = _PendingFlags;
		bool changed = _RowsChangedWhileSuspended;
		_PendingFlags = 0;
		_RowsChangedWhileSuspended = false;
		if (changed)
			RowsChanged?.Invoke(flags);
	}

	internal void OnNodeChanged(GridNode node)
	{
		if (_SuspendLevel > 0)
			_RowsChangedWhileSuspended = true;
		else
			RowsChanged?.Invoke(0);
	}

	/// <summary>
	/// Tree navigation for the list showing the tree: Left collapses the selected node or moves to
	/// its parent, Right expands it or moves to its first child, '+' and '-' expand and collapse,
	/// '*' expands the loaded subtree.
	/// </summary>
	public void HandlePreviewKeyDown(object sender, KeyEventArgs e)
	{
		var node = _Host?.SelectedNode;
		if (node == null)
			return;

		switch (e.Key)
		{
			case Key.Left:
				if (!node.IsCollapsed && node.HasChildren)
					node.IsCollapsed = true;
				else if (node.Parent != null)
					_Host.SelectedNode = node.Parent;
				else
					return;
				break;
			case Key.Right:
				if (node.IsCollapsed && node.HasChildren)
					node.IsCollapsed = false;
				else
				{
					var first = node.Nodes.FirstOrDefault(n => !n.IsHiddenByFilter);
					if (first == null)
						return;
					_Host.SelectedNode = first;
				}
				break;
			case Key.Add:
				if (!node.HasChildren)
					return;
				node.IsCollapsed = false;
				break;
			case Key.Subtract:
				if (!node.HasChildren)
					return;
				node.IsCollapsed = true;
				break;
			case Key.Multiply:
				using (SuspendRowUpdates())
					foreach (var n in node.EnumerateSubtree().ToArray())
						if (n.HasChildren)
							n.IsCollapsed = false;
				break;
			default:
				return;
		}
		e.Handled = true;
	}
}
