using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// The list of an advanced watch window: the visible rows of a watch collection's tree (expanded
	/// children below their parents) under the given columns. Each column builds its cells
	/// (AdvancedWatchCell), and the cells report to the control when they are loaded and unloaded
	/// so that the column can follow the data of its row (OnCellLoaded). Time-based columns share
	/// ScaleController.
	/// </summary>
	public class AdvancedWatchListControl : UserControl
	{
		/// <summary>
		/// Lets cells reach the control through a plain property value.
		/// </summary>
		public class Reference
		{
			public AdvancedWatchListControl Control { get; }

			public Reference(AdvancedWatchListControl control)
			{
				Control = control;
			}
		}

		public static readonly DependencyProperty WatchesProperty = DependencyProperty.Register(nameof(Watches), typeof(IAdvancedWatchCollection), typeof(AdvancedWatchListControl),
			new PropertyMetadata(null, (d, e) => ((AdvancedWatchListControl)d).OnWatchesChanged(e.OldValue as IAdvancedWatchCollection, e.NewValue as IAdvancedWatchCollection)));

		public static readonly DependencyProperty ScaleControllerProperty = DependencyProperty.Register(nameof(ScaleController), typeof(TimedWatchScaleController), typeof(AdvancedWatchListControl),
			new PropertyMetadata(null));

		readonly ListView _List = new ListView();
		readonly GridView _View = new GridView();
		readonly ObservableCollection<AdvancedWatchNode> _Rows = new ObservableCollection<AdvancedWatchNode>();
		InputNodeTree _Tree;

		public AdvancedWatchListControl()
		{
			SelfReference = new Reference(this);
			Resources["CellTemplateSelector"] = new WatchCellTemplateSelector
			{
				NameTemplate = CreateTextTemplate("Cell.Row.Name"),
				RegularTemplate = CreateTextTemplate("Cell.Row.AlternateLabelText"),
				BlankTemplate = new DataTemplate(),
			};
			Resources["TimedColumnOverlayTemplate"] = new DataTemplate();
			Resources["ScaleColumnHeaderTemplate"] = CreateTextTemplate("Header");

			_List.View = _View;
			_List.ItemsSource = _Rows;
			_List.PreviewKeyDown += (s, e) => _Tree?.HandlePreviewKeyDown(s, e);
			Content = _List;

			Columns.CollectionChanged += (s, e) => RebuildColumns();
		}

		static DataTemplate CreateTextTemplate(string path)
		{
			var text = new FrameworkElementFactory(typeof(TextBlock));
			text.SetBinding(TextBlock.TextProperty, new Binding(path));
			text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
			return new DataTemplate { VisualTree = text };
		}

		public Reference SelfReference { get; }

		/// <summary>The columns shown, in order.</summary>
		public ObservableCollection<AdvancedWatchColumn> Columns { get; } = new ObservableCollection<AdvancedWatchColumn>();

		/// <summary>The watches whose rows are listed.</summary>
		public IAdvancedWatchCollection Watches
		{
			get => (IAdvancedWatchCollection)GetValue(WatchesProperty);
			set => SetValue(WatchesProperty, value);
		}

		/// <summary>The time scale shared by the time-based columns.</summary>
		public TimedWatchScaleController ScaleController
		{
			get => (TimedWatchScaleController)GetValue(ScaleControllerProperty);
			set => SetValue(ScaleControllerProperty, value);
		}

		void RebuildColumns()
		{
			_View.Columns.Clear();
			foreach (var column in Columns)
				_View.Columns.Add(column.ToGridViewColumn(this));
		}

		void OnWatchesChanged(IAdvancedWatchCollection oldWatches, IAdvancedWatchCollection newWatches)
		{
			if (_Tree != null)
			{
				_Tree.RowsChanged -= OnRowsChanged;
				_Tree.Nodes.CollectionChanged -= OnRootsChanged;
			}
			_Tree = newWatches?.GetNodeTree();
			if (_Tree != null)
			{
				_Tree.RowsChanged += OnRowsChanged;
				_Tree.Nodes.CollectionChanged += OnRootsChanged;
			}
			RefreshRows();
		}

		void OnRowsChanged(int flags) => RefreshRows();

		void OnRootsChanged(object sender, NotifyCollectionChangedEventArgs e) => RefreshRows();

		/// <summary>
		/// Lists the rows that are visible in the tree, parents before their children.
		/// </summary>
		void RefreshRows()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(RefreshRows));
				return;
			}

			var rows = new List<AdvancedWatchNode>();
			if (_Tree != null)
				foreach (var root in _Tree.Nodes.ToArray())
					CollectVisibleRows(root, rows);

			if (rows.SequenceEqual(_Rows))
				return;

			var selected = _List.SelectedItem;
			_Rows.Clear();
			foreach (var row in rows)
				_Rows.Add(row);
			if (selected != null && rows.Contains(selected))
				_List.SelectedItem = selected;
		}

		static void CollectVisibleRows(GridNode node, List<AdvancedWatchNode> rows)
		{
			if (node.IsHiddenByFilter)
				return;
			if (node is AdvancedWatchNode row)
				rows.Add(row);
			if (node.IsCollapsed)
				return;
			foreach (var child in node.Nodes.ToArray())
				CollectVisibleRows(child, rows);
		}

		/// <summary>
		/// Called by a cell when it is loaded (cell set) or unloaded (cell null) for a row and a
		/// column; the column follows the row's data while the cell is there.
		/// </summary>
		public void OnCellLoaded(AdvancedWatchNode row, AdvancedWatchColumn column, AdvancedWatchCell cell)
		{
			if (row == null || column == null)
				return;
			column.OnCellLoaded(this, row, cell);
		}
	}
}
