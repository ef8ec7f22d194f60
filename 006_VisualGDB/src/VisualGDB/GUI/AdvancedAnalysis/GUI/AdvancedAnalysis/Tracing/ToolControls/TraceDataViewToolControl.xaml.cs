/*
 * Shows indexed trace data in a tool window, either as a table or as one graph series per index,
 * next to a tree of index nodes and their field nodes that the user edits by dragging and
 * dropping. The code-behind sends WPF drag, key, mouse and button events to ControllerImpl, which
 * holds the current collection, the node tree, the X-axis choice and the filterable rows.
 * Assigning Data rebuilds the tree and subscribes to the manager's IndexingCompleted event. Every
 * layout change (a drop, delete, rename, suspend, colour change, X-axis change or view kind
 * switch) ends in UpdateDataView. That method reloads rows for the non-suspended indexes and
 * rebuilds either the graph series or the grid columns.
 */
using MeldeTia.Tools;
using GalleRio.GUI;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// Interaction logic for TraceDataViewToolControl.xaml
	/// </summary>
	public partial class TraceDataViewToolControl : UserControl, IWpfToolWindowWithFontCallbacks
	{
		public TraceDataViewToolControl()
		{
			// The controller is created before InitializeComponent, but the dataGrid field is only
			// assigned by InitializeComponent, so AttachControls must come after it.
			Controller = new ControllerImpl(this.Dispatcher);
			InitializeComponent();
			Controller.AttachControls(this.Resources, dataGrid);
			graphHost.Child = Controller.GraphView;
			Controller.DataRows.PropertyChanged += DataRows_PropertyChanged;
		}

		/// <summary>
		/// When the filtered list is replaced while a row with an event is selected, the scroll is
		/// queued at ContextIdle priority so it runs after the list has handled its new items.
		/// </summary>
		void DataRows_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "FilteredItems")
				if (Controller.SelectedDataRow.Event != null)
					DispatcherExtensions.InvokeSafelyWithPriority(Dispatcher, () => lstTableItems.ScrollIntoView(Controller.SelectedDataRow), DispatcherPriority.ContextIdle, null);
		}

		/// <summary>
		/// Node currently highlighted under the drag cursor, kept so its highlight can be cleared
		/// when the cursor moves to another node, leaves the list or drops.
		/// </summary>
		TraceDataViewToolControl.ControllerImpl.NodeBase _DragTarget;

		/// <summary>
		/// Position of the last left-button press, which MouseMove uses to start a drag only after
		/// the pointer has moved far enough.
		/// </summary>
		Point _MouseDownPos;

		public ControllerImpl Controller { get; }

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowActivating()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		private void ListBox_DragEnter(object sender, DragEventArgs e)
		{
			// Accepts either a field reference or a node dragged from this list; other payloads
			// are left unhandled, so the default drop effect applies.
			if ((e.Data?.GetDataPresent("DravidorTraceFieldReference") ?? false) || (e.Data?.GetDataPresent(TraceDataViewToolControl.ControllerImpl.NodeBase.CustomDataObjectName) ?? false))
			{
				e.Handled = true;
				e.Effects = DragDropEffects.Link;
			}
		}

		private void ListBox_Drop(object sender, DragEventArgs e)
		{
			try
			{
				// The highlight is cleared first, so it does not stay on a node even if the drop
				// handling below throws.
				SetDragTarget(null, null);
				var dragTarget = sender as ListBox;
				if (dragTarget != null)
				{
					var dataObj = e.Data?.GetData("DravidorTraceFieldReference") as TraceFieldReferenceDataObject;
					if (dataObj != null)
					{
						// A drop on empty list space hit-tests to no node, so HandleDrop gets null
						// and CreateIndex chooses the position without a reference index.
						var probe = VisualTreeHelper.HitTest(dragTarget, e.GetPosition(dragTarget));
						Controller.HandleDrop((probe.VisualHit as FrameworkElement)?.DataContext as TraceDataViewToolControl.ControllerImpl.NodeBase, dataObj);
						e.Handled = true;
					}

					// A node dragged inside the list is moved relative to the node under the
					// cursor, or to the end when there is none.
					var nodeObj = e.Data?.GetData(TraceDataViewToolControl.ControllerImpl.NodeBase.CustomDataObjectName) as TraceDataViewToolControl.ControllerImpl.NodeBase;
					if (nodeObj != null)
					{
						var probe = VisualTreeHelper.HitTest(dragTarget, e.GetPosition(dragTarget));
						nodeObj.OnNodeDragged((probe.VisualHit as FrameworkElement)?.DataContext as TraceDataViewToolControl.ControllerImpl.NodeBase);
					}

					Controller.OnLayoutChanged();
					e.Handled = true;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are reported through a dialog instead of escaping from the drag-drop
				// loop.
				MessageDialogs.HandleException(ex);
			}
		}

		private void ListBox_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// Deleting the last field of an index also deletes the index, through
				// FieldNode.Delete.
				var selectedNode = Controller.SelectedNode as TraceDataViewToolControl.ControllerImpl.NodeBase;
				if (selectedNode != null)
				{
					try
					{
						selectedNode.Delete();
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
					}
				}
			}
		}

		/// <summary>
		/// Old targets get a null payload, which both node types map to NodeHighlight.None. The new
		/// target gets the payload so it can choose a top or bottom marker. An unchanged target
		/// returns early, so highlight events are not raised again on every DragOver.
		/// </summary>
		private void SetDragTarget(TraceDataViewToolControl.ControllerImpl.NodeBase dragTarget, object payload)
		{
			if (dragTarget == _DragTarget)
				return;
			_DragTarget?.OnDragStatusChanged(null);
			_DragTarget = dragTarget;
			_DragTarget?.OnDragStatusChanged(payload);
		}

		private void ListBox_DragOver(object sender, System.Windows.DragEventArgs e)
		{
			var list = sender as ListBox;
			if (list != null)
			{
				// A field reference takes precedence over a node payload, matching the order used
				// in ListBox_Drop.
				object payload = e.Data?.GetData("DravidorTraceFieldReference");
				if (payload == null)
					payload = e.Data?.GetData(TraceDataViewToolControl.ControllerImpl.NodeBase.CustomDataObjectName);
				if (payload != null)
				{
					var probe = VisualTreeHelper.HitTest(list, e.GetPosition(list));
					SetDragTarget((probe.VisualHit as FrameworkElement)?.DataContext as TraceDataViewToolControl.ControllerImpl.NodeBase, payload);
					e.Handled = true;
				}
			}
		}

		private void ListBox_DragLeave(object sender, System.Windows.DragEventArgs e)
		{
			SetDragTarget(null, null);
		}

		private void ListBox_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var list = sender as ListBox;
				if (list != null)
				{
					var selected = list.SelectedItem as TraceDataViewToolControl.ControllerImpl.NodeBase;
					if (selected != null)
						if (WPFTools.DistanceSquare(_MouseDownPos, e.GetPosition(sender as IInputElement)) > 25)
						{
							DataObject d = new DataObject(TraceDataViewToolControl.ControllerImpl.NodeBase.CustomDataObjectName, selected);
							// DoDragDrop blocks until the drop completes or is cancelled.
							DragDrop.DoDragDrop(list, d, DragDropEffects.Link);
						}
				}
			}
		}

		private void ListBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Recorded in the Preview handler, so the position is stored even when the list item
			// handles the press itself.
			if (e.LeftButton == MouseButtonState.Pressed)
				_MouseDownPos = e.GetPosition(sender as IInputElement);
		}

		private void StopIndexing_Click(object sender, RoutedEventArgs e)
		{
			Controller.Manager?.StopIndexing();
		}

		private void DataTableView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			// GoToEvent returns without doing anything when the selected row has no event.
			Controller.GoToEvent(Controller.SelectedDataRow.Event);
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		public void ApplyVisualSettings(IFontsAndColorsReader codeVisualSettingsProvider)
		{
			// Failures while reading or applying fonts are swallowed, so a visual settings problem
			// does not break the window.
			try { Controller.GraphView.ApplyVisualSettings(codeVisualSettingsProvider.GetCodeVisualSettings()); }
			catch { }
		}

		private void ZoomOut_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.GraphView.ResetZoom(), false);
		}

		private void EditName_Click(object sender, RoutedEventArgs e)
		{
			Controller.IsEditingName = true;
		}

		private void CancelName_Click(object sender, RoutedEventArgs e)
		{
			Controller.EndNameEdit(false);
		}

		private void CommitName_Click(object sender, RoutedEventArgs e)
		{
			Controller.EndNameEdit(true);
		}

		private void ListView_HeaderClick(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(() => Controller.ReorderItems(e.OriginalSource as GridViewColumnHeader), false);
		}

		private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter commits the name like the commit button; marking it handled stops the key from
			// going on to other handlers.
			if (e.Key == Key.Return)
			{
				e.Handled = true;
				CommitName_Click(sender, e);
			}
		}

		private void Refresh_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(Controller.Refresh, false);
		}

		private void Export_Click(object sender, RoutedEventArgs e)
		{
			MessageDialogs.TryInvoke(Controller.ExportToCSV, false);
		}

		/// <summary>
		/// View model of the tool window. It owns the node tree, the graph view, the filterable
		/// rows and the grid reference that AttachControls supplies. It is bound by the XAML and
		/// called by the code-behind handlers.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost, IViewModelHost
		{
			private readonly Dispatcher _Dispatcher;
			internal TraceDataGraphView GraphView;

			bool _ViewAsGraph = false;

			public InputNodeTree Tree { get; }

			/// <summary>
			/// Palette read once per controller from the application's live-variable colour
			/// settings and converted to ARGB values.
			/// </summary>
			public uint[] Colors { get; } = VisualGDBSettings.ParseColorList(HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.DefaultColors).Select(c => (uint)c.ToArgb()).ToArray();

			public ControllerImpl(Dispatcher dispatcher)
			{
				Tree = new InputNodeTree(this);
				_Dispatcher = dispatcher;
				GraphView = new TraceDataGraphView(this);
				GraphView.PointDoubleClick += new StatusChangedHandler(GraphView_MouseDoubleClick);
				DataRows = new FilterableCollection<IndexedTraceDataRow, IndexedTraceDataRow>(RowMatchesFilter, null);
			}

			/// <summary>
			/// A row matches when its event name or the text of any cell matches; null Cells counts
			/// as no cells.
			/// </summary>
			bool RowMatchesFilter(IndexedTraceDataRow row, FilterControllerBase.NameFilter filter)
			{
				if (filter.Matches(row.Event.UserFriendlyName))
					return true;
				foreach (var c in row.Cells.EnsureNotNull())
					if (filter.Matches(c.ToString()))
						return true;
				return false;
			}

			/// <summary>
			/// Only collections that are also ITraceDataView can be displayed. UpdateDataView
			/// returns early for others, and HandleDrop marks the dropped reference instead.
			/// </summary>
			public bool HasViewableData => _Data is ITraceDataView;

			public bool ViewAsGraph
			{
				get => _ViewAsGraph;
				set
				{
					// The field is written before the notifications, so bindings read the new
					// width; the kind is then stored on the data view so a later Data assignment
					// restores it.
					_ViewAsGraph = value;
					OnPropertyChanged(nameof(ViewAsGraph));
					OnPropertyChanged(nameof(ColorColumnWidth));
					UpdateDataView();
					if (_Data is ITraceDataView)
						((ITraceDataView)_Data).Kind = value ? TraceDataViewKind.Graph : TraceDataViewKind.Table;
				}
			}

			public bool CanRefresh => (_Data?.Manager?.CanRefresh).GetValueOrDefault();

			string _ViewName;
			bool _IsEditingName;

			public string ViewName
			{
				get => _ViewName;
				set
				{
					_ViewName = value;
					OnPropertyChanged(nameof(ViewName));
				}
			}

			public bool IsEditingName
			{
				get => _IsEditingName;
				set
				{
					_IsEditingName = value;
					OnPropertyChanged(nameof(IsEditingName));
				}
			}

			/// <summary>
			/// The colour column is 50 pixels wide in graph mode and collapsed to 0 in table mode.
			/// </summary>
			public double ColorColumnWidth => _ViewAsGraph ? 50 : 0;

			public void OnLayoutChanged()
			{
				UpdateDataView();
			}

			ITraceIndexCollection _Data;

			public ITraceIndexCollection Data
			{
				set
				{
					// Reassigning the same collection does nothing, which avoids rebuilding the
					// tree and re-subscribing.
					if (value == _Data)
						return;

					// The old manager is unsubscribed before switching, so its indexing completing
					// later cannot rebuild this view with the new data.
					if (_Data != null)
						_Data.Manager.IndexingCompleted -= Manager_IndexingCompleted;

					_Data = value;

					// Restores the stored view kind; collections that are not views give false,
					// meaning table mode.
					_ViewAsGraph = (value as ITraceDataView)?.Kind == TraceDataViewKind.Graph;

					if (_Data != null)
						_Data.Manager.IndexingCompleted += Manager_IndexingCompleted;
					// The tree is cleared and refilled inside a SuspendRowUpdates scope that is
					// disposed only after all index nodes are added.
					using (Tree.SuspendRowUpdates(0))
					{
						Tree.Nodes.Clear();
						foreach (var i in (value?.Indexes).EnsureNotNull())
							Tree.Nodes.Add(new IndexNode(this, i));
					}

					UpdateXIndexList();

					// Rows are loaded here only when EnsureAllFieldsAreIndexed returns true;
					// otherwise the next rebuild comes from IndexingCompleted or a later layout
					// change.
					if (value?.EnsureAllFieldsAreIndexed() == true)
						UpdateDataView();

					OnPropertyChanged(nameof(Manager));
					OnPropertyChanged(nameof(ViewName));
					OnPropertyChanged(nameof(ViewAsGraph));
					OnPropertyChanged(nameof(HasViewableData));
					OnPropertyChanged(nameof(IsEmpty));
					OnPropertyChanged(nameof(CanRefresh));
					// A pending name edit is dropped and the name reloaded from the new view; it
					// is null for collections that are not views.
					IsEditingName = false;
					ViewName = (value as ITraceDataView)?.Name;
				}
			}

			/// <summary>
			/// One entry of the X-axis choice list; a null Index stands for the event number, which
			/// plots each row at its position in the table.
			/// </summary>
			public class XIndexWrapper
			{
				TraceDataViewToolControl.ControllerImpl _ControllerImpl;
				public readonly ITraceFieldStore Index;

				public XIndexWrapper(TraceDataViewToolControl.ControllerImpl controllerImpl, ITraceFieldStore i)
				{
					_ControllerImpl = controllerImpl;
					Index = i;
				}

				public override string ToString()
				{
					return Index?.Name ?? "event number";
				}
			}

			XIndexWrapper[] _AllIndexes;
			XIndexWrapper _XIndex;

			public XIndexWrapper[] AllIndexes
			{
				get => _AllIndexes;
				set
				{
					_AllIndexes = value;
					OnPropertyChanged(nameof(AllIndexes));
				}
			}

			public XIndexWrapper XIndex
			{
				get => _XIndex;
				set
				{
					if (value == _XIndex)
						return;
					// The IsVisible flag moves from the old X index to the new one, so the choice
					// is stored on the index itself and UpdateXIndexList can restore it.
					var oldIdx = _XIndex?.Index;
					if (oldIdx != null)
						oldIdx.IsVisible = false;
					_XIndex = value;
					var newIdx = _XIndex?.Index;
					if (newIdx != null)
						newIdx.IsVisible = true;

					OnPropertyChanged(nameof(XIndex));
					UpdateDataView();
				}
			}

			void UpdateXIndexList()
			{
				// The list starts with the event-number entry, followed by one entry per index.
				// For indexes A and B with B visible, the list is [event number, A, B] and XIndex
				// becomes B; with none visible it falls back to the event-number entry.
				AllIndexes = _Data?.Indexes?.Select(i => new XIndexWrapper(this, i)).PrependSlow(new XIndexWrapper(this, null)).ToArray();
				// The field is set directly instead of through XIndex, so no IsVisible flags
				// change and no view rebuild is triggered.
				_XIndex = AllIndexes?.FirstOrDefault(x => x.Index?.IsVisible ?? false) ?? AllIndexes?.FirstOrDefault(x => x.Index == null);
				OnPropertyChanged(nameof(XIndex));
			}

			void Manager_IndexingCompleted(object sender, EventArgs e)
			{
				// The rebuild is posted to the control's dispatcher, so it runs on the UI thread
				// whichever thread raises the event.
				_Dispatcher.BeginInvoke(new Action(() => UpdateDataView()));
			}

			public FilterableCollection<IndexedTraceDataRow, IndexedTraceDataRow> DataRows { get; }

			IndexedTraceDataRow _SelectedDataRow;

			public IndexedTraceDataRow SelectedDataRow
			{
				get => _SelectedDataRow;
				set
				{
					_SelectedDataRow = value;
					OnPropertyChanged(nameof(SelectedDataRow));
				}
			}

			void UpdateDataView()
			{
				try
				{
					if (!HasViewableData)
						return;

					// Only non-suspended index nodes are used, in tree order. This order sets the
					// cell position j in each row, the grid column numbers and the graph series
					// order.
					var indexes = Tree.Nodes.OfType<IndexNode>().Where(n => !n.IsSuspended).Select(n => n.Index).ToArray();
					var table = _Data.Manager.LoadData(indexes) ?? new IndexedTraceDataRow[0];
					// The rows are emptied while the columns or graphs are rebuilt, and the
					// selection is reset; the new table is set at the end.
					DataRows.SetAllItemsAndResetFilter(null);
					SelectedDataRow = default(IndexedTraceDataRow);
					if (ViewAsGraph)
					{
						GraphView.ClearAll();
						var graphs = indexes.ArraySelect(_ => new PointSeries());
						// Holds the last X value that converted successfully, starting at 0. A row
						// whose X cell is not scalar reuses it: X cells 10, (not scalar), 30 give
						// X positions 10, 10, 30.
						double lastXIndex = 0;
						int xIndexColumn = -1;
						var xIdx = XIndex?.Index;
						// The X column is looked up among the enabled indexes, matching the
						// position cells are read by; a suspended X index falls back to row number.
						if (xIdx != null)
							xIndexColumn = Array.IndexOf(indexes, xIdx);
						for (int i = 0; i < table.Length; i++)
						{
							var row = table[i];
							if (xIndexColumn >= 0)
							{
								var xHandler = row.Cells?.TryGet(xIndexColumn).View as IScalarTracedDataValueView;
								IndexedTraceDataCell cellObj = row.Cells?.TryGet(xIndexColumn) ?? default(IndexedTraceDataCell);
								if (xHandler != null)
								{
									try { lastXIndex = xHandler.ToNumber(cellObj.Data); }
									catch (Exception ex) { Logger.Instance.TraceError(ex, "failed to convert traced value to an X index number"); }
								}
							}
							for (int j = 0; j < indexes.Length; j++)
							{
								var cell = row.Cells?.TryGet(j);
								var nc = (cell.HasValue ? cell.Value.View as IScalarTracedDataValueView : null);
								if (nc != null)
								{
									// The row position i is stored as the point's tag, so
									// GraphValueLocator can map a point back to its row and event.
									try { graphs[j].AddTagged(xIndexColumn >= 0 ? lastXIndex : i, nc.ToNumber(cell.Value.Data), i); }
									catch (Exception ex) { Logger.Instance.TraceError(ex, "failed to convert traced value to a number"); }
								}
							}
						}
						// Empty series and the series of the X column itself are skipped; each
						// colour comes from the index's Priority read as ARGB.
						for (int i = 0; i < indexes.Length; i++)
							if (graphs[i].Count != 0 && i != xIndexColumn)
								GraphView.AddGraph(graphs[i], System.Drawing.Color.FromArgb((int)indexes[i].Priority), 1, indexes[i].Name).Tag = new GraphValueLocator(table, i);
					}
					else
					{
						// Table mode needs the grid passed to AttachControls; without it the rows
						// are not reloaded either.
						if (_DataGrid == null)
							return;
						// The first two columns are kept, and only the per-index columns after
						// them are rebuilt.
						while (_DataGrid.Columns.Count > 2)
							_DataGrid.Columns.RemoveAt(_DataGrid.Columns.Count - 1);
						for (int i = 0; i < indexes.Length; i++)
						{
							var col = new DataTableColumn(indexes, i);
							// The binding path uses i, the same position as indexes[i], so each
							// column shows its own index's cell.
							col.DisplayMemberBinding = new System.Windows.Data.Binding($"Cells[{i}]");
							VelmeNex.WPF.AttachedProperties.ListViewColumnResizer.SetAutoSizedColumnWeight(col, 1);
							_DataGrid.Columns.Add(col);
						}
					}
					// Cached for the header line of ExportToCSV.
					_IndexNames = indexes?.ArraySelect(x => x.Name);
					DataRows.SetAllItemsAndResetFilter(table);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			/// <summary>
			/// Maps a plotted point back to its table row through the point's Tag (the row
			/// position) and to the cell through the stored column.
			/// </summary>
			private class GraphValueLocator : IValueResolver
			{
				IndexedTraceDataRow[] _Table;
				int _Column;

				public GraphValueLocator(IndexedTraceDataRow[] table, int i)
				{
					_Table = table;
					_Column = i;
				}

				public object[] GetValues(double left, double right)
				{
					return null;
				}

				public ITimingInfo LookupValue(DataPoint point)
				{
					var row = _Table.TryGet(point.Tag);
					var cell = (row.Cells?.TryGet(_Column)).GetValueOrDefault();
					// Returns null for cells that have no view or whose data is not checked.
					if (cell.View == null || !cell.Data.IsChecked)
						return null;
					return new ValueWrapper(row, cell);
				}

				public ITraceEvent TryGetEvent(DataPoint rawPoint)
				{
					return _Table.TryGet(rawPoint.Tag).Event;
				}

				/// <summary>
				/// Presents one cell as timing info; AsNumber is null when the cell's view is not
				/// scalar.
				/// </summary>
				private class ValueWrapper : ITimingInfo
				{
					readonly IndexedTraceDataRow _Row;
					readonly IndexedTraceDataCell _Cell;

					public ValueWrapper(IndexedTraceDataRow row, IndexedTraceDataCell cell)
					{
						_Row = row; _Cell = cell;
					}

					public object AsNumber => (_Cell.View as IScalarTracedDataValueView)?.ToNumber(_Cell.Data);

					public string TimeLabel => _Cell.ToString();

					public double MillisecondsElapsedFrom(ITimingInfo val)
					{ 
						return double.NaN; 
					}

					public override string ToString()
					{
						return _Cell.ToString();
					}
				}
			}

			/// <summary>
			/// Grid column that remembers its index and its cell position, so a header click can
			/// sort rows by that cell.
			/// </summary>
			private class DataTableColumn : GridViewColumn
			{
				public readonly ITraceFieldStore Index;
				public readonly int Column;
				public bool InvertSort;

				public DataTableColumn(ITraceFieldStore[] indexes, int i)
				{
					Index = indexes[i];
					Column = i;
					Header = Index.Name;
				}

				/// <summary>
				/// Numbers sort ascending, and exactly equal numbers fall back to event serial
				/// number (0 for no event). Rows that are numeric come before rows that are not.
				/// Because NaN never equals NaN, two non-numeric cells reach the final
				/// case-insensitive text comparison. Examples: 2 vs 5 gives -1, 3 vs a non-numeric
				/// cell gives -1.
				/// </summary>
				int DoCompareRows(IndexedTraceDataRow x, IndexedTraceDataRow y)
				{
					var cellX = x.Cells.TryGet(Column);
					var cellY = y.Cells.TryGet(Column);
					double valueX = (cellX.View as IScalarTracedDataValueView)?.ToNumber(cellX.Data) ?? double.NaN;
					double valueY = (cellY.View as IScalarTracedDataValueView)?.ToNumber(cellY.Data) ?? double.NaN;
					if (valueX == valueY)
						return (x.Event?.SerialNumber ?? 0).CompareTo(y.Event?.SerialNumber ?? 0);
					if (!double.IsNaN(valueX) && !double.IsNaN(valueY))
						return valueX.CompareTo(valueY);
					if (double.IsNaN(valueX) != double.IsNaN(valueY))
						return double.IsNaN(valueX) ? 1 : -1;
					return StringComparer.InvariantCultureIgnoreCase.Compare(cellX.ToString(), cellY.ToString());
				}

				public int CompareRows(IndexedTraceDataRow x, IndexedTraceDataRow y)
				{
					// With InvertSort false the arguments are swapped, so the first click sorts in
					// descending order and the next click on the same column sorts ascending.
					if (!InvertSort)
						return DoCompareRows(y, x);
					return DoCompareRows(x, y);
				}
			}

			public ITraceDataViewManager Manager => _Data?.Manager;

			public bool IsEmpty => Tree.Nodes.Count == 0;

			GridNode _SelectedNode;

			public GridNode SelectedNode
			{
				get => _SelectedNode;
				set
				{
					_SelectedNode = value;
					OnPropertyChanged(nameof(SelectedNode));
				}
			}

			bool _CanZoomOut;

			public bool CanZoomOut
			{
				get => _CanZoomOut;
				set
				{
					_CanZoomOut = value;
					OnPropertyChanged(nameof(CanZoomOut));
				}
			}

			/// <summary>
			/// A drop onto a field node adds the field to that node's index after that field. Any
			/// other target creates a new index placed relative to the target index, or with no
			/// reference when the target is null. The node is inserted at the position CreateIndex
			/// returns, and a null index throws.
			/// </summary>
			public void HandleDrop(NodeBase node, TraceFieldReferenceDataObject obj)
			{
				if (_Data == null)
					return;
				var fieldNode = node as FieldNode;
				if (fieldNode != null)
					fieldNode.IndexNode.AddIndex(obj.Reference, fieldNode);
				else
				{
					var idx = _Data.CreateIndex(obj.Reference, null, (node as IndexNode)?.Index, out int insertPosition) ?? throw new Exception("Failed to create an index");
					Tree.Nodes.Insert(insertPosition, new IndexNode(this, idx));
					UpdateXIndexList();
					OnPropertyChanged(nameof(IsEmpty));
				}
				OnLayoutChanged();
				// When the collection cannot be displayed, the dropped reference is flagged as
				// AddedToSearchIndex instead.
				if (!HasViewableData)
				{
					obj.AddedToSearchIndex = true;
				}
			}

			public void AttachControls(ResourceDictionary resources, GridView dataGrid)
			{
				_DataGrid = dataGrid;
			}

			GridView _DataGrid;

			public void GoToEvent(ITraceEvent evt)
			{
				if (evt == null)
					return;
				// Selects the event in the session navigator; a missing manager, session or
				// navigator makes this do nothing.
				Manager?.Session?.Navigator?.SetSelectedEvents(LogLevel3.Silent, false, new[] { evt });
			}

			void GraphView_MouseDoubleClick(ChartSource sender, ChartMouseEventArgs e)
			{
				// Finds the plotted point nearest to the click, with the click's X converted to
				// data units, and goes to the event of that point's row.
				var best = GraphView.FindClosestPoint(GraphView.GetDataX(e.X, true), e.Y, true);
				var loc = best?.graph?.Tag as GraphValueLocator;
				if (loc != null)
					GoToEvent(loc.TryGetEvent(best.point));
			}

			/// <summary>
			/// These three settings pass straight through to the graph view and raise change
			/// notifications for their bindings.
			/// </summary>
			public bool ScaleIndependently
			{
				get => GraphView.ScaleIndependently;
				set
				{
					GraphView.ScaleIndependently = value;
					OnPropertyChanged(nameof(ScaleIndependently));
				}
			}

			public bool ShowGraphsInSeparateBands
			{
				get => GraphView.SeparateScales;
				set
				{
					GraphView.SeparateScales = value;
					OnPropertyChanged(nameof(ShowGraphsInSeparateBands));
				}
			}

			public bool AlwaysShowZero
			{
				get => GraphView.PlotZeroYValue;
				set
				{
					GraphView.PlotZeroYValue = value;
					OnPropertyChanged(nameof(AlwaysShowZero));
				}
			}

			/// <summary>
			/// Base of the tree's nodes. Highlight drives the drop marker, and CustomDataObjectName
			/// is the data format used when a node is dragged within the list.
			/// </summary>
			public abstract class NodeBase : GridNode, System.ComponentModel.INotifyPropertyChanged
			{
				TraceDataViewToolControl.ControllerImpl.NodeHighlight _Highlight;

				public TraceDataViewToolControl.ControllerImpl.NodeHighlight Highlight
				{
					get => _Highlight;
					set
					{ _Highlight = value; OnPropertyChanged(nameof(Highlight)); }
				}

				public abstract string Name { get; set; }

				public abstract bool IsNameEditable { get; }

				public abstract bool IsSuspended { get; set; }

				public virtual uint Color { get; set; }

				public virtual bool ShowColor => false;

				public abstract void OnDragStatusChanged(object payload);

				public abstract void Delete();

				public abstract void OnNodeDragged(NodeBase targetNode);

				public NodeBase(string text) : base(text)
				{
				}

				public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

				protected void OnPropertyChanged(string name)
				{
					PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
				}

				public const string CustomDataObjectName = "DravidorTraceDataIndexNode";
			}

			/// <summary>
			/// Tree node for one index (field store), with one FieldNode child per field of the
			/// index.
			/// </summary>
			public class IndexNode : NodeBase
			{
				public readonly ControllerImpl Controller;
				public readonly ITraceFieldStore Index;

				public override bool IsNameEditable => true;

				public IndexNode(ControllerImpl controllerImpl, ITraceFieldStore index) : base(index.Name)
				{
					Controller = controllerImpl;
					Index = index;
					foreach (var f in index.Fields.EnsureNotNull())
						Nodes.Add(new FieldNode(this, f));
				}

				public override void OnDragStatusChanged(object payload)
				{
					// A field reference or index node dropped here is marked at the top, and a
					// field node at the bottom; a null payload clears the marker.
					if ((payload is TraceFieldReference || payload is IndexNode))
						Highlight = NodeHighlight.Top;
					else if (payload is FieldNode)
						Highlight = NodeHighlight.Bottom;
					else
						Highlight = NodeHighlight.None;
				}

				public override string Name
				{
					get => Index.Name;
					set
					{
						// An unchanged name returns early. A rename rebuilds the view and the
						// X-axis list, whose entries display index names.
						if (value == Index.Name)
							return;
						Index.Name = value;
						OnPropertyChanged(nameof(Name));
						Controller.OnLayoutChanged();
						Controller.UpdateXIndexList();
					}
				}

				public override bool IsSuspended
				{
					// Suspended is the inverse of IsEnabled, and suspended indexes are left out by
					// UpdateDataView.
					get => !Index.IsEnabled;
					set
					{
						Index.IsEnabled = !value;
						OnPropertyChanged(nameof(IsSuspended));
						Controller.OnLayoutChanged();
					}
				}

				public override uint Color
				{
					// The colour is stored in the index's Priority, which UpdateDataView uses as
					// the series ARGB colour.
					get => Index.Priority;
					set
					{
						Index.Priority = value;
						OnPropertyChanged(nameof(Color));
						Controller.OnLayoutChanged();
					}
				}

				public override bool ShowColor => true;

				public void AddIndex(TraceFieldReference field, FieldNode afterNode)
				{
					// TryResolve returns both the field and the child position where its node is
					// inserted.
					var idx = Index.TryResolve(field, afterNode?.Field, out int insertIndex);
					Nodes.Insert(insertIndex, new FieldNode(this, idx));
				}

				public override void Delete()
				{
					// The index is reset before its node is removed. Selection is then cleared,
					// and the X list is rebuilt so the index stops being offered as an axis.
					Index.Reset();
					Controller.Tree.Nodes.Remove(this);
					Controller.OnLayoutChanged();
					Controller.SelectedNode = null;
					Controller.UpdateXIndexList();
				}

				public override void OnNodeDragged(NodeBase targetNode)
				{
					int srcIndex = Controller.Tree.Nodes.IndexOf(this);
					if (srcIndex < 0)
						throw new Exception("Unknown index for dragged node");

					if (targetNode is FieldNode)
						targetNode = ((FieldNode)targetNode).IndexNode;
					// A field target is replaced by its parent index, and a null target means the
					// end of the list. For nodes [A,B,C], dragging A onto C gives src 0 and tgt 2;
					// SetDepth gets 2, and tgt drops to 1 because removing A shifts C left, giving
					// [B,A,C]. Dragging C onto A gives [C,A,B].
					int tgtIndex = (targetNode == null) ? Controller.Tree.Nodes.Count : Math.Max(0, Controller.Tree.Nodes.IndexOf(targetNode));
					Index.SetDepth(tgtIndex);
					if (tgtIndex > srcIndex)
						tgtIndex--;

					using (Controller.Tree.SuspendRowUpdates(0))
					{
						Controller.Tree.Nodes.RemoveAt(srcIndex);
						Controller.Tree.Nodes.Insert(tgtIndex, this);
					}
					Controller.OnLayoutChanged();
				}
			}

			/// <summary>
			/// Tree node for one field inside an index; IndexNode is null once it has been
			/// detached.
			/// </summary>
			public class FieldNode : NodeBase
			{
				public readonly TraceIndexField Field;

				public IndexNode IndexNode { get; private set; }

				public FieldNode(IndexNode indexNode, TraceIndexField fld) : base(indexNode.Name)
				{
					IndexNode = indexNode;
					Field = fld;
				}

				public override void OnDragStatusChanged(object payload)
				{
					// An index node payload shows no marker here, although dropping it still moves
					// that index relative to this field's parent index.
					Highlight = payload is TraceFieldReference || payload is FieldNode ? NodeHighlight.Bottom : NodeHighlight.None;
				}

				public override bool IsNameEditable => false;

				public override string Name
				{
					get => Field.Name;
					set { }
				}

				public override bool IsSuspended
				{
					// Suspended is the inverse of the field's IsChecked flag; the parent's
					// controller rebuilds the view after a change.
					get => !Field.IsChecked;
					set
					{
						Field.IsChecked = !value;
						OnPropertyChanged(nameof(IsSuspended));
						IndexNode?.Controller.OnLayoutChanged();
					}
				}

				public override void Delete()
				{
					// The parent is kept before Detach clears it, so an index left with no fields
					// can be deleted too.
					var node = IndexNode;
					Detach();
					if (node != null)
					{
						if (node.Nodes.Count == 0)
							node.Delete();
						node.Controller.SelectedNode = null;
					}
				}

				void Detach()
				{
					// IndexNode is cleared last, because the steps before it still use it.
					Field.Detach();
					IndexNode.Nodes.Remove(this);
					IndexNode.Controller.OnLayoutChanged();
					IndexNode = null;
				}

				public override void OnNodeDragged(NodeBase targetNode)
				{
					// Dropping onto an index inserts with no preceding field. Dropping onto a
					// field inserts into that field's index after it. Any other target leaves the
					// node unchanged.
					IndexNode ix = targetNode as IndexNode;
					FieldNode fx;
					if (ix != null)
						fx = null;
					else
					{
						fx = targetNode as FieldNode;
						if (fx != null)
							ix = fx.IndexNode;
						else
							return;
					}
					IndexNode oldIx = IndexNode ?? throw new Exception("Field node is not attached to an index");
					Detach();
					// Compare gives the child position for the field within the target index; the
					// old parent is deleted if the move left it with no fields.
					int idx = ix.Index.Compare(Field, fx?.Field);
					ix.Nodes.Insert(idx, this);
					IndexNode = ix;
					if (oldIx.Nodes.Count == 0)
						oldIx.Delete();
				}
			}

			public enum NodeHighlight
			{
				None,
				Top,
				Bottom
			}

			string _InactiveMessage;

			public string InactiveMessage
			{
				get => _InactiveMessage;
				set
				{
					_InactiveMessage = value;
					OnPropertyChanged("InactiveMessage");
				}
			}

			/// <summary>
			/// Committing writes the edited name to the data view, and cancelling reloads it. For
			/// collections that are not views only the edit mode ends.
			/// </summary>
			public void EndNameEdit(bool commit)
			{
				IsEditingName = false;
				if (_Data is ITraceDataView)
				{
					var dv = (ITraceDataView)_Data;
					if (commit)
						dv.Name = ViewName;
					else
						ViewName = dv.Name;
				}
			}

			TraceDataViewToolControl.ControllerImpl.DataTableColumn _LastSortedColumn;

			public void ReorderItems(GridViewColumnHeader header)
			{
				var column = header?.Column as TraceDataViewToolControl.ControllerImpl.DataTableColumn;
				if (column != null)
				{
					// Clicking the same column again flips the direction, while a new column
					// starts again from the default direction.
					if (column == _LastSortedColumn)
						column.InvertSort = !column.InvertSort;
					else
						column.InvertSort = false;
					_LastSortedColumn = column;
					DataRows.SortItems(column.CompareRows);
				}
				else
				{
					// Headers of the kept columns, which are not DataTableColumn, restore event
					// serial number order.
					DataRows.SortItems((x, y) => (x.Event?.SerialNumber ?? 0).CompareTo(y.Event?.SerialNumber ?? 0));
				}
			}

			public void Refresh()
			{
				// Reindexing goes through the manager; the rebuild that follows comes through
				// IndexingCompleted when the manager raises it.
				_Data?.Manager?.ReindexDataIfNeeded();
			}

			string[] _IndexNames;

			public void ExportToCSV()
			{
				var sfd = new Microsoft.Win32.SaveFileDialog() { Title = "Export table to CSV...", Filter = "CSV files|*.csv", DefaultExt = ".csv" };
				if (sfd.ShowDialog() == true)
				{
					using (var sw = new StreamWriter(sfd.FileName))
					{
						sw.WriteLine("Event,Description," + string.Join(",", _IndexNames ?? new string[0]));
						// Only rows in FilteredItems are written, so the export holds just the
						// rows passing the current filter, each after its event number and quoted
						// description.
						foreach (var row in DataRows.FilteredItems)
							sw.WriteLine($"{row.Event.SerialNumber},\"{row.Event.UserFriendlyName}\",{row.ToCSVLine()}");
					}
				}
			}
		}
	}
}
