/*
 * Shows symbol search results in a WPF tree inside a tool window. Callers add root nodes through
 * AddSingleEntityRefs or clear them with ResetContent. Every change to Nodes rebuilds the whole
 * TreeView, turning each node and its children into expanded items whose headers are coloured
 * runs. While a search runs, the caller drives DisplayProgress and HideProgressGUI, and the
 * panel's Cancel button raises Cancel. The filter text goes out through FilterChanged, and the
 * Full paths box makes the nodes rewrite their text. The per-kind check boxes write straight into
 * the filter objects passed to Filters.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using GalleRio.GUI;
using GalleRio.IntelliSense;

namespace AlviVia
{
	/// <summary>
	/// Tool window content that shows the results of a symbol search as a tree, with a progress
	/// panel while the search runs, a text filter and one check box per kind of reference.
	/// </summary>
	public class SymbolFindResultsWPFControl : UserControl, IToolWindowBase, ISymbolFindResultsControl
	{
		/// <summary>
		/// May be null. In that case headers are drawn without highlight colours.
		/// </summary>
		readonly IAdvancedControlHost _Host;
		readonly TreeView _Tree = new TreeView();
		/// <summary>
		/// Starts collapsed. DisplayProgress shows it and HideProgressGUI hides it again.
		/// </summary>
		readonly StackPanel _ProgressPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(4) };
		readonly TextBlock _GlobalCacheMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
		/// <summary>
		/// The bar runs from 0 to 1, which matches the clamp in DisplayProgress.
		/// </summary>
		readonly ProgressBar _ProgressBar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 16 };
		readonly TextBlock _ProgressText = new TextBlock();
		readonly TextBlock _InvalidatedInput = new TextBlock { TextWrapping = TextWrapping.Wrap };
		readonly CheckBox _FullPaths = new CheckBox { Content = "Full paths", Margin = new Thickness(4, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
		readonly TextBox _FilterText = new TextBox { MinWidth = 120, ToolTip = "Filter" };
		readonly StackPanel _KindFilters = new StackPanel { Orientation = Orientation.Horizontal };

		/// <summary>
		/// Root nodes of the tree; the tree is rebuilt from them on every change.
		/// </summary>
		public ObservableCollection<ISymbolFindResultsNode> Nodes { get; } = new ObservableCollection<ISymbolFindResultsNode>();

		public event EventHandler Cancel;
		public event EventHandler UnroutedDoubleClick;
		public event Action<string> FilterChanged;
		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public SymbolFindResultsWPFControl(IAdvancedControlHost host)
		{
			_Host = host;

			var cancel = new Button { Content = "Cancel", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
			cancel.Click += (s, e) => Cancel?.Invoke(this, EventArgs.Empty);
			_ProgressPanel.Children.Add(_GlobalCacheMessage);
			_ProgressPanel.Children.Add(_ProgressBar);
			_ProgressPanel.Children.Add(_ProgressText);
			_ProgressPanel.Children.Add(_InvalidatedInput);
			_ProgressPanel.Children.Add(cancel);

			var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2) };
			toolbar.Children.Add(_FilterText);
			toolbar.Children.Add(_FullPaths);
			toolbar.Children.Add(_KindFilters);
			// The raw text goes out on every keystroke. This control does no filtering itself and
			// leaves that to the handler.
			_FilterText.TextChanged += (s, e) => FilterChanged?.Invoke(_FilterText.Text);
			_FullPaths.Checked += (s, e) => RefreshTexts();
			_FullPaths.Unchecked += (s, e) => RefreshTexts();

			// The toolbar and progress panel dock at the top in that order. The tree is added
			// last, and as a DockPanel's last child it fills the space that remains.
			var root = new DockPanel();
			DockPanel.SetDock(toolbar, Dock.Top);
			DockPanel.SetDock(_ProgressPanel, Dock.Top);
			root.Children.Add(toolbar);
			root.Children.Add(_ProgressPanel);
			root.Children.Add(_Tree);
			Content = root;

			_Tree.MouseDoubleClick += Tree_MouseDoubleClick;
			_Tree.KeyDown += (s, e) =>
			{
				// Enter on a selected item acts like a double click on its node.
				if (e.Key == Key.Enter && (_Tree.SelectedItem as TreeViewItem)?.Tag is ISymbolFindResultsNode node)
					node.OnDoubleClick();
			};
			// Any add, remove or clear rebuilds every item, so selection is not kept across
			// changes.
			Nodes.CollectionChanged += (s, e) => RebuildTree();
		}

		public bool ShowFullFilePaths => _FullPaths.IsChecked == true;

		/// <summary>
		/// Shows one check box per kind of reference that the filters mark visible; checking it
		/// enables that kind.
		/// </summary>
		public SymbolFindFilters Filters
		{
			set
			{
				// Old boxes are removed first, so setting the filters again replaces them rather
				// than adding more. Null leaves the toolbar with no kind boxes.
				_KindFilters.Children.Clear();
				if (value == null)
					return;
				AddKindFilter("Declarations", value.Declaration);
				AddKindFilter("Writes", value.Write);
				AddKindFilter("Calls", value.Call);
				AddKindFilter("Address-of", value.AddressOf);
				AddKindFilter("Type conversions", value.TypeConversion);
				AddKindFilter("Instantiations", value.Instantiation);
				AddKindFilter("sizeof()", value.Sizeof);
				AddKindFilter("Macros", value.Macro);
				AddKindFilter("Other", value.Other);
			}
		}

		void AddKindFilter(string title, ISimpleTypeBasedFilter filter)
		{
			// Missing or hidden filters get no box.
			if (filter == null || !filter.IsVisible)
				return;
			var box = new CheckBox { Content = title, IsChecked = filter.IsEnabled, Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
			// The box writes straight into the filter object, so the caller sees the change
			// without any event from this control.
			box.Checked += (s, e) => filter.IsEnabled = true;
			box.Unchecked += (s, e) => filter.IsEnabled = false;
			_KindFilters.Children.Add(box);
		}

		public void HideProgressGUI()
		{
			_ProgressPanel.Visibility = Visibility.Collapsed;
		}

		public void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText, string mostImpactfulInvalidatedInput)
		{
			_GlobalCacheMessage.Text = globalCacheMessage ?? "";
			_GlobalCacheMessage.Visibility = string.IsNullOrEmpty(globalCacheMessage) ? Visibility.Collapsed : Visibility.Visible;
			// Clamped to the bar's 0 to 1 range: 1.3 shows as full and -0.2 as empty.
			_ProgressBar.Value = Math.Max(0, Math.Min(1, mappedProgress));
			_ProgressText.Text = progressText ?? "";
			_InvalidatedInput.Text = mostImpactfulInvalidatedInput ?? "";
			_InvalidatedInput.Visibility = string.IsNullOrEmpty(mostImpactfulInvalidatedInput) ? Visibility.Collapsed : Visibility.Visible;
			// Each call also reopens the panel after HideProgressGUI has collapsed it.
			_ProgressPanel.Visibility = Visibility.Visible;
		}

		public void AddSingleEntityRefs(ISymbolFindResultsNode rootNode)
		{
			Nodes.Add(rootNode);
		}

		public void ResetContent()
		{
			Nodes.Clear();
		}

		void RebuildTree()
		{
			_Tree.Items.Clear();
			foreach (var node in Nodes)
				_Tree.Items.Add(MakeItem(node));
		}

		TreeViewItem MakeItem(ISymbolFindResultsNode node)
		{
			// Built recursively with every level expanded. The node is kept in Tag so key presses,
			// double clicks and refreshes can find it.
			var item = new TreeViewItem { Tag = node, Header = MakeHeader(node), IsExpanded = true };
			foreach (var child in node.ChildNodes ?? new ISymbolFindResultsNode[0])
				item.Items.Add(MakeItem(child));
			return item;
		}

		/// <summary>
		/// One run per text block, coloured with the host's colours for its highlight type.
		/// </summary>
		TextBlock MakeHeader(ISymbolFindResultsNode node)
		{
			var text = new TextBlock();
			// A node without blocks gets a single empty block, so its header is blank rather than
			// missing.
			foreach (var block in node.Blocks ?? ColoredTextBlockCollection.MakeSimple(""))
			{
				var run = new Run(block.Text);
				if (block.Type != HighlightBrushType.None && _Host != null)
				{
					_Host.GetSymbolResultHighlightColors(block.Type, out var back, out var fore);
					// The host's colours are copied into WPF colours one channel at a time, alpha
					// included.
					run.Background = new SolidColorBrush(Color.FromArgb(back.A, back.R, back.G, back.B));
					run.Foreground = new SolidColorBrush(Color.FromArgb(fore.A, fore.R, fore.G, fore.B));
				}
				text.Inlines.Add(run);
			}
			return text;
		}

		/// <summary>
		/// Nodes format their file paths by ShowFullFilePaths, so they are asked to update their
		/// text and the headers are built again.
		/// </summary>
		void RefreshTexts()
		{
			// Walks the existing items instead of rebuilding from Nodes, so items keep their place
			// and expansion and only their headers change.
			foreach (TreeViewItem item in _Tree.Items)
				RefreshText(item);
		}

		void RefreshText(TreeViewItem item)
		{
			var node = (ISymbolFindResultsNode)item.Tag;
			node.TriggerTextUpdate();
			item.Header = MakeHeader(node);
			foreach (TreeViewItem child in item.Items)
				RefreshText(child);
		}

		/// <summary>
		/// A double click on a node opens it; one outside any node goes to UnroutedDoubleClick.
		/// </summary>
		void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var element = e.OriginalSource as DependencyObject;
			while (element != null && !(element is TreeViewItem))
				element = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
			// Clicks on empty space, or on an item with no node, raise UnroutedDoubleClick
			// instead.
			if ((element as TreeViewItem)?.Tag is ISymbolFindResultsNode node)
			{
				node.OnDoubleClick();
				e.Handled = true;
			}
			else
				UnroutedDoubleClick?.Invoke(this, EventArgs.Empty);
		}

		public void OnToolWindowActivating()
		{
			// Gives the tree keyboard focus when the window activates, so Enter on the selected
			// item works straight away.
			_Tree.Focus();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			// Setting the cursor back to null lets the control use its inherited cursor again.
			Cursor = loadInProgress ? Cursors.Wait : null;
		}
	}
}
