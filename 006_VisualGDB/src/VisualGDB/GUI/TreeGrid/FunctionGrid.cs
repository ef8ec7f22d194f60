using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// A Windows Forms grid that shows a tree of GridNodes as rows (virtual mode): the tree column
/// draws the nodes indented with expand glyphs, the other columns get their values from the
/// CellValueNeeded handlers, which see the row's node through CellValueArgs.
/// </summary>
public class FunctionGrid : GridBase
{
	readonly List<GridNode> _Rows = new List<GridNode>();
	readonly List<GridNode> _WatchedNodes = new List<GridNode>();
	int _SuppressLevel;
	bool _RebuildPending;

	/// <summary>
	/// Raised before a collapsed node is expanded, so its children can be listed.
	/// </summary>
	public delegate void NodeActivatedHandler(object sender, GridNode node);

	public event NodeActivatedHandler NodeExpanding;

	/// <summary>
	/// Lets handlers replace the text the tree column shows for a node.
	/// </summary>
	public event EventHandler<CellTextEventArgs> CellText;

	public event EventHandler<HeaderCellEventArgs> HeaderCellClicked;

	public class CellValueArgs : DataGridViewCellValueEventArgs
	{
		public readonly GridNode Node;

		public CellValueArgs(int columnIndex, int rowIndex, GridNode node)
			: base(columnIndex, rowIndex)
		{
			Node = node;
		}
	}

	public class NodeCellEventArgs : DataGridViewCellEventArgs
	{
		public readonly GridNode Node;

		public NodeCellEventArgs(int columnIndex, int rowIndex, GridNode node)
			: base(columnIndex, rowIndex)
		{
			Node = node;
		}
	}

	public class HeaderCellEventArgs : EventArgs
	{
		public readonly int ColumnIndex;

		public HeaderCellEventArgs(int columnIndex)
		{
			ColumnIndex = columnIndex;
		}
	}

	public class CellTextEventArgs : EventArgs
	{
		public readonly GridNode Node;
		public readonly int ColumnIndex;
		public string Text;

		public CellTextEventArgs(GridNode node, int columnIndex, string text)
		{
			Node = node;
			ColumnIndex = columnIndex;
			Text = text;
		}
	}

	public FunctionGrid()
	{
		VirtualMode = true;
		Nodes = new GridNode.GridNodeCollection(null);
		Nodes.CollectionChanged += OnTreeChanged;
	}

	/// <summary>
	/// The root nodes shown by the grid.
	/// </summary>
	public GridNode.GridNodeCollection Nodes { get; }

	/// <summary>
	/// The node of the current row.
	/// </summary>
	public GridNode SelectedNode
	{
		get
		{
			int row = CurrentCell?.RowIndex ?? (SelectedRows.Count > 0 ? SelectedRows[0].Index : -1);
			return NodeAt(row);
		}
	}

	/// <summary>
	/// The nodes of all selected rows, top to bottom.
	/// </summary>
	public List<GridNode> SelectedNodes => SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i).Select(NodeAt).Where(n => n != null).ToList();

	GridNode NodeAt(int row) => row >= 0 && row < _Rows.Count ? _Rows[row] : null;

	/// <summary>
	/// Holds row rebuilding (and the selection changes it causes) until the scope is disposed; the
	/// rows are rebuilt once at the end, keeping the selected nodes selected.
	/// </summary>
	public IDisposable SuppressRowSelection()
	{
		_SuppressLevel++;
		return new SuppressScope(this);
	}

	sealed class SuppressScope : IDisposable
	{
		FunctionGrid _Grid;

		public SuppressScope(FunctionGrid grid)
		{
			_Grid = grid;
		}

		public void Dispose()
		{
			var grid = _Grid;
			_Grid = null;
			if (grid != null && --grid._SuppressLevel == 0 && grid._RebuildPending)
				grid.RebuildRows();
		}
	}

	void OnTreeChanged(object sender, EventArgs e) => RebuildRows();

	void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(GridNode.IsCollapsed) || e.PropertyName == nameof(GridNode.IsHiddenByFilter))
			RebuildRows();
		else
			Invalidate();
	}

	/// <summary>
	/// Lists the visible nodes (roots and the children of expanded nodes) as rows again.
	/// </summary>
	void RebuildRows()
	{
		if (_SuppressLevel > 0)
		{
			_RebuildPending = true;
			return;
		}
		_RebuildPending = false;

		var selected = SelectedNodes;
		foreach (var n in _WatchedNodes)
		{
			n.PropertyChanged -= OnNodePropertyChanged;
			n.Nodes.CollectionChanged -= OnTreeChanged;
		}
		_WatchedNodes.Clear();
		_Rows.Clear();
		foreach (var root in Nodes)
			AddVisibleRows(root);

		RowCount = _Rows.Count;
		ClearSelection();
		foreach (var node in selected)
		{
			int index = _Rows.IndexOf(node);
			if (index >= 0)
				Rows[index].Selected = true;
		}
		Invalidate();
	}

	void AddVisibleRows(GridNode node)
	{
		node.PropertyChanged += OnNodePropertyChanged;
		node.Nodes.CollectionChanged += OnTreeChanged;
		_WatchedNodes.Add(node);
		if (node.IsHiddenByFilter)
			return;
		_Rows.Add(node);
		if (!node.IsCollapsed)
			foreach (var child in node.Nodes)
				AddVisibleRows(child);
	}

	/// <summary>
	/// Expands the ancestors of the node, then selects its row and scrolls it into view.
	/// </summary>
	public void SelectNode(GridNode node)
	{
		using (SuppressRowSelection())
			for (var p = node.Parent; p != null; p = p.Parent)
				p.IsCollapsed = false;
		if (_RebuildPending)
			RebuildRows();

		int index = _Rows.IndexOf(node);
		if (index < 0)
			return;
		ClearSelection();
		var firstColumn = Columns.GetFirstColumn(DataGridViewElementStates.Visible);
		if (firstColumn != null)
			CurrentCell = Rows[index].Cells[firstColumn.Index];
		Rows[index].Selected = true;
		if (index < FirstDisplayedScrollingRowIndex || index >= FirstDisplayedScrollingRowIndex + DisplayedRowCount(false))
			FirstDisplayedScrollingRowIndex = index;
	}

	void Toggle(GridNode node)
	{
		if (node.IsCollapsed)
		{
			NodeExpanding?.Invoke(this, node);
			node.IsCollapsed = false;
		}
		else
			node.IsCollapsed = true;
	}

	static bool IsLastSibling(GridNode node, IList<GridNode> roots)
	{
		var siblings = (IList<GridNode>)node.Parent?.Nodes ?? roots;
		for (int i = siblings.Count - 1; i >= 0; i--)
		{
			if (siblings[i].IsHiddenByFilter)
				continue;
			return siblings[i] == node;
		}
		return true;
	}

	GridNode.TreeNodeInfo MakeTreeInfo(GridNode node, int row, TreeColumn column, string text)
	{
		var info = new GridNode.TreeNodeInfo
		{
			Text = text,
			Level = node.Level,
			ImageIndex = node.ImageIndex >= 0 ? node.ImageIndex : column.DefaultNodeImageIndex,
			ExistsChild = node.HasChildren,
			IsExpanded = !node.IsCollapsed,
			firstValueInRow = row == 0,
			lastValueInRow = IsLastSibling(node, Nodes),
		};

		// The connector of level i passes through the row when the ancestor at level i has more
		// siblings below it.
		var advanced = new List<int>();
		var ancestor = node.Parent;
		for (int level = info.Level - 1; ancestor != null; level--, ancestor = ancestor.Parent)
		{
			if (IsLastSibling(ancestor, Nodes))
				continue;
			if (level < 63)
				info.MaskLongLine |= 1L << level;
			else
				advanced.Add(level);
		}
		if (advanced.Count > 0)
			info.AdvancedMaskLongLine = advanced.ToArray();
		return info;
	}

	protected override void OnCellValueNeeded(DataGridViewCellValueEventArgs e)
	{
		var node = NodeAt(e.RowIndex);
		if (node == null)
			return;

		if (Columns[e.ColumnIndex] is TreeColumn treeColumn)
		{
			var args = new CellTextEventArgs(node, e.ColumnIndex, node.Text);
			CellText?.Invoke(this, args);
			e.Value = MakeTreeInfo(node, e.RowIndex, treeColumn, args.Text);
			return;
		}

		var valueArgs = new CellValueArgs(e.ColumnIndex, e.RowIndex, node);
		base.OnCellValueNeeded(valueArgs);
		e.Value = valueArgs.Value;
	}

	protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
	{
		var node = NodeAt(e.RowIndex);
		base.OnCellDoubleClick(node == null ? e : new NodeCellEventArgs(e.ColumnIndex, e.RowIndex, node));
	}

	/// <summary>
	/// A click on the expand glyph of a node in the tree column expands or collapses it.
	/// </summary>
	protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
	{
		base.OnCellMouseClick(e);
		var node = NodeAt(e.RowIndex);
		if (node == null || !node.HasChildren || e.ColumnIndex < 0 || !(Columns[e.ColumnIndex] is TreeColumn))
			return;
		// Matches the layout of TreeDataGridViewCell: 6 pixels of padding, then 19 per level,
		// then the 16-pixel glyph slot.
		int glyphStart = 6 + 19 * node.Level;
		if (e.X >= glyphStart && e.X < glyphStart + 16)
			Toggle(node);
	}

	protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
	{
		base.OnColumnHeaderMouseClick(e);
		HeaderCellClicked?.Invoke(this, new HeaderCellEventArgs(e.ColumnIndex));
	}

	/// <summary>
	/// Left and '-' collapse the current node (Left on a collapsed node moves to its parent),
	/// Right and '+' expand it.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		var node = SelectedNode;
		if (node != null)
		{
			switch (e.KeyCode)
			{
				case Keys.Right:
				case Keys.Add:
					if (node.HasChildren && node.IsCollapsed)
						Toggle(node);
					e.Handled = true;
					return;
				case Keys.Left:
				case Keys.Subtract:
					if (node.HasChildren && !node.IsCollapsed)
						Toggle(node);
					else if (e.KeyCode == Keys.Left && node.Parent != null)
						SelectNode(node.Parent);
					e.Handled = true;
					return;
			}
		}
		base.OnKeyDown(e);
	}
}
