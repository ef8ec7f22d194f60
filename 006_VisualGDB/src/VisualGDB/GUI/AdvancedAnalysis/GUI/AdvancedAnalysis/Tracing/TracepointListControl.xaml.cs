/*
 * A WPF list control that shows a collection's tracepoint folders and tracepoints as a tree. It
 * keeps the selected tracepoint in two-way sync with a dependency property and turns list gestures
 * into its own events: selection, double-click, disable on Delete, rename on F2, and drag-and-drop
 * moves. The nested controller mirrors the folder hierarchy into grid nodes on the dispatcher and
 * reuses nodes that still match. It also keeps a flat array of tracepoint wrappers, used to map a
 * selected tracepoint back to its node. Changing LogicalTracepoints resubscribes the controller,
 * publishes its filter controller and re-raises the last selection event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	/// <summary>
	///     Interaction logic for TracepointListControl.xaml
	/// </summary>
	public partial class TracepointListControl : UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
	{
		/// <summary>
		/// Serves as the selection host and the node host for the tracepoint tree, and raises
		/// TracepointUpdateRequested for the control to forward.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost, Controllers.ITracepointNodeHost
		{
			private readonly System.Windows.Threading.Dispatcher _Dispatcher;

			private Controllers.TracepointNodeBase _SelectedTracepoint;

			private ITracepointCollection _Collection;

			/// <summary>
			/// Filled by each rebuild of the tree in collection order; it stays null until the
			/// first rebuild, so selection lookups before that give null.
			/// </summary>
			private Controllers.TracepointWrapper[] _AllTracepointWrappers;

			/// <summary>
			/// Shared by the SelectedTracepoint setter and ApplySelectedTracepoint, so a selection
			/// that starts here and comes back through the control's dependency property is not
			/// raised again.
			/// </summary>
			private ReentrancyGuard _TracepointUpdateBreaker = new ReentrancyGuard();

			public readonly FilterController<Controllers.TracepointNodeBase> FilterController;

			public event Action SelectedTracepointChanged;

			public event EventHandler<TracepointStateEventArgs> TracepointUpdateRequested;

			public Controllers.TracepointNodeBase SelectedTracepoint
			{
				get
				{
					return this._SelectedTracepoint;
				}
				set
				{
					this._SelectedTracepoint = value;
					// The property change is always reported, but SelectedTracepointChanged fires
					// only when the guard reports Entered.
					using (var raisedEvent = this._TracepointUpdateBreaker.Enter())
					{
						this.OnPropertyChanged("SelectedTracepoint");
						if (raisedEvent.Entered)
						{
							this.SelectedTracepointChanged?.Invoke();
						}
					}
				}
			}

			public GridNode SelectedNode
			{
				get
				{
					return this.SelectedTracepoint;
				}
				set
				{
					// A node that is not a TracepointNodeBase clears the selection to null.
					this.SelectedTracepoint = value as Controllers.TracepointNodeBase;
				}
			}

			public ITracepointCollection TracepointCollection => this._Collection;

			public InputNodeTree TracepointTree
			{
				get;
			}

			public ControllerImpl(System.Windows.Threading.Dispatcher dispatcher)
			{
				TracepointTree = new InputNodeTree(this);
				_Dispatcher = dispatcher;
				FilterController = new FilterController<Controllers.TracepointNodeBase>(this.TracepointTree, this.ApplyTracepointFilter);
			}

			/// <summary>
			/// Matches only the node's display text, so a folder and a tracepoint are filtered the
			/// same way.
			/// </summary>
			private GridNode.FilterResult ApplyTracepointFilter(Controllers.TracepointNodeBase node, FilterControllerBase.NameFilter filter)
			{
				if (filter.Matches(node.Text))
				{
					return GridNode.FilterResult.Shown;
				}
				return GridNode.FilterResult.Hidden;
			}

			internal void ApplySelectedTracepoint(object newValue)
			{
				// Matches by reference against the wrappers from the last rebuild; an unknown
				// tracepoint or null gives a null selection.
				var tracepoint =
					_AllTracepointWrappers?.FirstOrDefault(t => t.Tracepoint == newValue);

				using (var raisedEvent = _TracepointUpdateBreaker.Enter())
				{
					if (raisedEvent.Entered)
					{
						SelectedTracepoint = tracepoint;
					}
					else
					{
						// When the guard is already held, only the field is set, so no change
						// event goes back to the control.
						_SelectedTracepoint = tracepoint;
					}
				}
			}

			internal void SetTracepointCollection(ITracepointCollection tracepoints)
			{
				// Reassigning the same collection is a no-op and does not rebuild the tree.
				if (tracepoints == _Collection)
					return;
				// Unhooks the old collection before hooking the new one, so only the current
				// collection can trigger rebuilds.
				if (_Collection != null)
					_Collection.TracepointsChanged -= _Collection_TracepointsChanged;
				_Collection = tracepoints;
				if (_Collection != null)
					_Collection.TracepointsChanged += _Collection_TracepointsChanged;
				// A null collection still rebuilds, which leaves the tree empty because no folder
				// children are enumerated and the tail removal deletes every existing node.
				UpdateTracepointList();
			}

			private void UpdateTracepointList()
			{
				// Collection change events may arrive off the UI thread, so the tree is rebuilt
				// through the control's dispatcher.
				DispatcherExtensions.InvokeSafely(_Dispatcher,
					() =>
					{
						List<Controllers.TracepointWrapper> tracepointWrappers = new List<Controllers.TracepointWrapper>();
						using (TracepointTree.SuspendRowUpdates(0))
						{
							SynchronizeTracepointFolder(_Collection?.RootTracepointFolder, TracepointTree.Nodes, tracepointWrappers);
						}
						// The array is replaced only after the whole tree has been walked, so
						// lookups never see a half-filled list.
						_AllTracepointWrappers = tracepointWrappers.ToArray();
					}, null);
			}

			/// <summary>
			/// Walks folders first, then tracepoints, keeping one running index into nodes. A node
			/// at the same position that wraps the same object is kept. Otherwise the replacement
			/// goes in at that position and the rest of the list is dropped. For example, nodes
			/// [A,B,C] against folders [A,X,C]: A is kept; X replaces B and C, giving [A,X]; C is
			/// then appended as a new folder wrapper.
			/// </summary>
			private void SynchronizeTracepointFolder(BreakpointSynchronizer folder, GridNode.GridNodeCollection nodes, List<Controllers.TracepointWrapper> tracepointWrappers)
			{
				int index = -1;
				foreach (BreakpointSynchronizer child in (folder?.ChildFolders).EnsureNotNull())
				{
					index++;
					Controllers.TracepointFolderWrapper node;
					if (index >= 0 && index < nodes.Count)
					{
						node = nodes[index] as Controllers.TracepointFolderWrapper;
						if (node != null && node.Folder == child)
						{
							// A reused folder node is synchronized recursively, so only changed
							// subtrees get new nodes.
							SynchronizeTracepointFolder(child, node.Nodes, tracepointWrappers);
							continue;
						}
					}
					Controllers.TracepointFolderWrapper folderWrapper = new Controllers.TracepointFolderWrapper(this, child);
					SynchronizeTracepointFolder(child, folderWrapper.Nodes, tracepointWrappers);
					nodes.ReplaceRange(index, nodes.Count - index, folderWrapper);
				}
				foreach (ITracepointInfo2 tracepoint in (folder?.Tracepoints).EnsureNotNull())
				{
					index++;
					Controllers.TracepointWrapper wrapper;
					if (index >= 0 && index < nodes.Count)
					{
						wrapper = nodes[index] as Controllers.TracepointWrapper;
						if (wrapper != null && wrapper.Tracepoint == tracepoint)
						{
							// Reused wrappers are still recorded so the flat array covers every
							// tracepoint in the tree.
							tracepointWrappers.Add(wrapper);
							continue;
						}
					}
					// The tracepoint's Tag caches its wrapper, so a tracepoint that only moved
					// position keeps the same wrapper object.
					var tp = tracepoint.Tag as Controllers.TracepointWrapper;
					if (tp == null)
					{
						tracepoint.Tag = tp = new Controllers.TracepointWrapper(this, tracepoint);
					}
					tracepointWrappers.Add(tp);

					nodes.ReplaceRange(index, nodes.Count - index, tp);
				}
				// Removes stale trailing nodes; for an empty folder the index is still -1, so
				// every node is removed.
				if ((index = index + 1) < nodes.Count)
					nodes.ReplaceRange(index, nodes.Count - index);
			}

			private void _Collection_TracepointsChanged(object sender, EventArgs e)
			{
				UpdateTracepointList();
			}

			/// <summary>
			/// Called by the visible item tracker, so only tracepoints currently on screen raise
			/// their periodic update events.
			/// </summary>
			public void UpdateVisibleTracepoints(Controllers.TracepointWrapper[] tracepoints)
			{
				foreach (var tp in tracepoints.EnsureNotNull())
					tp.RaisePeriodicUpdateEvents();
			}

			public void RequestTracepointUpdate(TracepointState state, params ITracepointInfo2[] tracepoints)
			{
				this.TracepointUpdateRequested?.Invoke(this, new TracepointStateEventArgs(state, tracepoints));
			}
		}

		public class TracepointEventArgs : EventArgs
		{
			public readonly Controllers.TracepointNodeBase[] Tracepoints;

			public TracepointEventArgs(Controllers.TracepointNodeBase[] tracepoints)
			{
				Tracepoints = tracepoints;
			}
		}

		public class TracepointStateEventArgs : EventArgs
		{
			public readonly ITracepointInfo2[] Tracepoints;

			public TracepointState NewState;

			public TracepointStateEventArgs(TracepointState newState, params ITracepointInfo2[] tracepoints)
			{
				this.Tracepoints = tracepoints;
				this.NewState = newState;
			}
		}

		public class TracepointFilterCreatedEventArgs : EventArgs
		{
			public readonly IFilterController FilterController;

			public TracepointFilterCreatedEventArgs(IFilterController filterController)
			{
				this.FilterController = filterController;
			}
		}

		public event EventHandler<TracepointEventArgs> SelectedTracepointsChanged;

		public event EventHandler<TracepointEventArgs> TracepointDoubleClicked;

		public event EventHandler<TracepointStateEventArgs> TracepointUpdateRequested;

		public event EventHandler<TracepointFilterCreatedEventArgs> FilterControllerCreated;
		public ControllerImpl Controller
		{
			get;
		}

		/// <summary>
		/// The tracker and the controller are created before InitializeComponent, and the
		/// controller's update requests are re-raised with the control as sender.
		/// </summary>
		public TracepointListControl()
		{
			_VisibleTracepointTracker = new VisibleItemTracker<Controllers.TracepointWrapper>(this, 200);
			Controller = new ControllerImpl(Dispatcher);
			Controller.TracepointUpdateRequested +=
				(s, e) =>
				{
					TracepointUpdateRequested?.Invoke(this, e);
				};
			_VisibleTracepointTracker.Visibility += Controller.UpdateVisibleTracepoints;
			InitializeComponent();
			
			Controller.SelectedTracepointChanged +=
				() =>
				{
					// The value goes to the bound source, or to the control when unbound; the
					// ApplySelectedTracepoint call that follows runs inside the controller's update
					// guard.
					BindingTarget.SetValueOrBind(this, SelectedTracepointProperty, (Controller.SelectedTracepoint as Controllers.TracepointWrapper)?.Tracepoint, SetValueOptions.Current);
				};
		}

		public static readonly DependencyProperty LogicalTracepointsProperty =
			DependencyProperty.Register("LogicalTracepoints", typeof(ITracepointCollection), typeof(TracepointListControl), new PropertyMetadata(null));

		public static readonly DependencyProperty SelectedTracepointProperty =
		  DependencyProperty.Register("SelectedTracepoint", typeof(ITracepointInfo2),
			  typeof(TracepointListControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
		  );

		public ITracepointCollection LogicalTracepoints
		{
			get => (ITracepointCollection)GetValue(LogicalTracepointsProperty);
			set => SetValue(LogicalTracepointsProperty, value);
		}

		public ITracepointInfo2 SelectedTracepoint
		{
			get => (ITracepointInfo2)GetValue(SelectedTracepointProperty);
			set => SetValue(SelectedTracepointProperty, value);
		}

		/// <summary>
		/// A new LogicalTracepoints value rebuilds the controller's tree and re-announces the
		/// filter controller. It then replays the last selection so listeners match the new data. A
		/// new SelectedTracepoint value is pushed into the controller.
		/// </summary>
		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			if (e.Property == LogicalTracepointsProperty)
			{
				Controller.SetTracepointCollection(e.NewValue as ITracepointCollection);
				FilterControllerCreated?.Invoke(this, new TracepointFilterCreatedEventArgs(Controller.FilterController));
				ResendSelectionChangedEvent();
			}
			else if (e.Property == SelectedTracepointProperty)
			{
				Controller.ApplySelectedTracepoint(e.NewValue);
			}
		}

		private void ResendSelectionChangedEvent()
		{
			if (_LastSelectionChangeEventArgs != null)
				SelectedTracepointsChanged?.Invoke(this, _LastSelectionChangeEventArgs);
		}

		private readonly VisibleItemTracker<Controllers.TracepointWrapper> _VisibleTracepointTracker;

		private TracepointEventArgs _LastSelectionChangeEventArgs;

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// The event args are cached because double-click, Delete, F2, drag and drop all work
			// from the last selection rather than querying the list.
			SelectedTracepointsChanged?.Invoke(this, _LastSelectionChangeEventArgs = MakeTracepointEventArgs(sender));

			if (sender is ListBox listBox)
			{
				// Scrolls to the first selected node, whether a folder or a tracepoint.
				var tp = _LastSelectionChangeEventArgs?.Tracepoints?.FirstOrDefault();
				if (tp != null)
					listBox.ScrollIntoView(tp);
			}
		}

		private TracepointEventArgs MakeTracepointEventArgs(object listBox)
		{
			var listView = listBox as ListBox;
			// When the sender is not a ListBox, the args carry a null array.
			return new TracepointEventArgs(listBox is ListBox ? listView.SelectedItems.OfType<Controllers.TracepointNodeBase>().ToArray() : null);
		}

		private void TracepointGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
		{
			_VisibleTracepointTracker.Register(sender, e);
		}

		private void ListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Double-click is reported only when the first selected node is a tracepoint, so
			// double-clicking a folder raises nothing.
			if (_LastSelectionChangeEventArgs?.Tracepoints?.FirstOrDefault() is Controllers.TracepointWrapper)
				TracepointDoubleClicked?.Invoke(this, MakeTracepointEventArgs(sender));
		}

		private void ListView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Delete)
			{
				// Delete requests the Disabled state rather than removal; a selected folder
				// contributes every tracepoint it contains.
				List<ITracepointInfo2> togglable = new List<ITracepointInfo2>();
				foreach (var sel in (_LastSelectionChangeEventArgs?.Tracepoints).EnsureNotNull())
				{
					if (sel is Controllers.TracepointWrapper tp)
						togglable.Add(tp.Tracepoint);
					else if (sel is Controllers.TracepointFolderWrapper folder)
						togglable.AddRange(folder.Folder.GetAllTracepoints());
				}

				if (togglable.Count > 0)
					TracepointUpdateRequested?.Invoke(this, new TracepointStateEventArgs(TracepointState.Disabled, togglable.ToArray()));
			}
			else if (e.Key == System.Windows.Input.Key.F2)
			{
				_LastSelectionChangeEventArgs?.Tracepoints?.FirstOrDefault()?.RequestRename();
			}
		}

		private System.Windows.Point _MouseDownPos;
		private const string CustomDataObjectName = "DravidorTracepointReference";

		/// <summary>
		/// Remembers where the left button went down, as the origin for the drag threshold.
		/// </summary>
		private void ListView_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
			{
				_MouseDownPos = e.GetPosition(sender as System.Windows.IInputElement);
			}
		}

		private void ListView_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
		{
			if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && sender is System.Windows.Controls.ListBox list)
			{
				// A drag starts only with a recorded press point and after the mouse has moved
				// more than 5 units, compared as a squared distance against 25.
				if (_LastSelectionChangeEventArgs?.Tracepoints != null)
					if (_MouseDownPos != default(System.Windows.Point) && WPFTools.DistanceSquare(_MouseDownPos, e.GetPosition(sender as System.Windows.IInputElement)) > 5 * 5)
					{
						// The payload is the cached selection args under a private format name, so
						// only this control's drop handler recognizes it.
						var data = new System.Windows.DataObject(CustomDataObjectName, _LastSelectionChangeEventArgs);
						try
						{
							System.Windows.DragDrop.DoDragDrop(list, data, System.Windows.DragDropEffects.Link);
						}
						catch (System.Exception ex)
						{
							MessageDialogs.HandleException(ex);
						}
					}
			}
		}

		/// <summary>
		/// Foreign drag data is refused by setting the effect to None.
		/// </summary>
		private void ListView_DragEnter(object sender, System.Windows.DragEventArgs e)
		{
			if (!e.Data.GetDataPresent(CustomDataObjectName))
				e.Effects = System.Windows.DragDropEffects.None;
		}

		private void ListView_DragOver(object sender, System.Windows.DragEventArgs e)
		{
			e.Handled = true;
		}

		private void ListView_DragLeave(object sender, System.Windows.DragEventArgs e)
		{
		}

		private void ListView_Drop(object sender, System.Windows.DragEventArgs e)
		{
			// Picks the destination from the item under the drop point. A folder receives the
			// items with no anchor. A tracepoint inside a folder becomes the anchor within that
			// folder. Anything else, including empty space, falls back to the root folder.
			if (e.Data.GetDataPresent(CustomDataObjectName))
				if (e.Data.GetData(CustomDataObjectName) is TracepointEventArgs eargs)
					if (LogicalTracepoints?.RootTracepointFolder is BreakpointSynchronizer root)
					{
						var tp = WPFTools.FindVisualParent<System.Windows.Controls.ListBoxItem>((DependencyObject)e.OriginalSource)?.DataContext as Controllers.TracepointNodeBase;

						if (tp is Controllers.TracepointFolderWrapper tpFolder)
							tpFolder.Folder.MoveChildren(eargs.Tracepoints, root, null);
						else if ((tp?.ParentNode as Controllers.TracepointFolderWrapper)?.Folder is BreakpointSynchronizer folder)
							folder.MoveChildren(eargs.Tracepoints, root, tp);
						else
							root.MoveChildren(eargs.Tracepoints, root, tp);
						
						e.Handled = true;
					}
		}

		private void ListView_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Clearing the press point on release stops later mouse moves without a fresh press
			// from starting a drag.
			_MouseDownPos = default(System.Windows.Point);
		}
	}
}
