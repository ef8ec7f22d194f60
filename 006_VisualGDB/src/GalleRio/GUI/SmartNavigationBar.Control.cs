using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;

namespace GalleRio.GUI
{
	/// <summary>
	/// The navigation bar above the code editor: a scope list (classes, namespaces...) and the
	/// leaves of the selected scope (members), a list of targets (the places the symbol under the
	/// caret resolves to) with Go and Code Explorer buttons, the file's context (project, main
	/// source file and the chain of includes that brings the file in; clicking an include asks the
	/// host to go to it), the clang-format style file in use, and a button that toggles the code
	/// jump annotations. Selections made by the user raise the events; selections made through
	/// UpdateActiveScope do not.
	/// </summary>
	public partial class SmartNavigationBar : UserControl, ISmartNavigationBar
	{
		readonly IFontsAndColorsReader _FontsAndColors;
		readonly IImageListHolder _Images;
		readonly ComboBox _ScopeCombo = new ComboBox { MinWidth = 150, Margin = new Thickness(0, 0, 2, 0) };
		readonly ComboBox _LeafCombo = new ComboBox { MinWidth = 150, Margin = new Thickness(0, 0, 2, 0) };
		readonly ComboBox _TargetCombo = new ComboBox { MinWidth = 150, Margin = new Thickness(0, 0, 2, 0) };
		readonly Button _GoButton = new Button { Content = "Go", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 2, 0), ToolTip = "Go to the selected target" };
		readonly Button _CodeExplorerButton = new Button { Content = "Code Explorer", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 2, 0), ToolTip = "Show the selected target in Code Explorer" };
		readonly ToggleButton _AnnotationsButton = new ToggleButton { Content = "Jumps", Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 2, 0), ToolTip = "Show or hide the code jump annotations" };
		readonly Menu _ContextMenuBar = new Menu { VerticalAlignment = VerticalAlignment.Center, Background = Brushes.Transparent };
		readonly MenuItem _ContextItem = new MenuItem { Header = "Context" };
		readonly TextBlock _ClangFormatText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 2, 0) };

		IScopeItem[] _Scopes = new IScopeItem[0];
		ILeafItem[] _Targets = new ILeafItem[0];
		int _SuppressEvents;
		bool _Disposed;

		public event ScopeChangedEventHandler SelectedScopeChanged;
		public event LeafChangedEventHandler SelectedLeafChanged;
		public event QuickButtonPressedHandler QuickButtonPressed;
		public event GoToLineRequestedHandler GoToLineRequested;
		public event Action ToggleCodeJumpsAnnotations;

		public SmartNavigationBar(IFontsAndColorsReader fontsAndColors, IImageListHolder images, Control hostControl)
		{
			_FontsAndColors = fontsAndColors;
			_Images = images;

			if (hostControl != null)
			{
				FontFamily = hostControl.FontFamily;
				FontSize = hostControl.FontSize;
			}

			var panel = new DockPanel { LastChildFill = false, Margin = new Thickness(1) };
			foreach (var element in new FrameworkElement[] { _ScopeCombo, _LeafCombo, _TargetCombo, _GoButton, _CodeExplorerButton, _AnnotationsButton, _ContextMenuBar, _ClangFormatText })
			{
				DockPanel.SetDock(element, Dock.Left);
				panel.Children.Add(element);
			}
			_ContextMenuBar.Items.Add(_ContextItem);
			_ContextMenuBar.Visibility = Visibility.Collapsed;
			_TargetCombo.Visibility = _GoButton.Visibility = _CodeExplorerButton.Visibility = Visibility.Collapsed;
			Content = panel;

			_ScopeCombo.SelectionChanged += OnScopeSelectionChanged;
			_LeafCombo.SelectionChanged += OnLeafSelectionChanged;
			_GoButton.Click += (s, e) => RaiseQuickButton(QuickButtonType.Go);
			_CodeExplorerButton.Click += (s, e) => RaiseQuickButton(QuickButtonType.CodeExplorer);
			_AnnotationsButton.Click += (s, e) => ToggleCodeJumpsAnnotations?.Invoke();

			ApplyColors();
		}

		/// <summary>Paints the bar with the editor's combo box and tool window colours (those not found keep the defaults).</summary>
		void ApplyColors()
		{
			CodeVisualSettings colors;
			try
			{
				if (_FontsAndColors == null)
					return;
				colors = _FontsAndColors.GetCodeVisualSettings();
			}
			catch
			{
				return;
			}

			if (!colors.ToolWindowBackground.IsEmpty)
				Background = MakeBrush(colors.ToolWindowBackground, null);
			if (!colors.ToolWindowText.IsEmpty)
				Foreground = MakeBrush(colors.ToolWindowText, null);
			foreach (var combo in new[] { _ScopeCombo, _LeafCombo, _TargetCombo })
			{
				if (!colors.ComboBoxBackground.IsEmpty)
					combo.Background = MakeBrush(colors.ComboBoxBackground, null);
				if (!colors.ComboBoxText.IsEmpty)
					combo.Foreground = MakeBrush(colors.ComboBoxText, null);
				if (!colors.ComboBoxBorder.IsEmpty)
					combo.BorderBrush = MakeBrush(colors.ComboBoxBorder, null);
			}
		}

		/// <summary>A list entry showing the item's image (when the image list has it) and its text.</summary>
		FrameworkElement MakeItemView(ILeafItem item)
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal, Tag = item };
			var image = GetImage(item?.ImageIndex ?? -1);
			if (image != null)
				panel.Children.Add(new Image { Source = image, Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) });
			panel.Children.Add(new TextBlock { Text = item?.Text ?? "", VerticalAlignment = VerticalAlignment.Center });
			return panel;
		}

		ImageSource GetImage(int index)
		{
			try
			{
				if (_Images == null || index < 0 || index >= _Images.ImageCount)
					return null;
				return _Images.GetImage(index);
			}
			catch
			{
				return null;
			}
		}

		static void Fill(ComboBox combo, IEnumerable<FrameworkElement> views)
		{
			combo.Items.Clear();
			foreach (var view in views)
				combo.Items.Add(view);
		}

		public void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration cfg)
		{
			_SuppressEvents++;
			try
			{
				_Scopes = scopes?.ToArray() ?? new IScopeItem[0];
				Fill(_ScopeCombo, _Scopes.Select(s => MakeItemView(s)));
				_LeafCombo.Items.Clear();
			}
			finally
			{
				_SuppressEvents--;
			}
		}

		public void UpdateActiveScope(int scope, int leaf)
		{
			_SuppressEvents++;
			try
			{
				if (scope < 0 || scope >= _Scopes.Length)
				{
					_ScopeCombo.SelectedIndex = -1;
					_LeafCombo.Items.Clear();
					return;
				}
				if (_ScopeCombo.SelectedIndex != scope)
					_ScopeCombo.SelectedIndex = scope;
				FillLeaves(_Scopes[scope]);
				var leaves = _Scopes[scope].Leaves ?? new ILeafItem[0];
				_LeafCombo.SelectedIndex = leaf >= 0 && leaf < leaves.Length ? leaf : -1;
			}
			finally
			{
				_SuppressEvents--;
			}
		}

		void FillLeaves(IScopeItem scope)
		{
			Fill(_LeafCombo, (scope?.Leaves ?? new ILeafItem[0]).Select(l => MakeItemView(l)));
		}

		void OnScopeSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			int index = _ScopeCombo.SelectedIndex;
			var scope = index >= 0 && index < _Scopes.Length ? _Scopes[index] : null;
			_SuppressEvents++;
			try
			{
				FillLeaves(scope);
			}
			finally
			{
				_SuppressEvents--;
			}
			if (_SuppressEvents == 0 && scope != null)
				SelectedScopeChanged?.Invoke(this, scope);
		}

		void OnLeafSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_SuppressEvents != 0)
				return;
			int scopeIndex = _ScopeCombo.SelectedIndex;
			int leaf = _LeafCombo.SelectedIndex;
			if (scopeIndex < 0 || scopeIndex >= _Scopes.Length || leaf < 0)
				return;
			SelectedLeafChanged?.Invoke(this, _Scopes[scopeIndex], leaf);
		}

		/// <summary>Shows the places the symbol resolves to; null or an empty list hides the target list and its buttons.</summary>
		public void SetTargetList(IEnumerable<ILeafItem> targetItems)
		{
			_Targets = targetItems?.ToArray() ?? new ILeafItem[0];
			Fill(_TargetCombo, _Targets.Select(t => MakeItemView(t)));
			if (_Targets.Length > 0)
				_TargetCombo.SelectedIndex = 0;
			var visibility = _Targets.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
			_TargetCombo.Visibility = _GoButton.Visibility = _CodeExplorerButton.Visibility = visibility;
		}

		void RaiseQuickButton(QuickButtonType type)
		{
			int index = _TargetCombo.SelectedIndex;
			var item = index >= 0 && index < _Targets.Length ? _Targets[index] : null;
			QuickButtonPressed?.Invoke(this, type, item);
		}

		/// <summary>
		/// Shows the project and the main source file the file is parsed with, and the chain of
		/// includes that brings it in (innermost last); picking an include asks the host to go to it.
		/// The timing report is not shown by the bar.
		/// </summary>
		public void SetContext(string fullProjectPath, string mainSourceFile, CodeQuote[] inclusionStack, byte[] timingReport)
		{
			_ContextItem.Items.Clear();
			if (fullProjectPath != null)
				_ContextItem.Items.Add(new MenuItem { Header = "Project: " + System.IO.Path.GetFileName(fullProjectPath), ToolTip = fullProjectPath, IsEnabled = false });
			if (mainSourceFile != null)
			{
				var main = new MenuItem { Header = "Parsed as part of " + System.IO.Path.GetFileName(mainSourceFile), ToolTip = mainSourceFile };
				main.Click += (s, e) => GoToLineRequested?.Invoke(this, mainSourceFile, 0, 0);
				_ContextItem.Items.Add(main);
			}
			foreach (var quote in inclusionStack ?? new CodeQuote[0])
			{
				var q = quote;
				var item = new MenuItem
				{
					Header = System.IO.Path.GetFileName(q.FileName) + "(" + (q.LineNumber + 1) + "): " + (q.LineContent ?? "").Trim(),
					ToolTip = q.FileName
				};
				item.Click += (s, e) => GoToLineRequested?.Invoke(this, q.FileName, q.LineNumber, 0);
				_ContextItem.Items.Add(item);
			}
			_ContextMenuBar.Visibility = _ContextItem.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>Shows which clang-format style file formats the document; null hides it.</summary>
		public void SetClangFormatFile(string clangFormatFile)
		{
			_ClangFormatText.Text = string.IsNullOrEmpty(clangFormatFile) ? "" : "clang-format: " + System.IO.Path.GetFileName(clangFormatFile);
			_ClangFormatText.ToolTip = clangFormatFile;
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_ScopeCombo.SelectionChanged -= OnScopeSelectionChanged;
			_LeafCombo.SelectionChanged -= OnLeafSelectionChanged;
			SelectedScopeChanged = null;
			SelectedLeafChanged = null;
			QuickButtonPressed = null;
			GoToLineRequested = null;
			ToggleCodeJumpsAnnotations = null;
			_ScopeCombo.Items.Clear();
			_LeafCombo.Items.Clear();
			_TargetCombo.Items.Clear();
			_ContextItem.Items.Clear();
		}
	}
}
