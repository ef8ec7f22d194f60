/*
 * Shows a profiler call tree in a virtual-mode tree grid, with sample and time columns, sorting,
 * lazy child loading and jumping to a source location. SetNodeList takes raw nodes from
 * CallTreeData, or from an ICallTreeNodeProvider with an index, and merges them into the grid rows
 * by UniqueID through UpdateNodeCollection. It then re-sorts the levels whose children are already
 * loaded. A node with children gets a ChildProvider, and DynamicNodeProvider runs the same merge
 * when the node's children are requested. Cell text is built on demand from each row's raw node
 * and the totals that SetNodeList stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Text;
using MeldeTia.Tools;

namespace LanlaLix.GUI
{
	public class FunctionTreeViewer : UserControl
	{
		public FunctionTreeViewer()
		{
			InitializeComponent();
			// Keeps the designer header so SetNodeList can restore it after renaming the column to
			// "Total calls".
			_ExclusiveSamplesText = clmnExclusiveSamples.HeaderText;
		}

		public FunctionTreeSortMode CurrentSortMode
		{
			get { return _SortMode; }
			// Assigning the same mode again still re-sorts and raises SortModeChanged. Rows stay
			// unselected during the sort.
			set
			{
				_SortMode = value;
				using (dgFunctions.SuppressRowSelection())
					SortExpandedNodesRecursively(dgFunctions.Nodes);
				if (SortModeChanged != null)
					SortModeChanged(value);
			}
		}
		public event Action<FunctionTreeSortMode> SortModeChanged;

		/// <summary>
		/// With mergeWithPrevious, existing rows are kept: new raw nodes are appended and matched
		/// ones have their loaded children updated. A null nodes argument clears the grid (unless
		/// merging) and returns before the totals are updated.
		/// </summary>
		public void SetNodeList(CallTreeData nodes, bool lineNumberBreakdown, bool mergeWithPrevious,
			object index = null, bool hideInclusiveSamplesColumn = false, bool shortenCppNames = false)
		{
			clmnInclusiveSamples.Visible = !hideInclusiveSamplesColumn;
			_ShortenCppNames = shortenCppNames;
			if (hideInclusiveSamplesColumn)
				clmnExclusiveSamples.HeaderText = "Total calls";
			else
				clmnExclusiveSamples.HeaderText = _ExclusiveSamplesText;

			// Switching between line and function breakdown changes which nodes exist, so the old
			// rows are always discarded.
			if (_LineNumberBreakdown != lineNumberBreakdown)
			{
				mergeWithPrevious = false;
				_LineNumberBreakdown = lineNumberBreakdown;
			}

			if (!mergeWithPrevious)
				dgFunctions.Nodes.Clear();

			if (nodes == null)
				return;

			using (dgFunctions.SuppressRowSelection())
			{
				IEnumerable<ICallTreeNode> rawNodes;
				var hasIndex = nodes as ICallTreeNodeProvider;
				if (hasIndex != null)
					rawNodes = hasIndex.GetNodeList(index);
				else
					rawNodes = nodes.GetNodeList();
				UpdateNodeCollection(rawNodes, dgFunctions.Nodes, NodeComparer, _ShortenCppNames);
				SortExpandedNodesRecursively(dgFunctions.Nodes);
			}

			_TotalSamples = nodes.TotalSampleCount;
			_TotalAppTime = nodes.TotalApplicationTime;
		}

		/// <summary>
		/// Sorting is descending, so the returned value ranks a row. A node with no raw tag gets 0
		/// and sinks to the bottom. A RelationsEntry gets MaxValue and always rises to the top.
		/// </summary>
		ulong GetSortMetric(GridNode node)
		{
			ICallTreeNode raw = node?.Tag as ICallTreeNode;
			if (raw == null)
				return 0;
			if (raw.Type == CallTreeNodeType.RelationsEntry)
				return ulong.MaxValue;

			switch (_SortMode)
			{
				case FunctionTreeSortMode.InclusiveThenExclusiveSamples:
					// Packs two counts into one ulong so a single compare orders by the first
					// count and then the second. For example, inclusive 3 and exclusive 5 give
					// (3<<32)|5 = 12884901893, which beats inclusive 2 with any exclusive count.
					// Each count is cast to uint first.
					return ((ulong)(uint)raw.InclusiveSamples << 32) | (uint)raw.ExclusiveSamples;
				case FunctionTreeSortMode.ExclusiveThenInclusiveSamples:
					return ((ulong)(uint)raw.ExclusiveSamples << 32) | (uint)raw.InclusiveSamples;
				case FunctionTreeSortMode.InclusiveTime:
					return (ulong)raw.InclusiveTime;
				case FunctionTreeSortMode.ExclusiveTime:
					return (ulong)raw.ExclusiveTime;
				case FunctionTreeSortMode.InclusiveTimeAverage:
					// Both averages divide by ExclusiveSamples, and zero samples ranks as 0.
					return raw.ExclusiveSamples == 0 ? 0 : (ulong)(raw.InclusiveTime / raw.ExclusiveSamples);
				case FunctionTreeSortMode.ExclusiveTimeAverage:
					return raw.ExclusiveSamples == 0 ? 0 : (ulong)(raw.ExclusiveTime / raw.ExclusiveSamples);
				default:
					return 0;
			}
		}

		/// <summary>
		/// Sorts a level only when some metric rises above the previous one. Starting at MaxValue
		/// means the first row can never trigger a sort. The method recurses only into rows with no
		/// ChildProvider that already hold child rows.
		/// </summary>
		void SortExpandedNodesRecursively(GridNode.GridNodeCollection nodes)
		{
			//microopt: only sort if not yet sorted
			ulong lastMetric = ulong.MaxValue;
			bool sort = false;
			foreach (GridNode node in nodes)
			{
				var metric = GetSortMetric(node);
				if (metric > lastMetric)
				{
					sort = true;
					break;
				}
				lastMetric = metric;
			}
			if (sort)
				nodes.Sort(NodeComparer);
			foreach (GridNode node in nodes)
			{
				if (node.ChildProvider == null && node.Nodes != null && node.Nodes.Count > 0)
					SortExpandedNodesRecursively(node.Nodes);
			}
		}

		/// <summary>
		/// Larger metrics return -1, so they come first.
		/// </summary>
		int NodeComparer(GridNode x, GridNode y)
		{
			var sampx = GetSortMetric(x);
			var sampy = GetSortMetric(y);
			if (sampx == sampy)
				return 0;
			if (sampx < sampy)
				return 1;
			return -1;
		}

		/// <summary>
		/// Existing rows are keyed by UniqueID, with null treated as "", and a duplicate ID keeps
		/// the last row. A matched row that still has a ChildProvider is skipped. Otherwise the
		/// merge recurses into its children. Rows missing from rawNodes are never removed. New rows
		/// are sorted only among themselves and appended after the old ones, so the caller re-sorts
		/// afterwards.
		/// </summary>
		static void UpdateNodeCollection(
			IEnumerable<ICallTreeNode> rawNodes,
			GridNode.GridNodeCollection viewNodes,
			Comparison<GridNode> comparer,
			bool shortenCppNames)
		{
			if (rawNodes == null)
				return;

			Dictionary<string, GridNode> viewDict = null;
			// An empty collection builds no dictionary, so every raw node becomes a new row.
			if (viewNodes.Count > 0)
			{
				viewDict = new Dictionary<string, GridNode>();
				foreach (GridNode t in viewNodes)
					viewDict[(t.Tag as ICallTreeNode)?.UniqueID ?? ""] = t;
			}

			var newNodes = new List<GridNode>();
			foreach (var raw in rawNodes)
			{
				if (viewDict != null)
				{
					GridNode view;
					if (viewDict.TryGetValue(raw.UniqueID ?? "", out view))
					{
						if (view.ChildProvider != null)
							continue;
						UpdateNodeCollection(raw.GetChildren(), view.Nodes, comparer, shortenCppNames);
						continue;
					}
				}
				newNodes.Add(MakeNodeFromRawNode(raw, comparer, shortenCppNames));
			}
			if (comparer != null)
				newNodes.Sort(comparer);

			foreach (var v in newNodes)
				viewNodes.Add(v);
		}

		/// <summary>
		/// Line nodes are labelled file name ":" line number, taken from the path after backslashes
		/// become slashes. Other nodes use the function name, shortened only if it contains '&lt;'
		/// or '('. Children are not built here; a ChildProvider loads them on expansion. Any
		/// exception yields a placeholder row with no Tag, which shows no values and sorts last.
		/// </summary>
		static GridNode MakeNodeFromRawNode(ICallTreeNode rawNode, Comparison<GridNode> comparer, bool shortenCppNames)
		{
			try
			{
				var info = rawNode.Info;
				string text;
				if (rawNode.Type == CallTreeNodeType.Line)
				{
					if (string.IsNullOrEmpty(info.SourceFile))
						text = "(unknown source location)";
					else
						text = PathHelper.GetFileName(info.SourceFile.Replace('\\', '/')) + ":" + info.LineNumber.ToString();
				}
				else
				{
					text = info.FunctionName;
					if (shortenCppNames)
						if (text.Contains("<") || text.Contains("("))
							text = ShortenCppName(text);
				}
				var visual = new GridNode(text)
				{
					Tag = rawNode,
					IsCollapsed = true
				};
				// These indices follow the key order set on imageList1 in InitializeComponent.
				switch (rawNode.Type)
				{
					case CallTreeNodeType.Function: visual.ImageIndex = 2; break;
					case CallTreeNodeType.Line: visual.ImageIndex = 1; break;
					case CallTreeNodeType.InterruptHandler: visual.ImageIndex = 4; break;
					case CallTreeNodeType.PseudoEntry: visual.ImageIndex = 3; break;
					case CallTreeNodeType.RelationsEntry: visual.ImageIndex = 5; break;
					default: visual.ImageIndex = -1; break;
				}
				if (rawNode.HasChildren)
					visual.ChildProvider = new ChildProvider(new DynamicNodeProvider(rawNode, comparer, shortenCppNames).ProvideNodes);
				return visual;
			}
			catch (Exception ex)
			{
				return new GridNode("(" + ex.Message + ")");
			}
		}

		/// <summary>
		/// Holds the raw node and display options so children can be built later with the same
		/// comparer and name shortening.
		/// </summary>
		class DynamicNodeProvider
		{
			ICallTreeNode _RawNode;
			readonly Comparison<GridNode> _Comparer;
			readonly bool _ShortenCppNames;

			public DynamicNodeProvider(ICallTreeNode node, Comparison<GridNode> comparer, bool shortenCppNames)
			{
				_RawNode = node;
				_Comparer = comparer;
				_ShortenCppNames = shortenCppNames;
			}

			internal void ProvideNodes(GridNode node)
			{
				UpdateNodeCollection(_RawNode.GetChildren(), node.Nodes, _Comparer, _ShortenCppNames);
			}
		}

		/// <summary>
		/// Cuts bracketed contents out of a name. For example, "foo&lt;int, bar&lt;char&gt;&gt;(x)"
		/// becomes "foo&lt;...&gt;()". The first '&lt;' starts skipping, the inner '&lt;' raises
		/// the depth to 2, two '&gt;' bring it back to 0, and the closing '&gt;' is kept. Then '('
		/// is kept, x is dropped and ')' is kept. A '&lt;' or '(' directly after "operator" is
		/// copied rather than treated as an opener, and only the opening bracket's own kind is
		/// counted for nesting.
		/// </summary>
		static string ShortenCppName(string text)
		{
			int skipping = 0;
			char skipTo = '\0', skipFrom = '\0';
			var sb = new StringBuilder();
			for (int i = 0; i < text.Length; i++)
			{
				var ch = text[i];
				if (skipping == 0)
				{
					if (i < "operator".Length || text.Substring(i - "operator".Length, "operator".Length) != "operator")
						if (ch == '<')
						{
							skipping++;
							skipFrom = '>';
							skipTo = '<';
						}
						else if (ch == '(')
						{
							skipping++;
							skipFrom = ')';
							skipTo = '(';
						}
					sb.Append(ch);
					if (skipping > 0 && ch == '<')
						sb.Append("...");
				}
				else
				{
					if (ch == skipTo)
						skipping++;
					else if (ch == skipFrom && --skipping == 0)
					{
						sb.Append(ch);
						skipFrom = skipTo = '\0';
					}
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// The getter reports only the exclusive-time column, while the setter sets all four time
		/// columns.
		/// </summary>
		public bool ShowInstrumentationColumns
		{
			get { return clmnExclusiveTime.Visible; }
			set
			{
				clmnExclusiveTime.Visible = clmnInclusiveTime.Visible = clmnAverageTimeExcl.Visible = clmnAverageTimeIncl.Visible = value;
			}
		}

		/// <summary>
		/// Subscriptions are passed straight through to the grid's CellText event.
		/// </summary>
		public event EventHandler<FunctionGrid.CellTextEventArgs> FilterCellText
		{
			add { dgFunctions.CellText += value; }
			remove { dgFunctions.CellText -= value; }
		}

		/// <summary>
		/// Text arrives pre-filled with the default rendering, and a null reply keeps that default.
		/// </summary>
		public class FormatTimeEventArgs : EventArgs
		{
			public long Value, Total;
			public string Text;
		}
		public event EventHandler<FormatTimeEventArgs> FormatTime;

		/// <summary>
		/// Sample and time columns show a percentage of the stored totals, truncated to an integer.
		/// For example, 250 of 1000 samples shows "250 (25%)". Average columns set total to 0, so
		/// they show a bare number, and zero samples count as one. FormatTime is raised for every
		/// column handled here, the sample columns included.
		/// </summary>
		private void dgFunctions_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e)
		{
			var node = (e as FunctionGrid.CellValueArgs)?.Node;
			var raw = node?.Tag as ICallTreeNode;
			if (raw == null)
				return;
			long value = 0, total = 1;
			if (e.ColumnIndex == clmnInclusiveSamples.Index)
			{
				value = raw.InclusiveSamples;
				total = _TotalSamples;
			}
			else if (e.ColumnIndex == clmnExclusiveSamples.Index)
			{
				value = raw.ExclusiveSamples;
				total = _TotalSamples;
			}
			else if (e.ColumnIndex == clmnExclusiveTime.Index)
			{
				value = raw.ExclusiveTime;
				total = _TotalAppTime;
			}
			else if (e.ColumnIndex == clmnInclusiveTime.Index)
			{
				value = raw.InclusiveTime;
				total = _TotalAppTime;
			}
			else if (e.ColumnIndex == clmnAverageTimeIncl.Index)
			{
				var samples = raw.ExclusiveSamples;
				if (samples == 0) samples = 1;
				value = raw.InclusiveTime / samples;
				total = 0;
			}
			else if (e.ColumnIndex == clmnAverageTimeExcl.Index)
			{
				var samples = raw.ExclusiveSamples;
				if (samples == 0) samples = 1;
				value = raw.ExclusiveTime / samples;
				total = 0;
			}
			else
				return;

			if (value == 0 || total == 0)
				e.Value = value.ToString();
			else
				e.Value = string.Format("{0} ({1}%)", value, value * 100 / total);
			if (FormatTime != null)
			{
				var ea = new FormatTimeEventArgs() { Total = total, Value = value, Text = (string)e.Value };
				FormatTime(this, ea);
				e.Value = ea.Text ?? e.Value;
			}
		}

		public delegate void GoToLocationHandler(FunctionTreeViewer sender, AddressInfo info);
		public event GoToLocationHandler GoToLocation;

		/// <summary>
		/// Rows with no raw node, such as error placeholders, do nothing on double-click.
		/// </summary>
		private void dgFunctions_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			var node = (e as FunctionGrid.NodeCellEventArgs)?.Node;
			var raw = node?.Tag as ICallTreeNode;
			if (raw == null)
				return;

			if (GoToLocation != null)
				GoToLocation(this, raw.Info);
		}

		/// <summary>
		/// A click on the tree column matches no branch and leaves the sort unchanged.
		/// </summary>
		private void dgFunctions_HeaderCellClicked(object sender, FunctionGrid.HeaderCellEventArgs e)
		{
			if (e.ColumnIndex == clmnExclusiveTime.Index)
				CurrentSortMode = FunctionTreeSortMode.ExclusiveTime;
			else if (e.ColumnIndex == clmnInclusiveTime.Index)
				CurrentSortMode = FunctionTreeSortMode.InclusiveTime;
			else if (e.ColumnIndex == clmnExclusiveSamples.Index)
				CurrentSortMode = FunctionTreeSortMode.ExclusiveThenInclusiveSamples;
			else if (e.ColumnIndex == clmnInclusiveSamples.Index)
				CurrentSortMode = FunctionTreeSortMode.InclusiveThenExclusiveSamples;
			else if (e.ColumnIndex == clmnAverageTimeExcl.Index)
				CurrentSortMode = FunctionTreeSortMode.ExclusiveTimeAverage;
			else if (e.ColumnIndex == clmnAverageTimeIncl.Index)
				CurrentSortMode = FunctionTreeSortMode.InclusiveTimeAverage;
		}

		/// <summary>
		/// Handling the event at all stops DataGridView from showing its default error dialog.
		/// </summary>
		private void dgFunctions_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{}

		/// <summary>
		/// nodeStack lists UniqueIDs from the outermost caller down. If there is a single root
		/// whose ID appears in the stack, entries before it are dropped, so ["main","foo","bar"]
		/// with root "foo" becomes ["foo","bar"]. At each level an ID missing from the rows is
		/// looked up among the children of Line rows, and the Line row is expanded. The walk stops
		/// at the first ID not found and selects the deepest match.
		/// </summary>
		public void ExpandAndSelectNode(string[] nodeStack)
		{
			var nodes = dgFunctions.Nodes;
			GridNode selected = null;
			if (nodes.Count == 1)
			{
				var raw = nodes.First()?.Tag as ICallTreeNode;
				if (raw != null)
				{
					string unq = raw.UniqueID;
					for (int i = 0; i < nodeStack.Length; i++)
						if (nodeStack[i] == unq)
						{
							nodeStack = nodeStack.Skip(i).ToArray();
							break;
						}
				}
			}
			foreach (var entry in nodeStack)
			{
				var match = nodes.FirstOrDefault(n => (n.Tag as ICallTreeNode)?.UniqueID == entry);
				if (match == null)
				{
					var linenode = nodes.Where(n => (n.Tag as ICallTreeNode)?.Type == CallTreeNodeType.Line).SelectMany(n => n.MaterializeChildren().Select(c => new { n, c })).FirstOrDefault(n => (n.c.Tag as ICallTreeNode)?.UniqueID == entry);
					if (linenode?.c == null)
						break;
					linenode.n.IsCollapsed = false;
					match = linenode.c;
				}
				// A node without children is selected but not expanded.
				if ((match.Tag as ICallTreeNode).HasChildren)
					match.IsCollapsed = false;
				selected = match;
				nodes = match.Nodes;
			}
			if (selected != null)
				dgFunctions.SelectNode(selected);
		}

		public ICallTreeNode SelectedNode { get { return dgFunctions.SelectedNode?.Tag as ICallTreeNode; } }

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
			DataGridViewCellStyle rowHeaderStyle = new DataGridViewCellStyle();
			DataGridViewCellStyle rowsStyle = new DataGridViewCellStyle();
			ComponentResourceManager resources = new ComponentResourceManager(typeof(FunctionTreeViewer));
			this.dgFunctions = new FunctionGrid();
			this.clmnTree = new TreeColumn();
			this.imageList1 = new ImageList(this.components);
			this.clmnInclusiveSamples = new DataGridViewTextBoxColumn();
			this.clmnExclusiveSamples = new DataGridViewTextBoxColumn();
			this.clmnInclusiveTime = new DataGridViewTextBoxColumn();
			this.clmnExclusiveTime = new DataGridViewTextBoxColumn();
			this.clmnAverageTimeIncl = new DataGridViewTextBoxColumn();
			this.clmnAverageTimeExcl = new DataGridViewTextBoxColumn();
			this.dataGridViewTextBoxColumn1 = new DataGridViewTextBoxColumn();
			this.dataGridViewTextBoxColumn2 = new DataGridViewTextBoxColumn();
			((ISupportInitialize)this.dgFunctions).BeginInit();
			this.SuspendLayout();
			// 
			// dgFunctions
			// 
			this.dgFunctions.AllowUserToAddRows = false;
			this.dgFunctions.AllowUserToDeleteRows = false;
			this.dgFunctions.AllowUserToResizeRows = false;
			this.dgFunctions.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
			this.dgFunctions.BackgroundColor = SystemColors.Window;
			this.dgFunctions.BorderStyle = BorderStyle.None;
			((GridBase)this.dgFunctions).DefaultImageList = null;
			this.dgFunctions.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			headerStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
			headerStyle.BackColor = SystemColors.Window;
			headerStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			headerStyle.ForeColor = SystemColors.ControlText;
			headerStyle.SelectionBackColor = SystemColors.Highlight;
			headerStyle.SelectionForeColor = SystemColors.HighlightText;
			headerStyle.WrapMode = DataGridViewTriState.True;
			this.dgFunctions.ColumnHeadersDefaultCellStyle = headerStyle;
			this.dgFunctions.ColumnHeadersHeight = 20;
			this.dgFunctions.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
			this.dgFunctions.Columns.AddRange(new DataGridViewColumn[] {
				this.clmnTree,
				this.clmnInclusiveSamples,
				this.clmnExclusiveSamples,
				this.clmnInclusiveTime,
				this.clmnExclusiveTime,
				this.clmnAverageTimeIncl,
				this.clmnAverageTimeExcl});
			this.dgFunctions.Dock = DockStyle.Fill;
			this.dgFunctions.EnableHeadersVisualStyles = false;
			this.dgFunctions.Location = new Point(0, 0);
			this.dgFunctions.MultiSelect = false;
			this.dgFunctions.Name = "dgFunctions";
			this.dgFunctions.ReadOnly = true;
			rowHeaderStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
			rowHeaderStyle.BackColor = SystemColors.Window;
			rowHeaderStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			rowHeaderStyle.ForeColor = SystemColors.ControlText;
			rowHeaderStyle.SelectionBackColor = SystemColors.Highlight;
			rowHeaderStyle.SelectionForeColor = SystemColors.HighlightText;
			rowHeaderStyle.WrapMode = DataGridViewTriState.True;
			this.dgFunctions.RowHeadersDefaultCellStyle = rowHeaderStyle;
			this.dgFunctions.RowHeadersVisible = false;
			rowsStyle.BackColor = SystemColors.Window;
			rowsStyle.ForeColor = SystemColors.ControlText;
			rowsStyle.SelectionBackColor = SystemColors.Highlight;
			rowsStyle.SelectionForeColor = SystemColors.HighlightText;
			this.dgFunctions.RowsDefaultCellStyle = rowsStyle;
			this.dgFunctions.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			this.dgFunctions.Size = new Size(613, 218);
			this.dgFunctions.TabIndex = 2;
			this.dgFunctions.VirtualMode = true;
			this.dgFunctions.HeaderCellClicked += new EventHandler<FunctionGrid.HeaderCellEventArgs>(this.dgFunctions_HeaderCellClicked);
			this.dgFunctions.CellDoubleClick += new DataGridViewCellEventHandler(this.dgFunctions_CellDoubleClick);
			this.dgFunctions.CellValueNeeded += new DataGridViewCellValueEventHandler(this.dgFunctions_CellValueNeeded);
			this.dgFunctions.DataError += new DataGridViewDataErrorEventHandler(this.dgFunctions_DataError);
			// 
			// clmnTree
			// 
			this.clmnTree.FillWeight = 174.8048F;
			this.clmnTree.HeaderText = "Name";
			this.clmnTree.DefaultNodeImageIndex = 0;
			this.clmnTree.ImageList = this.imageList1;
			this.clmnTree.Name = "clmnTree";
			this.clmnTree.ShowLines = false;
			this.clmnTree.ReadOnly = true;
			this.clmnTree.ShowPlusMinus = true;
			this.clmnTree.ShowRootLines = true;
			this.clmnTree.SortMode = DataGridViewColumnSortMode.NotSortable;
			// 
			// imageList1
			// 
			this.imageList1.ImageStream = ((ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
			this.imageList1.TransparentColor = Color.Magenta;
			this.imageList1.Images.SetKeyName(0, "VSObject_Module.bmp");
			this.imageList1.Images.SetKeyName(1, "VSProject_genericfile.bmp");
			this.imageList1.Images.SetKeyName(2, "VSObject_Method.bmp");
			this.imageList1.Images.SetKeyName(3, "question16.png");
			this.imageList1.Images.SetKeyName(4, "event16.png");
			this.imageList1.Images.SetKeyName(5, "RelationshipsHS.png");
			// 
			// clmnInclusiveSamples
			// 
			this.clmnInclusiveSamples.HeaderText = "Inclusive samples";
			this.clmnInclusiveSamples.Name = "clmnInclusiveSamples";
			this.clmnInclusiveSamples.ReadOnly = true;
			// 
			// clmnExclusiveSamples
			// 
			this.clmnExclusiveSamples.HeaderText = "Exclusive samples";
			this.clmnExclusiveSamples.Name = "clmnExclusiveSamples";
			this.clmnExclusiveSamples.ReadOnly = true;
			// 
			// clmnInclusiveTime
			// 
			this.clmnInclusiveTime.HeaderText = "Inclusive Time";
			this.clmnInclusiveTime.Name = "clmnInclusiveTime";
			this.clmnInclusiveTime.ReadOnly = true;
			// 
			// clmnExclusiveTime
			// 
			this.clmnExclusiveTime.HeaderText = "ExclusiveTime";
			this.clmnExclusiveTime.Name = "clmnExclusiveTime";
			this.clmnExclusiveTime.ReadOnly = true;
			// 
			// clmnAverageTimeIncl
			// 
			this.clmnAverageTimeIncl.HeaderText = "Avg. Inclusive Time";
			this.clmnAverageTimeIncl.Name = "clmnAverageTimeIncl";
			this.clmnAverageTimeIncl.ReadOnly = true;
			// 
			// clmnAverageTimeExcl
			// 
			this.clmnAverageTimeExcl.HeaderText = "Avg. Exclusive Time";
			this.clmnAverageTimeExcl.Name = "clmnAverageTimeExcl";
			this.clmnAverageTimeExcl.ReadOnly = true;
			// 
			// dataGridViewTextBoxColumn1
			// 
			this.dataGridViewTextBoxColumn1.HeaderText = "Inclusive samples";
			this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
			this.dataGridViewTextBoxColumn1.Width = 105;
			// 
			// dataGridViewTextBoxColumn2
			// 
			this.dataGridViewTextBoxColumn2.HeaderText = "Exclusive samples";
			this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
			this.dataGridViewTextBoxColumn2.Width = 105;
			// 
			// FunctionTreeViewer
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.dgFunctions);
			this.Name = "FunctionTreeViewer";
			this.Size = new Size(613, 218);
			((ISupportInitialize)this.dgFunctions).EndInit();
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Denominators for the percentages in CellValueNeeded. They are 0 until the first
		/// SetNodeList call with data, so no percentage is shown before that.
		/// </summary>
		long _TotalSamples, _TotalAppTime;
		bool _LineNumberBreakdown;
		FunctionTreeSortMode _SortMode;
		string _ExclusiveSamplesText;
		bool _ShortenCppNames = false;

		private IContainer components;
		private FunctionGrid dgFunctions;
		private DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
		private DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
		private ImageList imageList1;
		private TreeColumn clmnTree;
		private DataGridViewTextBoxColumn clmnInclusiveSamples;
		private DataGridViewTextBoxColumn clmnExclusiveSamples;
		private DataGridViewTextBoxColumn clmnInclusiveTime;
		private DataGridViewTextBoxColumn clmnExclusiveTime;
		private DataGridViewTextBoxColumn clmnAverageTimeIncl;
		private DataGridViewTextBoxColumn clmnAverageTimeExcl;
	}
}
