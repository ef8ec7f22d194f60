/*
 * A WPF viewer that shows one traced data record as a filterable tree of recorded variables.
 * Setting the Data property rebuilds the controller's tree through OnPropertyChanged and
 * UpdateItems. Setting ShowFavoritesOnly is copied into the controller, which reapplies a filter
 * that combines a name filter with a favourites check. Dragging a selected variable starts a link
 * drag-and-drop that carries a reference built from AssociatedTracepoint and the node. Buttons in
 * the rows raise events that ask the host to switch views, show a variable's details or locate
 * matching events.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles;
using VelmeNex.WPF;
using MeldeTia.Tools;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	public partial class TracedDataViewer : UserControl
	{
		public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost
		{
			/// <summary>
			/// Built over Tree, with the name filter and ApplyTypeFilter as its two checks on each
			/// RecordedVariableNode.
			/// </summary>
			FilterController<RecordedVariableNode> _FilterController;
			GridNode _SelectedNode;

			public InputNodeTree Tree
			{
				get;
				private set;
			}

			public GridNode SelectedNode
			{
				get { return _SelectedNode; }
				set
				{
					_SelectedNode = value;
					OnPropertyChanged("SelectedNode");
				}
			}

			public IFilterController FilterController
			{
				get { return _FilterController; }
			}

			bool _ShowFavoritesOnly;

			public bool ShowFavoritesOnly
			{
				get { return _ShowFavoritesOnly; }
				set
				{
					_ShowFavoritesOnly = value;
					// ApplyTypeFilter reads this flag, so rows change only after Reapply; setting
					// the field alone would leave the visible rows as they were.
					_FilterController.Reapply();
				}
			}

			public ControllerImpl()
			{
				// The tree receives the controller as its ISelectionHost.
				Tree = new InputNodeTree(this);
				_FilterController = new FilterController<RecordedVariableNode>(Tree,
					(n, f) => n.ApplyNameFilter(f),
					ApplyTypeFilter);
			}

			private GridNode.FilterResult ApplyTypeFilter(RecordedVariableNode n)
			{
				// With favourites-only on, non-favourite nodes are rejected; otherwise every node
				// passes this check, and name filtering is handled by the other delegate.
				if(ShowFavoritesOnly && !n.IsFavorite)
					return GridNode.FilterResult.Rejected;
				else
					return GridNode.FilterResult.Shown;
			}

			internal void UpdateItems(StructuredTraceData data)
			{
				// Row updates are suspended so that clearing and re-adding all nodes count as one
				// change; a null Data gives a null node list, which goes through EnsureNotNull
				// before the loop.
				using(Tree.SuspendRowUpdates())
				{
					Tree.Nodes.Clear();
					foreach(var node in (data?.Nodes).EnsureNotNull())
						Tree.Nodes.Add(node);
				}
			}
		}

		public ControllerImpl Controller { get; private set; }

		public IFilterController FilterController { get { return Controller.FilterController; } }

		public TracedDataViewer()
		{
			// The controller must exist before InitializeComponent, because the XAML binds to
			// Controller.Tree.Nodes while it loads.
			Controller = new ControllerImpl();
			InitializeComponent();
		}

		public event EventHandler<ToolWindowActivationArgs> ViewChangeRequested;
		public event EventHandler<DisplayRecordedVariableDetailsEventArgs> DisplayRecordedVariableDetails;

		private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			Controller.Tree.HandlePreviewKeyDown(sender, e);
		}

		public StructuredTraceData Data
		{
			get { return (StructuredTraceData)GetValue(DataProperty); }
			set { SetValue(DataProperty, value); }
		}
		public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(StructuredTraceData), typeof(TracedDataViewer), new PropertyMetadata(null));

		public ITracepointInfo2 AssociatedTracepoint
		{
			get { return (ITracepointInfo2)GetValue(AssociatedTracepointProperty); }
			set { SetValue(AssociatedTracepointProperty, value); }
		}
		public static readonly DependencyProperty AssociatedTracepointProperty = DependencyProperty.Register("AssociatedTracepoint", typeof(ITracepointInfo2), typeof(TracedDataViewer), new PropertyMetadata(null));

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Any new Data replaces the whole tree, and a null value clears it; ShowFavoritesOnly
			// is only forwarded when the new value is a bool.
			if (e.Property == DataProperty)
				Controller.UpdateItems(e.NewValue as StructuredTraceData);
			else if (e.Property == ShowFavoritesOnlyProperty && e.NewValue is bool)
				Controller.ShowFavoritesOnly = (bool)e.NewValue;
		}

		private void GoToTracepoints_Click(object sender, RoutedEventArgs e)
		{
			ViewChangeRequested?.Invoke(this, new ToolWindowActivationArgs(Mode.Tracepoints, Add_In.ToolWindowActivationMode.Explicit));
		}

		private void GoToEvents_Click(object sender, RoutedEventArgs e)
		{
			// Passes the events currently selected in TracepointListView to the host.
			ViewChangeRequested?.Invoke(this, new ShowTracepointsWindowEventArgs(TracepointListView.SelectedEvents));
		}

		private void ShowDetailedView_Click(object sender, RoutedEventArgs e)
		{
			// The clicked button's DataContext is the row's node; anything else is ignored.
			var node = (sender as FrameworkElement)?.DataContext as RecordedVariableNode;
			if (node != null)
				DisplayRecordedVariableDetails?.Invoke(this, new DisplayRecordedVariableDetailsEventArgs(node));
		}

		public bool ShowFavoritesOnly
		{
			get { return (bool)GetValue(ShowFavoritesOnlyProperty); }
			set { SetValue(ShowFavoritesOnlyProperty, value); }
		}
		public static readonly DependencyProperty ShowFavoritesOnlyProperty = DependencyProperty.Register("ShowFavoritesOnly", typeof(bool), typeof(TracedDataViewer), new PropertyMetadata(false));

		private void ListView_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				var list = sender as ListBox;
				if (list != null)
				{
					var node = list.SelectedItem as RecordedVariableNode;
					// A drag starts only after the pointer moves more than 5 px from the press
					// point, compared as squares: a move of (3,4) gives 25, which is not above 25,
					// so no drag; (4,4) gives 32, which starts one.
					if (node != null && _MouseDownPos.DistanceSquare(e.GetPosition(sender as IInputElement)) > 5 * 5)
					{
						var tp = AssociatedTracepoint;
						if (tp != null)
						{
							var view = node.SelectedView;
							if (view != null)
							{
								var dataObject = new TraceFieldReferenceDataObject(new TraceFieldReference(tp.Location, tp.Label, node.QualifiedID, node.QualifiedSchemaID, node.UserFriendlyPath, node.FixedDataItemSize, view?.ID));
								// DoDragDrop returns only when the drag ends, so the flag read
								// next shows what the drop target did with the wrapped object.
								DragDrop.DoDragDrop(list, dataObject.Wrap(), DragDropEffects.Link);
								if (dataObject.AddedToSearchIndex)
									node.OnAddedToSearchIndex();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Recorded by ListView_MouseDown and read by ListView_MouseMove as the drag origin.
		/// </summary>
		private Point _MouseDownPos;

		private void ListView_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				_MouseDownPos = e.GetPosition(sender as IInputElement);
		}

		public event Action<RecordedVariableNode> LocateMatchingEvents;

		private void LocateMatchingEvents_Click(object sender, RoutedEventArgs e)
		{
			// The handler may receive null when the sender's DataContext is not a
			// RecordedVariableNode.
			LocateMatchingEvents?.Invoke((sender as FrameworkElement)?.DataContext as RecordedVariableNode);
		}
	}

	/// <summary>
	/// The drag payload: Reference describes the field, and the receiver may set
	/// AddedToSearchIndex, which the source reads after the drop.
	/// </summary>
	public class TraceFieldReferenceDataObject
	{
		public readonly TraceFieldReference Reference;
		public bool AddedToSearchIndex;

		public TraceFieldReferenceDataObject(TraceFieldReference tref)
		{
			Reference = tref;
		}

		/// <summary>
		/// The instance itself is the data under a custom format name, so a receiver that sets
		/// AddedToSearchIndex on it is seen by ListView_MouseMove.
		/// </summary>
		public DataObject Wrap() => new DataObject("DravidorTraceFieldReference", this);
	}

	public class DisplayRecordedVariableDetailsEventArgs : EventArgs
	{
		public readonly RecordedVariableNode Node;

		public DisplayRecordedVariableDetailsEventArgs(RecordedVariableNode node)
		{
			Node = node;
		}
	}
}
