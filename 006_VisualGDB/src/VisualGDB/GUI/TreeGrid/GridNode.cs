using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

/// <summary>
/// A node of the tree grids (the WPF tree lists kept by InputNodeTree and the Windows Forms
/// FunctionGrid): a text, an optional tag and image, its child nodes and its expansion and filter
/// state. Children may be loaded lazily through a ChildProvider that runs on first expansion.
/// </summary>
public class GridNode : INotifyPropertyChanged
{
	string _Text;
	bool _IsCollapsed = true;
	bool _HasChildren;
	bool _IsHiddenByFilter;

	public GridNode(string text)
	{
		_Text = text;
		Nodes = new GridNodeCollection(this);
	}

	public event PropertyChangedEventHandler PropertyChanged;

	protected void RaisePropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

	public string Text
	{
		get => _Text;
		set
		{
			_Text = value;
			RaisePropertyChanged(nameof(Text));
		}
	}

	public object Tag { get; set; }

	/// <summary>
	/// Index of the node's image in the image list of the grid column; -1 shows no image.
	/// </summary>
	public int ImageIndex { get; set; } = -1;

	public GridNode Parent { get; internal set; }

	/// <summary>
	/// The child nodes. While a ChildProvider is pending, they are not loaded yet.
	/// </summary>
	public GridNodeCollection Nodes { get; }

	/// <summary>
	/// Loads the children on the first expansion; cleared once it has run.
	/// </summary>
	public ChildProvider ChildProvider { get; set; }

	/// <summary>
	/// Depth of the node below the roots of its tree (roots are level 0).
	/// </summary>
	public int Level
	{
		get
		{
			int level = 0;
			for (var p = Parent; p != null; p = p.Parent)
				level++;
			return level;
		}
	}

	/// <summary>
	/// True when the node has children, will load them on expansion, or was marked as having them.
	/// </summary>
	public bool HasChildren
	{
		get => _HasChildren || ChildProvider != null || Nodes.Count > 0;
		set
		{
			_HasChildren = value;
			RaisePropertyChanged(nameof(HasChildren));
		}
	}

	public bool IsCollapsed
	{
		get => _IsCollapsed;
		set
		{
			if (_IsCollapsed == value)
				return;
			// Expanding runs the pending provider first, so the children are there when the
			// expansion is shown.
			if (!value)
				MaterializeChildren();
			_IsCollapsed = value;
			RaisePropertyChanged(nameof(IsCollapsed));
			RaisePropertyChanged(nameof(IsExpanded));
			OnCollapsedOrExpanded(value);
			Owner?.OnNodeChanged(this);
		}
	}

	public bool IsExpanded
	{
		get => !IsCollapsed;
		set => IsCollapsed = !value;
	}

	/// <summary>
	/// Set by the filters of the tree; a hidden node is not shown with its subtree.
	/// </summary>
	public bool IsHiddenByFilter
	{
		get => _IsHiddenByFilter;
		set
		{
			if (_IsHiddenByFilter == value)
				return;
			_IsHiddenByFilter = value;
			RaisePropertyChanged(nameof(IsHiddenByFilter));
			Owner?.OnNodeChanged(this);
		}
	}

	/// <summary>
	/// True when the node and all its ancestors are expanded and not hidden by a filter.
	/// </summary>
	public bool IsVisibleInTree
	{
		get
		{
			if (IsHiddenByFilter)
				return false;
			for (var p = Parent; p != null; p = p.Parent)
				if (p.IsCollapsed || p.IsHiddenByFilter)
					return false;
			return true;
		}
	}

	/// <summary>
	/// The tree that holds this node (through its root), if any.
	/// </summary>
	internal InputNodeTree Owner
	{
		get
		{
			var n = this;
			while (n.Parent != null)
				n = n.Parent;
			return n._RootOwner;
		}
	}

	internal InputNodeTree _RootOwner;

	/// <summary>
	/// Whether the children are listed lazily (through ChildProvider) on the first expansion.
	/// Nodes whose children are given up front switch it off, so no provider runs for them.
	/// </summary>
	public bool EnsureEnumerationStarted { get; set; } = true;

	/// <summary>
	/// Runs the pending ChildProvider, if any, and returns the children.
	/// </summary>
	public GridNodeCollection MaterializeChildren()
	{
		var provider = EnsureEnumerationStarted ? ChildProvider : null;
		if (provider != null)
		{
			// Cleared before running, so a provider that expands the node again is not re-entered.
			ChildProvider = null;
			provider(this);
		}
		return Nodes;
	}

	/// <summary>
	/// Called after the node is collapsed (true) or expanded (false).
	/// </summary>
	protected virtual void OnCollapsedOrExpanded(bool collapsed)
	{
	}

	/// <summary>
	/// Enumerates the loaded nodes of the subtree, the node itself first.
	/// </summary>
	public IEnumerable<GridNode> EnumerateSubtree()
	{
		yield return this;
		foreach (var child in Nodes)
			foreach (var n in child.EnumerateSubtree())
				yield return n;
	}

	public override string ToString() => Text;

	/// <summary>
	/// What the tree column of a FunctionGrid paints for a row: the node's text, depth, image,
	/// expansion state and the connector lines of its ancestors.
	/// </summary>
	public struct TreeNodeInfo
	{
		public string Text;
		public int Level;
		public int ImageIndex;
		public bool ExistsChild;
		public bool IsExpanded;
		/// <summary>
		/// Set for the first row of the grid.
		/// </summary>
		public bool firstValueInRow;
		/// <summary>
		/// Set when the node is the last of its siblings.
		/// </summary>
		public bool lastValueInRow;
		/// <summary>
		/// Bit i is set when the vertical connector of level i passes through the row (the
		/// ancestor at that level has siblings below it).
		/// </summary>
		public long MaskLongLine;
		/// <summary>
		/// The levels from 63 on whose connector passes through the row.
		/// </summary>
		public int[] AdvancedMaskLongLine;
		/// <summary>
		/// Draws the text of the row itself (e.g. with highlighted parts) when set; null draws
		/// plain text.
		/// </summary>
		public ICellTextRenderer htmlControl;

		public override string ToString() => Text;
	}

	/// <summary>
	/// Draws the text of a tree cell in its own way. Draw returns false to fall back to plain
	/// text; IsLastRow turns off the connector lines of the row.
	/// </summary>
	public interface ICellTextRenderer
	{
		bool IsLastRow { get; }
		bool Draw(System.Drawing.Graphics graphics, string text, System.Drawing.Font font, System.Drawing.Brush brush, System.Drawing.Rectangle cellBounds, int textOffset, bool isSelected);
	}

	/// <summary>
	/// What a filter decided about one node.
	/// </summary>
	public enum FilterResult
	{
		/// <summary>The node matches: it is shown, and its children are filtered in turn.</summary>
		Shown,
		/// <summary>The node does not match itself but holds matches: it is shown and expanded.</summary>
		AncestorMatch,
		/// <summary>Shown only when one of its descendants is shown; then it is expanded to show them.</summary>
		ConditionallyVisible,
		/// <summary>Hidden with its whole subtree.</summary>
		Hidden,
		/// <summary>Shown only when a loaded descendant is shown, without changing its expansion.</summary>
		Hidden2,
		/// <summary>Hidden with its subtree whatever any other filter decides.</summary>
		Rejected,
	}

	/// <summary>
	/// Hides the loaded nodes of the subtree that neither match nor have a matching descendant.
	/// Returns whether the root stays visible.
	/// </summary>
	public static bool ApplyAccordingToFilter(GridNode root, Func<GridNode, bool> matches)
	{
		bool visible = matches(root);
		foreach (var child in root.Nodes)
			visible |= ApplyAccordingToFilter(child, matches);
		root.IsHiddenByFilter = !visible;
		return visible;
	}

	/// <summary>
	/// Applies a filter to the node and its loaded descendants: a node stays visible when the
	/// filter shows it or a descendant of it. With expandToMatches, nodes that hold visible
	/// descendants are expanded. Returns whether the node stays visible.
	/// </summary>
	public static bool FilterVisibility(GridNode node, Func<GridNode, FilterResult> filter, bool expandToMatches)
	{
		var result = filter(node);
		if (result == FilterResult.Hidden || result == FilterResult.Rejected)
		{
			node.IsHiddenByFilter = true;
			return false;
		}
		bool anyChild = false;
		foreach (var child in node.Nodes.ToArray())
			anyChild |= FilterVisibility(child, filter, expandToMatches);
		bool visible = result == FilterResult.Shown || result == FilterResult.AncestorMatch || anyChild;
		if (visible && anyChild && expandToMatches && result != FilterResult.Hidden2)
			node.IsCollapsed = false;
		node.IsHiddenByFilter = !visible;
		return visible;
	}

	/// <summary>
	/// Shows every loaded node of the subtree again.
	/// </summary>
	public static void ResetFilter(GridNode root)
	{
		foreach (var n in root.EnumerateSubtree())
			n.IsHiddenByFilter = false;
	}

	/// <summary>
	/// The children of a node (or the roots of a tree). Adding a node sets its parent.
	/// </summary>
	public class GridNodeCollection : ObservableCollection<GridNode>
	{
		readonly GridNode _OwnerNode;
		internal InputNodeTree _Tree;
		bool _SuppressNotifications;

		public GridNodeCollection(GridNode owner)
		{
			_OwnerNode = owner;
		}

		/// <summary>
		/// The node whose children these are; null for the roots of a tree.
		/// </summary>
		public GridNode Owner => _OwnerNode;

		protected override void InsertItem(int index, GridNode item)
		{
			Attach(item);
			base.InsertItem(index, item);
		}

		protected override void SetItem(int index, GridNode item)
		{
			Detach(this[index]);
			Attach(item);
			base.SetItem(index, item);
		}

		protected override void RemoveItem(int index)
		{
			Detach(this[index]);
			base.RemoveItem(index);
		}

		protected override void ClearItems()
		{
			foreach (var n in this)
				Detach(n);
			base.ClearItems();
		}

		void Attach(GridNode node)
		{
			node.Parent = _OwnerNode;
			node._RootOwner = _OwnerNode == null ? _Tree : null;
		}

		void Detach(GridNode node)
		{
			if (node.Parent == _OwnerNode)
				node.Parent = null;
			node._RootOwner = null;
		}

		protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
		{
			if (_SuppressNotifications)
				return;
			base.OnCollectionChanged(e);
			(_Tree ?? _OwnerNode?.Owner)?.OnNodeChanged(_OwnerNode);
		}

		/// <summary>
		/// Replaces count nodes starting at index with the given ones, raising one reset
		/// notification.
		/// </summary>
		public void ReplaceRange(int index, int count, params GridNode[] replacement)
		{
			_SuppressNotifications = true;
			try
			{
				for (int i = 0; i < count; i++)
					RemoveAt(index);
				foreach (var n in replacement ?? new GridNode[0])
					Insert(index++, n);
			}
			finally
			{
				_SuppressNotifications = false;
			}
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}

		/// <summary>
		/// Reorders the nodes with the comparison (a stable sort), raising one reset notification.
		/// </summary>
		public void Sort(Comparison<GridNode> comparison)
		{
			var sorted = this.OrderBy(n => n, Comparer<GridNode>.Create(comparison)).ToList();
			ReplaceRange(0, Count, sorted.ToArray());
		}
	}
}
