/*
 * Code-behind for a WPF tool window that shows a memory explorer. It binds to one shared
 * controller taken from the application services and passes clicks, double-clicks, key presses and
 * bar highlights on to that controller's parts: the symbol tree, disassembly, debug stack, stack
 * analyzer and memory bars. AttachContext sets the Controller property, and several entry points
 * retry it because the controller may not exist yet when the control is built. Most handlers show
 * failures through MessageDialogs.HandleException, while the column-resize handlers only log them.
 * The disassembly text box is kept read-only by swallowing typed text and editing keys.
 */
using System;
using System.Linq;
using VisualGDB.Backend.Embedded.MemoryExplorer;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows;
using System.Text;
using System.Windows.Input;
using GalleRio.GUI;
using GalleRio.IntelliSense;
using static VisualGDB.WPF.Controls.UtilizationBarControl;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for MemoryExplorerToolControl.xaml
	/// </summary>
	public partial class MemoryExplorerToolControl : UserControl, IWpfToolWindow
	{
		private bool _WindowIsActive;
		/// <summary>
		/// These hold the elements highlighted by the last stack-bar and frame-bar events, so their
		/// IsHighlighted flags can be cleared when the highlight moves. Both are null until the
		/// first event, which is why every read goes through EnsureNotNull.
		/// </summary>
		private HighlightableElement[] _PrevHighlightedFrames, _PrevVarHighlightedFrames;
		/// <summary>
		/// Source of font and colour settings; while it is null, ApplyVisualSettings does nothing.
		/// </summary>
		private IAdvancedControlHost _Host;

		public MemoryExplorerToolControl(IAdvancedControlHost host)
		{
			// AttachContext does not use _Host, so it can run before _Host is assigned, and visual
			// settings wait for Loaded.
			InitializeComponent();
			AttachContext();
			_Host = host;
			Loaded += MemoryExplorerToolControl_Loaded;
		}

		private void MemoryExplorerToolControl_Loaded(object sender, RoutedEventArgs e)
		{
			ApplyVisualSettings();
		}

		/// <summary>
		/// Copies the host's memory font and data colours onto the disassembly box. The border
		/// takes the background brush so it merges with the box. Any exception is swallowed, which
		/// leaves the XAML defaults in place; it runs on Loaded and again when the window is shown
		/// from the menu.
		/// </summary>
		private void ApplyVisualSettings()
		{
			try
			{
				if (_Host != null)
				{
					var prefs = _Host.GetMemoryVisualSettings();
					txtDisassembly.FontFamily = prefs.Font.FontFamily;
					txtDisassembly.FontStyle = prefs.Font.Style;
					txtDisassembly.FontWeight = prefs.Font.Weight;
					txtDisassembly.FontSize = prefs.FontSize;
					txtDisassembly.Foreground = prefs.Data.Foreground;
					txtDisassembly.Background = prefs.Data.Background;
					txtDisassembly.BorderBrush = prefs.Data.Background;
				}
			}

			catch
			{
			}
		}

		public MemoryExplorerController Controller
		{
			get;
			private set;
		}

		/// <summary>
		/// Acts only while Controller is null, so the event subscriptions below happen at most once
		/// per control. If the persistent instance or its memory explorer is not there yet, nothing
		/// is set and a later call from show or activation tries again.
		/// </summary>
		private void AttachContext()
		{
			if (Controller == null)
			{
				var c = HostHelpers.AppServices.PersistentInstance?.MemoryExplorer?.Controller;
				if (c != null)
				{
					c.PropertyChanged += (s, e) =>
					{
						// Passes the controller's window title on to the host through TitleChanged
						// whenever it changes.
						if (e.PropertyName == nameof(c.WindowTitle))
						{
							TitleChanged?.Invoke(this, new TitleChangedEventArgs() { NewText = c.WindowTitle });
						}
					};

					c.Disassembly.PropertyChanged += Disassembly_PropertyChanged;
					// DataContext and Controller get the same object, so XAML bindings and
					// code-behind handlers always act on one controller.
					DataContext = Controller = c;
				}
			}
		}

		/// <summary>
		/// The sender is the disassembly controller. nameof on MemoryExplorerController.Disassembly
		/// yields just "Disassembly", which matches that controller's own property name. The text
		/// box then switches to the new document, and a null Disassembly leaves it with a null
		/// document.
		/// </summary>
		private void Disassembly_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if(e.PropertyName == nameof(MemoryExplorerController.Disassembly))
			{
				if (sender is MemoryExplorerDisassemblyController dc)
				{
					txtDisassembly.Document = dc.Disassembly?.Document;
				}
			}
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		/// <summary>
		/// Attaches and restyles first, then points the controller at the current project and
		/// context. Errors from that step are ignored, so the window still becomes active.
		/// </summary>
		public void OnShownViaMenuCommand()
		{
			AttachContext();
			ApplyVisualSettings();
			try
			{
				Controller?.SetMonitoredProject(HostHelpers.AppServices.PersistentInstance?.GetCurrentProject(), HostHelpers.AppServices.PersistentInstance?.Context);
			}
			catch
			{
			}
			if (Controller != null)
				Controller.IsWindowActive = true;
		}

		/// <summary>
		/// PropagateVisibility first copies IsVisible, then IsWindowActive is forced to true. After
		/// activation the controller counts as active even if the control is not yet visible.
		/// </summary>
		public void OnToolWindowActivating()
		{
			AttachContext();
			_WindowIsActive = true;
			PropagateVisibility();
			if (Controller != null)
				Controller.IsWindowActive = true;
		}

		/// <summary>
		/// Mirrors WPF IsVisible into the controller. It runs on activation, on close and on every
		/// IsVisible change, so a hidden window stops counting as active.
		/// </summary>
		private void PropagateVisibility()
		{
			if (Controller != null)
				Controller.IsWindowActive = IsVisible;
		}

		public void OnToolWindowClosed()
		{
			_WindowIsActive = false;
			PropagateVisibility();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Only IsVisible changes matter here; base handling runs first for every property.
			if (e.Property == IsVisibleProperty)
				PropagateVisibility();
		}

		void Build_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Rebuilds with a null argument; any failure is shown to the user.
				HostHelpers.AppServices.PersistentInstance.Projects.Rebuild(null);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void SwitchLayout_Click(object sender, RoutedEventArgs e)
		{
			// Unlike most handlers, Controller is used here without a null check.
			Controller.MemoryBars?.CycleDetailLevel();
		}

		private void ShowDetails_Click(object sender, RoutedEventArgs e)
		{
			Controller.ViewMode = MemoryExplorerController.ViewModeEnum.Details;
		}

		private void UtilizationBarControl_HighlightedBlockChanged(object sender, HighlightableElementEventArgs e)
		{
			Controller?.MemoryBars?.OnMouseOverBarElements(e.Elements);
		}

		/// <summary>
		/// Finds the tree node from the DataContext of the element that was actually clicked. If
		/// the node has a source file, the editor jumps there.
		/// </summary>
		private void TreeView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				var fe = e.OriginalSource as FrameworkElement;
				var node = fe?.DataContext;
				var loc = Controller?.SymbolTree?.ExtractSourceLocationFromNode(node);
				if (loc?.File != null)
					Controller.GoToFileAndLine(loc.Value);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
			// This sits outside the try, so the tree controller's own double-click handling runs
			// even if navigation failed.
			Controller?.SymbolTree?.TreeController?.OnTreeViewMouseDoubleClick(sender, e);
		}

		private void TreeView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			Controller?.SymbolTree?.TreeController?.OnTreeViewKeyDown(sender, e);
		}

		private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		/// <summary>
		/// Splits the list width 3:1:1 across the first three columns, leaving 12 units plus the
		/// scrollbar width as a margin. For example, ActualWidth 600 with a 17-pixel scrollbar
		/// gives w = 571 and widths 342.6, 114.2 and 114.2. Any further columns keep their widths.
		/// </summary>
		private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			try
			{
				var weights = new[] { 3, 1, 1 };
				var totalWeight = weights.Sum();

				var view = (sender as ListView).View as GridView;
				var w = (sender as ListView).ActualWidth - 12 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
				var cols = view.Columns.ToArray();
				for (int i = 0; i < cols.Length; i++)
				{
					if (i >= weights.Length)
						break;
					// w is a double, so the division keeps fractions instead of truncating.
					cols[i].Width = w * weights[i] / totalWeight;
				}
			}
			catch (Exception ex)
			{
				Logger.Logger6.LogException(ex, "failed to resize memory explorercolumns");
			}
		}

		private void AddToRealTimeWatch_Click(object sender, RoutedEventArgs e)
		{
			Controller?.SymbolTree?.AddSelectionToRealTimeWatch();
		}

		/// <summary>
		/// Writes one "key = value [type]" line per entry, then recurses depth-first into merged
		/// dictionaries, so a key defined at several levels appears once for each.
		/// </summary>
		private static void DumpResourceDictionaryRecursively(ResourceDictionary dict, StringBuilder result)
		{
			foreach (System.Collections.DictionaryEntry kv in dict)
				result.AppendLine($"{kv.Key} = {kv.Value} [{ kv.Value?.GetType()}]");

			foreach (ResourceDictionary merged in dict.MergedDictionaries)
				DumpResourceDictionaryRecursively(merged, result);
		}

		private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Scrolls the new selection into view only when the symbol tree has auto-scroll turned
			// on; Controller is not null-checked.
			if (Controller.SymbolTree?.AutoScrollWhenSelectionChanges == true)
			{
				var lv = sender as ListView;
				if (lv != null && lv.SelectedItem != null)
					lv.ScrollIntoView(lv.SelectedItem);
			}
		}

		private void FixRelocationRecords_Click(object sender, RoutedEventArgs e)
		{
			Controller?.FixRelocationRecords();
		}

		private void SaveCopy_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The entered name goes to SaveCurrentVersionAs as returned, without any checks
				// here.
				var name = VisualGDB.Common_GUI.WPF.StringInputWindow.Run(
					"Save Version As", 
					"Please enter a meaningful name for this version of the binary. It will be saved under the regular project output directory for further comparison. ", "Verion name", "");
				Controller.SaveCurrentVersionAs(name);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void OpenPreviousVersion_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
				dlg.Filter = @"All files|*.*";
				// ShowDialog returns a nullable bool, so a cancelled or closed dialog (false or
				// null) skips the comparison.
				if(dlg.ShowDialog() == true)
					Controller.CompareWithSpecificVersion(dlg.FileName);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// The clicked button's DataContext identifies the saved version. If it is not an
		/// AvailablePreviousVersion, the null-conditional call does nothing.
		/// </summary>
		private void DeleteOldVersion_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(((sender as FrameworkElement)?.DataContext) as MemoryExplorerController.AvailablePreviousVersion)?.Delete(Controller);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void DetailedUtilizationControl_HighlightedBlockChanged(object sender, HighlightableElementEventArgs e)
		{
			Controller?.SymbolTree?.OnDetailedHighlightedBlocksChanged(e.Elements);
		}

		private void DetailedUtilizationControl_HighlightedBlockDoubleClicked(object sender, HighlightableElementEventArgs e)
		{
			// Selects the tree node for the first highlighted element, or passes null when the
			// list is empty or null.
			Controller?.SymbolTree?.SelectNodeMatchingElement(e.Elements?.FirstOrDefault());
		}

		private void FrameView_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			try
			{
				var sel = (sender as ListView)?.SelectedItem as MemoryExplorerDebugStackController.QueriedFrameInfo;
				// A missing or wrong-typed selection reaches GoToFrame as null.
				Controller.DebugStack.GoToFrame(sel);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Clears the old frames before marking the new ones, so a frame in both sets ends up
		/// highlighted. For old {A,B} and new {B,C}, A ends false, B goes false then true, and C
		/// goes true. Elements of other types are stored but leave no flag behind.
		/// </summary>
		private void StackUtilizationControl_HighlightedBlockChanged(object sender, HighlightableElementEventArgs e)
		{
			foreach (var prev in _PrevHighlightedFrames.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedFrameInfo.UtilizationElement>())
			{
				prev.Frame.IsHighlighted = false;
			}

			_PrevHighlightedFrames = e.Elements;

			foreach (var el in _PrevHighlightedFrames.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedFrameInfo.UtilizationElement>())
			{
				el.Frame.IsHighlighted = true;
			}
		}

		private void StackUtilizationControl_HighlightedBlockDoubleClicked(object sender, HighlightableElementEventArgs e)
		{
			// Selects the frame of the first frame element; double-clicking anything else changes
			// nothing.
			var frame = e.Elements.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedFrameInfo.UtilizationElement>().FirstOrDefault()?.Frame;
			if (frame != null)
				Controller.DebugStack.SelectedFrame = frame;
		}

		/// <summary>
		/// Same clear-then-set pattern as the stack bar, but applied to stack variables within a
		/// frame.
		/// </summary>
		private void FrameUtilizationControl_HighlightedBlockChanged(object sender, HighlightableElementEventArgs e)
		{
			foreach (var prev in _PrevVarHighlightedFrames.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedStackVarInfo.UtilizationElement>())
			{
				prev.Var.IsHighlighted = false;
			}

			_PrevVarHighlightedFrames = e.Elements;

			foreach (var el in _PrevVarHighlightedFrames.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedStackVarInfo.UtilizationElement>())
			{
				el.Var.IsHighlighted = true;
			}
		}

		private void FrameUtilizationControl_HighlightedBlockClicked(object sender, HighlightableElementEventArgs e)
		{
			var sel = e.Elements.EnsureNotNull().OfType<MemoryExplorerDebugStackController.QueriedStackVarInfo.UtilizationElement>().FirstOrDefault()?.Var;
			// A variable can only be selected inside a frame that is already selected; otherwise
			// the click is ignored.
			if (sel != null && Controller.DebugStack.SelectedFrame != null)
				Controller.DebugStack.SelectedFrame.SelectedVar = sel;
		}

		private void SearchableComboBox_FilterItem(object sender, AlviVia.SearchableComboBox.FilterItemEventArgs e)
		{
			// Scopes match when the filter text appears anywhere in their name, ignoring case;
			// other items keep whatever Match value they arrived with.
			if (e.Item is MemoryExplorerDisassemblyController.AvailableScope scope)
				e.Match = (scope.Name.ContainsInsensitive(e.Filter));
		}

		private void txtDisassembly_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			// Swallowing all text input stops typing in the disassembly while caret movement and
			// selection still work.
			e.Handled = true;
		}

		private void txtDisassembly_SelectionChanged(object sender, RoutedEventArgs e)
		{
			// A caret outside a DisassemblyParagraph turns into null through the as cast.
			Controller.Disassembly.OnActiveParagraphChanged(txtDisassembly.CaretPosition.Paragraph as MemoryExplorerDisassemblyController.DisassemblyParagraph, true);
		}

		/// <summary>
		/// Blocks keys that would change the text (backspace, enter, space, insert, delete, V and
		/// X) and the Ctrl keys themselves, on top of the text-input block above.
		/// </summary>
		private void txtDisassembly_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.V:
				case Key.X:
				case Key.Back:
				case Key.Enter:
				case Key.Space:
				case Key.Insert:
				case Key.Delete:
				case Key.LeftCtrl:
				case Key.RightCtrl:
					e.Handled = true;
					break;
			}
		}

		private void StackAnalyzerTreeView_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// The tree controller's double-click handling runs before navigation, so it still runs
			// when no function is selected.
			Controller?.StackAnalyzer?.TreeController?.OnTreeViewMouseDoubleClick(sender, e);

			try
			{
				var lv = sender as ListView ?? throw new Exception("Failed to locate the list view");
				var node = lv.SelectedItem as MemoryExplorerStackAnalyzerController.FunctionNode ?? throw new Exception("No function selected");
				Controller?.StackAnalyzer?.GoToNode(node);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void StackAnalyzerTreeView_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			Controller?.StackAnalyzer?.TreeController?.OnTreeViewKeyDown(sender, e);
		}

		private void StackAnalyzerListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
		}

		private void StackAnalyzerListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (Controller.StackAnalyzer?.AutoScrollWhenSelectionChanges == true)
			{
				var lv = sender as ListView;
				if (lv != null && lv.SelectedItem != null)
					lv.ScrollIntoView(lv.SelectedItem);
			}
		}

		/// <summary>
		/// Gives the first column whatever width the other columns leave. For example, 600 width, a
		/// 17-pixel scrollbar and other columns of 100 and 80 give 571 - 180 = 391. A result of
		/// zero or less leaves the column unchanged.
		/// </summary>
		private void StackAnalyzerListView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			try
			{
				var view = (sender as ListView).View as GridView;
				var w = (sender as ListView).ActualWidth - 12 - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth;
				var cols = view.Columns.ToArray();
				for (int i = 1; i < cols.Length; i++)
					w -= cols[i].ActualWidth;
				if (w > 0)
					cols[0].Width = w;
			}
			catch (Exception ex)
			{
				Logger.Logger6.LogException(ex, "failed to resize memory explorer columns");
			}
		}

		private void DisassembleSelection_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				// An address of 0 counts as no symbol: nothing is disassembled and the view stays
				// as it is.
				ulong addr = node?.Symbol.Address ?? 0;
				if (addr != 0)
				{
					Controller.Disassembly.DisassembleAddress(addr);
					Controller.ViewMode = MemoryExplorerController.ViewModeEnum.Disassembly;
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Context-menu items reach their list view through the menu's PlacementTarget. The
		/// exceptions thrown here carry the messages callers show through HandleException.
		/// </summary>
		private static MemoryExplorerStackAnalyzerController.FunctionNode LocateSelectedStackAnalyzerNode(object sender)
		{
			var lv = ((sender as MenuItem)?.Parent as ContextMenu)?.PlacementTarget as ListView ?? throw new Exception("Failed to locate the list view");
			return lv.SelectedItem as MemoryExplorerStackAnalyzerController.FunctionNode ?? throw new Exception("No function selected");
		}

		private void OverrideStack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				Controller.StackAnalyzer.EditStackUsage(node);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void EditManualCalls_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				Controller.StackAnalyzer.EditExplicitCalls(node);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}

		}

		private void DisassembleDetailedViewSelection_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// A null address raises a message asking for a valid function, and address 0 is
				// skipped silently.
				var sel = Controller.SymbolTree.GetSelectionAddress() ?? throw new Exception("Please select a valid function");
				var addr = sel;
				if (addr != 0)
				{
					Controller.Disassembly.DisassembleAddress(addr);
					Controller.ViewMode = MemoryExplorerController.ViewModeEnum.Disassembly;
				}
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ViewAnalysisLog_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				Controller.StackAnalyzer.ShowAnalysisLog(node);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}

		}

		private void IgnoreCall_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				Controller.StackAnalyzer.ToggleIgnoredCall(node);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ToggleFavorite_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				// Favorite and Noreturn go through the same ToggleManualFlag call and differ only
				// in the flag passed.
				Controller.StackAnalyzer.ToggleManualFlag(node, AnalyzedFunctionFlags.Favorite);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}

		}

		private void ToggleNoreturn_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var node = LocateSelectedStackAnalyzerNode(sender);
				Controller.StackAnalyzer.ToggleManualFlag(node, AnalyzedFunctionFlags.Noreturn);
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void RefreshStackView_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.DebugStack.Refresh();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void OpenLinkerScript_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.OpenLinkerScript();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

        /// <summary>
        /// Nothing happens here; visibility reaches the controller through the IsVisible handling
        /// in OnPropertyChanged instead.
        /// </summary>
        public void OnToolWindowVisibilityChanged(bool isVisible)
        {
        }
    }
}
