/*
 * Lets the user browse a tree of traceable items supplied by an ITraceItemConfigurator, filter it
 * by name or by favorite and traced flags, toggle tracing, and fill in the data references a view
 * item needs. The control forwards dependency property changes to its ControllerImpl.
 * ControllerImpl owns the InputNodeTree and the filter controller, and gives the configurator a
 * host object to call back through. Reference editing goes through a ReferenceEditContext that the
 * host's BeginEditingViewReferences creates. Its slots are filled by typing or by dragging list
 * items onto their text boxes, and the edit is then committed, which validates every slot, or
 * discarded. Dragging from the list only starts while such an edit is open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using VelmeNex.WPF;
using VelmeNex.WPF.SmartTextEditors;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDBExtensibility;
using System.IO;
using System.Xml.Serialization;
using DataExtensions = MeldeTia.Tools.DataExtensions;
using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing
{
	/// <summary>
	/// Interaction logic for TracedDataSelector.xaml
	/// </summary>
	public partial class TracedDataSelector : UserControl
	{
		public static readonly DependencyProperty ShowFavoritesOnlyProperty = DependencyProperty.Register("ShowFavoritesOnly", typeof(bool), typeof(TracedDataSelector), new PropertyMetadata(false));
		public static readonly DependencyProperty ShowTracedDataOnlyProperty = DependencyProperty.Register("ShowTracedDataOnly", typeof(bool), typeof(TracedDataSelector), new PropertyMetadata(false));
		public static readonly DependencyProperty ConfiguratorProperty = DependencyProperty.Register("Configurator", typeof(ITraceItemConfigurator), typeof(TracedDataSelector), new PropertyMetadata(null));

		public ControllerImpl Controller { get; }
		public IFilterController FilterController => Controller?.FilterController;

		public TracedDataSelector()
		{
			// Created before InitializeComponent, so the controller already exists when the markup
			// is loaded and its handlers or bindings first read it.
			Controller = new ControllerImpl();
			InitializeComponent();
		}


		public ITraceItemConfigurator Configurator
		{
			get { return (ITraceItemConfigurator)GetValue(ConfiguratorProperty); }
			set { SetValue(ConfiguratorProperty, value); }

		}

		public bool ShowFavoritesOnly
		{
			get { return (bool)GetValue(ShowFavoritesOnlyProperty); }
			set { SetValue(ShowFavoritesOnlyProperty, value); }
		}

		public bool ShowTracedDataOnly
		{
			get { return (bool)GetValue(ShowTracedDataOnlyProperty); }
			set { SetValue(ShowTracedDataOnlyProperty, value); }
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// A new configurator rebuilds the tree. Either flag property passes both current flag
			// values together, because the controller keeps them as one filter state.
			if (e.Property == ConfiguratorProperty)
				Controller.UpdateConfigurator(e.NewValue as ITraceItemConfigurator);
			else if (e.Property == ShowTracedDataOnlyProperty || e.Property == ShowFavoritesOnlyProperty)
				Controller.ApplyTypeFilter(ShowFavoritesOnly, ShowTracedDataOnly);
		}

		private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Space)
			{
				if (sender is ListBox lb)
				{
					// Space on a list toggles tracing for every selected traceable item at once
					// instead of going to the tree's key handling.
					var items = (lb.SelectedItems as IEnumerable)?.OfType<ConfigurableTraceItem>().ToArray();
					if (!DataExtensions.IsNullOrEmpty(items))
					{
						// The first item decides the new state for all of them, and an unset value
						// counts as traced. For example, selected values [null, false] give
						// currentValue true, so both items become false.
						bool currentValue = items[0].ShouldTrace ?? true;
						foreach (var i in items)
							i.ShouldTrace = !currentValue;
					}
					// The key is consumed even when nothing traceable is selected, so Space never
					// reaches the tree from a list.
					e.Handled = true;
					return;
				}
			}

			// Any other key, or Space from a non-list sender, goes to the tree's own keyboard
			// handling.
			Controller.Tree.HandlePreviewKeyDown(sender, e);
		}

		public event EventHandler<GoToDefinitionEventArgs> GoToDefinition;

		public event EventHandler<ToolWindowActivationArgs> ViewChangeRequested;


		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				// The item is found through the DataContext of the element that was actually
				// clicked, so double-clicks on empty list space do nothing.
				if ((e.OriginalSource as FrameworkElement)?.DataContext is ConfigurableTraceItem i)
				{
					var loc = i.Symbol.SourceLocation;
					if (loc.IsValid)
						GoToDefinition?.Invoke(this, new GoToDefinitionEventArgs(loc, false));
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void GoToTracepoints_Click(object sender, RoutedEventArgs e)
		{
			ViewChangeRequested?.Invoke(this, new ToolWindowActivationArgs(Mode.TracedData, ToolWindowActivationMode.Explicit));
		}

		private void EditReferences_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				((sender as FrameworkElement)?.DataContext as ConfigurableTraceItemBase)?.BeginEditingReferences();
				// Keeps the current selection visible after the reference editor opens and changes
				// the layout.
				if (listView.SelectedItem != null)
					listView.ScrollIntoView(listView.SelectedItem);
			}
			catch (Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}
		private void GoToItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if (((sender as FrameworkElement)?.DataContext as ControllerImpl.ReferenceEditContext)?.Item is var i && i != null)
					Controller.SelectItem(i);
			}
			catch (Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}

		/// <summary>
		/// Remembers the last item scrolled to, so ScrollIntoView runs only when the selection
		/// moves to a different, non-null item.
		/// </summary>
		object _LastSelectedItem;

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (sender is ListView lv && lv.SelectedItem != null && lv.SelectedItem != _LastSelectedItem)
			{
				_LastSelectedItem = lv.SelectedItem;
				lv.ScrollIntoView(lv.SelectedItem);
			}
		}

		Point _MouseDownPos;
		/// <summary>
		/// The same format name is used to build the drag data and to recognise it in DragEnter and
		/// Drop, so all three must stay in sync.
		/// </summary>
		const string CustomDataObjectName = "DravidorTracedDataReference";

		private void ListView_MouseMove(object sender, MouseEventArgs e)
		{
			// Dragging from the list only makes sense while a reference edit is open, because only
			// its text boxes accept the drop.
			if (Controller.References != null)
			{
				if (e.LeftButton == MouseButtonState.Pressed)
				{
					// The move is measured from the position saved in PreviewMouseDown. The
					// threshold 5 * 5 is compared with DistanceSquare, so slight jitter during an
					// ordinary click does not start a drag.
					if (sender is ListBox lb && lb.SelectedItem != null && _MouseDownPos.DistanceSquare(e.GetPosition(sender as IInputElement)) > 5 * 5)
					{
						DataObject data = new DataObject(CustomDataObjectName, lb.SelectedItem);
						DragDrop.DoDragDrop(lb, data, DragDropEffects.Link);
					}
				}
			}
		}
		private void ListView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
				_MouseDownPos = e.GetPosition(sender as IInputElement);
		}



		private void TextBox_DragEnter(object sender, DragEventArgs e)
		{
			// Only data in this control's own format is accepted here; other drags are left for
			// default handling.
			if (e.Data?.GetDataPresent(CustomDataObjectName) == true)
			{
				e.Handled = true;
				e.Effects = DragDropEffects.Link;
			}
		}

		private void TextBox_Drop(object sender, DragEventArgs e)
		{
			try
			{
				// The drop is applied only when both the dragged object is a trace item and the
				// target text box belongs to a reference slot.
				if (e.Data?.GetData(CustomDataObjectName) is ConfigurableTraceItemBase data)
				{
					if ((sender as FrameworkElement)?.DataContext is ControllerImpl.ReferenceEditContext.ReferenceItem i)
					{
						i.HandleDrop(data);
						e.Handled = true;
					}
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void TextBox_DragOver(object sender, DragEventArgs e)
		{
			e.Effects = DragDropEffects.Link;
			e.Handled = true;
		}


		private void ApplyReferenceEdit_Click(object sender, RoutedEventArgs e)
		{
			// Commit can throw validation messages from Finalize. Because EndEditingReferences
			// clears References only after Commit returns, a failed commit leaves the editor open
			// for correction.
			MessageDialogs.TryInvoke(() => Controller.EndEditingReferences(true), false);
		}

		private void CancelReferenceEdit_Click(object sender, RoutedEventArgs e)
		{
			Controller.EndEditingReferences(false);
		}

		private void GoToTargetItem_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				if ((sender as FrameworkElement)?.DataContext is ControllerImpl.ReferenceEditContext.ReferenceItem i)
					i.GoToItem();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ResetDataReference_Click(object sender, RoutedEventArgs e)
		{
			// Dropping null clears the slot to an empty reference, but keeps the last validated
			// reference, so retyping its text restores it.
			if ((sender as FrameworkElement)?.DataContext is ControllerImpl.ReferenceEditContext.ReferenceItem i)
				i.HandleDrop(null);
		}

		/// <summary>
		/// Holds the tree, the filter state, the selected node and the open reference edit. It is
		/// also the selection host passed to the tree.
		/// </summary>
		public class ControllerImpl : NotifyPropertyChangedImpl, ISelectionHost
		{
			public ControllerImpl()
			{
				Tree = new InputNodeTree(this);
				// The flag filter lambda reads the fields each time the filter is reapplied, so
				// changing the fields has no effect until Reapply is called.
				_FilterController = new FilterController<ConfigurableTraceItemBase>(Tree, (n, f) => n.ApplyNameFilter(f), n => n.ApplyFlagFilter(_ShowFavoritesOnly, _ShowTracedDataOnly), true);
				// Rows added while a configurator holds row updating arrive with the
				// NewNodesCreatedByConfigurator bit set, and the filter is reapplied so those new
				// rows are filtered too.
				Tree.RowsChanged += z =>
				{
					if ((z & NewNodesCreatedByConfigurator) != 0)
						_FilterController.Reapply();
				};
			}

			/// <summary>
			/// Bit flag passed to SuspendRowUpdates by ConfiguratorHostImpl and tested in the
			/// RowsChanged handler. Other callers here pass 0, which never triggers the reapply.
			/// </summary>
			const int NewNodesCreatedByConfigurator = 1;
			private readonly FilterController<ConfigurableTraceItemBase> _FilterController;

			public InputNodeTree Tree { get; }
			public IFilterController FilterController => _FilterController;

			GridNode _SelectedNode;

			VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration.ITraceItemConfigurator _Configurator;
			bool _ShowFavoritesOnly;
			bool _ShowTracedDataOnly;

			public GridNode SelectedNode
			{
				get
				{
					return _SelectedNode;
				}

				set
				{
					_SelectedNode = value;
					OnPropertyChanged(nameof(SelectedNode));
				}
			}

			ReferenceEditContext _References;

			public ReferenceEditContext References
			{
				get { return _References; }
				set
				{
					_References = value;
					OnPropertyChanged(nameof(References));
				}
			}

			internal void UpdateConfigurator(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Configuration.ITraceItemConfigurator configurator)
			{
				// The old configurator is detached before the tree changes, so it no longer calls
				// back into this controller.
				var prevConfigurator = _Configurator;
				if (prevConfigurator != null)
					prevConfigurator.Host = null;
				// The new configurator gets its host only after its items are in the tree. A null
				// configurator leaves the tree with no root items.
				using (Tree.SuspendRowUpdates(0))
					Tree.SetRootNodes(configurator?.Items);
				if (configurator != null)
					configurator.Host = new ConfiguratorHostImpl(this);
				_Configurator = configurator;
				_FilterController.Reapply();
				// Any open reference edit pointed at items of the previous configurator, so it is
				// dropped without commit.
				References = null;
			}

			public void ApplyTypeFilter(bool showFavoritesOnly, bool showTracedDataOnly)
			{
				_ShowFavoritesOnly = showFavoritesOnly;
				_ShowTracedDataOnly = showTracedDataOnly;
				_FilterController.Reapply();
			}

			/// <summary>
			/// Bridges configurator callbacks to the controller: row-update suspension, opening and
			/// closing reference edits, and selecting an item.
			/// </summary>
			private class ConfiguratorHostImpl : ITraceItemConfiguratorHost
			{
				private ControllerImpl _Controller;

				public ConfiguratorHostImpl(ControllerImpl controller)
				{
					_Controller = controller;
				}

				public IDisposable HoldRowUpdating()
				{
					// Passes the flag that makes the RowsChanged handler reapply the filter to
					// rows the configurator adds.
					return _Controller.Tree.SuspendRowUpdates(NewNodesCreatedByConfigurator);
				}

				public void BeginEditingViewReferences(ConfigurableTraceItemBase wrapper, ITraceableDataItemViewWithReferences innerItem)
				{
					_Controller.References = new ReferenceEditContext(_Controller, innerItem.ReferenceDescriptors, innerItem.References, wrapper, innerItem);
				}

				public void GoToItem(ConfigurableTraceItemBase item)
				{
					_Controller.SelectedNode = item;
				}


				public void EndEditingViewReferences(bool commit)
				{
					_Controller.EndEditingReferences(commit);
				}
			}


			/// <summary>
			/// Makes an item visible and selected. It walks up from the item, un-hiding the item
			/// and every ancestor and expanding each ancestor, with row updates suspended during
			/// the walk.
			/// </summary>
			public void SelectItem(ConfigurableTraceItemBase item)
			{
				using (Tree.SuspendRowUpdates(0))
					for (GridNode nn = item; nn != null; nn = nn.Parent)
					{
						nn.IsHiddenByFilter = false;
						// The item itself keeps its collapsed state; only its ancestors are
						// expanded so it can be seen.
						if (nn != item)
							nn.IsCollapsed = false;
					}
				SelectedNode = item;
			}

			public void EndEditingReferences(bool commit)
			{
				// Commit runs before References is cleared, so if it throws the edit stays open.
				// Cancelling just drops the edit without touching the view.
				if (commit)
					References?.Commit();
				References = null;
			}

			public class ReferenceEditContext : NotifyPropertyChangedImpl
			{
				public readonly ConfigurableTraceItemBase Item;
				private readonly ITraceableDataItemViewWithReferences _View;
				public readonly ControllerImpl Controller;
				public ReferenceItem[] References { get; }

				public string ItemName => Item?.Text;

				public ReferenceEditContext(ControllerImpl controller, TraceableDataItemReferenceDescriptor[] descriptors, TraceableDataItemReference[] references, ConfigurableTraceItemBase item, ITraceableDataItemViewWithReferences view)
				{
					Controller = controller;
					Item = item;
					_View = view;
					// There is one slot per descriptor, even when fewer references exist; each
					// slot takes references.TryGet(i) for its index.
					References = new ReferenceItem[descriptors.Length];
					for (int i = 0; i < References.Length; i++)
						References[i] = new ReferenceItem(this, descriptors[i], references.TryGet(i));
				}

				public void Commit()
				{
					// Every slot is finalized before anything is assigned. If any Finalize throws,
					// the view keeps its old references and the item is not notified.
					_View.References = References.ArraySelect(r => r.Finalize());
					Item.OnDataReferencesUpdated();
				}

				public class ReferenceItem : NotifyPropertyChangedImpl
				{
					public readonly TraceableDataItemReferenceDescriptor Descriptor;
					public ReferenceEditContext Context { get; }

					/// <summary>
					/// The reference being edited, plus the last reference known to be complete
					/// (from construction or a drop) and the text it displayed.
					/// </summary>
					TraceableDataItemReference _Reference;
					private TraceableDataItemReference _LastValidatedReference;
					private string _LastValidatedReferenceText;

					private void RememberLastValidatedReference()
					{
						_LastValidatedReference = _Reference;
						_LastValidatedReferenceText = TextValue;
					}

					public ReferenceItem(ReferenceEditContext controller, TraceableDataItemReferenceDescriptor descriptor, TraceableDataItemReference reference)
					{
						this.Context = controller;
						Descriptor = descriptor;
						_Reference = reference;

						// An empty constant slot starts with the descriptor's default value as a
						// one-element path.
						if (_Reference.Path.IsNullOrEmpty())
							if (Descriptor is TraceableDataItemReferenceDescriptor.Constant constant)
								_Reference = new TraceableDataItemReference { Path = new[] { constant.DefaultValue.ToString() } };

						// The starting reference counts as validated, so retyping its text later
						// restores it exactly.
						RememberLastValidatedReference();

					}

					public string Prompt => Descriptor.Name + ":";

					/// <summary>
					/// Searches a snapshot of all trace items currently in the tree for the one
					/// that matches the reference.
					/// </summary>
					private ConfigurableTraceItemBase LookupNodeForReference() => ConfigurableTraceItemBase.LookupNodeForReference(Context.Controller.Tree.AllNodes.OfType<ConfigurableTraceItemBase>().ToArray(), _Reference);

					public string TextValue
					{
						get { return _Reference.Path?.LastOrDefault(); }
						set
						{
							// The text box only shows the last path element. For example, a
							// dropped reference with path [obj, field] shows field; after editing,
							// typing field again restores the full two-element path instead of
							// parsing it into a one-element path.
							if (value == _LastValidatedReferenceText && !_LastValidatedReference.Path.IsNullOrEmpty())
								_Reference = _LastValidatedReference;
							else
								_Reference = TraceableDataItemReference.FromSimpleString(value);
							OnPropertyChanged(nameof(TextValue));
							OnPropertyChanged(nameof(ShowDragPrompt));
						}
					}

					public bool ShowDragPrompt => string.IsNullOrEmpty(TextValue);


					public TraceableDataItemReference Finalize()
					{
						// Scalar slots accept either a single integer literal or a reference that
						// resolves to an item in the tree. Other slots only need a non-empty path.
						if (Descriptor is TraceableDataItemReferenceDescriptor.ScalarItem)
						{
							if (_Reference.Path.IsNullOrEmpty())
								throw new Exception("Please specify the expression for the " + Descriptor.Name);
							else if (_Reference.Path?.Length != 1 || !int.TryParse(_Reference.Path[0], out var _))
								if (LookupNodeForReference() == null)
									throw new Exception("Please specify a valid constant or variable/field for " + Descriptor.Name);
						}
						else if (_Reference.Path.IsNullOrEmpty())
							if (Descriptor is TraceableDataItemReferenceDescriptor.Constant)
								throw new Exception("Please specify the value for the " + Descriptor.Name);
							else
								throw new Exception("Please specify the expression for the " + Descriptor.Name);

						return _Reference;
					}

					public void HandleDrop(ConfigurableTraceItemBase item)
					{
						OnPropertyChanged("SelectedNode");
						// A null item resets the slot to an empty reference, which makes
						// ShowDragPrompt true.
						_Reference = item?.BuildReference() ?? default(TraceableDataItemReference);
						OnPropertyChanged(nameof(TextValue));
						OnPropertyChanged(nameof(ShowDragPrompt));
						// Only a real dropped item becomes the new validated reference, so a reset
						// keeps the previous one available for retyping.
						if (item != null)
							RememberLastValidatedReference();
					}

					public void GoToItem()
					{
						// An unresolvable reference throws with a message that
						// GoToTargetItem_Click shows to the user.
						Context.Controller.SelectItem(LookupNodeForReference() ?? throw new Exception("'" + Descriptor.Name + "' does not reference a valid item"));
					}
				}
			}
		}
	}
}
