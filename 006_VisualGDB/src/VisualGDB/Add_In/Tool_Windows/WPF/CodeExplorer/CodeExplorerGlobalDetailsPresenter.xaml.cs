/*
 * Connects a Code Explorer details pane to the ICodeExplorerGlobalDetailsView supplied through the
 * View dependency property. Each handler reads View when it runs, and most act on
 * SelectedDetailNode or on ActiveLookup. Locate, expand, copy, copy-all and clear-filter pass any
 * exception to MessageDialogs.HandleException, while cancel calls the view directly.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Interaction logic for CodeExplorerGlobalDetailsPresenter.xaml
	/// </summary>
	public partial class CodeExplorerGlobalDetailsPresenter : UserControl
	{
		/// <summary>
		/// Registered without default metadata, so View is null until the host sets or binds it,
		/// and handlers that use ?. then do nothing.
		/// </summary>
		public static readonly DependencyProperty ViewProperty = DependencyProperty.Register("View", typeof(ICodeExplorerGlobalDetailsView), typeof(CodeExplorerGlobalDetailsPresenter));

		public CodeExplorerGlobalDetailsPresenter()
		{
			this.InitializeComponent();
		}

		private void LocateDetailItem_Click(object sender, RoutedEventArgs e)
		{
			// Only a selected node that is an ILanguageEntityItem can be located; any other
			// selection is ignored.
			if (View?.SelectedDetailNode is ILanguageEntityItem item)
			{
				try
				{
					View?.ActiveLookup?.GoToItem(item.GetInternalID());
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}

		private void GoToDefinition_Click(object sender, RoutedEventArgs e)
		{
			if (View?.SelectedDetailNode is ILanguageEntityItem item)
			{
				// Navigation and its error handling are left to the shared
				// CodeExplorerGlobalsPresenter helper.
				CodeExplorerGlobalsPresenter.GoToDefinition(View?.ActiveLookup, item);
			}
		}

		private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (View?.SelectedDetailNode is ILanguageEntityItem item)
			{
				// A double-click acts on the current selection rather than on the element under
				// the pointer, just as the Go To Definition command does.
				CodeExplorerGlobalsPresenter.GoToDefinition(View?.ActiveLookup, item);
			}
		}

		public ICodeExplorerGlobalDetailsView View
		{
			get => (ICodeExplorerGlobalDetailsView)GetValue(ViewProperty);
			set => SetValue(ViewProperty, value);
		}

		private void ExpandOneLevel_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				View?.ExpandOneLevel();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void Copy_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				View?.SelectedDetailNode?.Copy();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void CopyAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Copies every top-level detail node that is a SemanticTreeNode, together with its
				// subtree, as one block of text.
				SemanticTreeNode.Copy(View.DetailNodes.Nodes.OfType<SemanticTreeNode>().ToArray());
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void CancelSearch_Click(object sender, RoutedEventArgs e)
		{
			View.CancelDetailLoad();
		}

		private void ClearFilter_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				View.DetailFilterResetCommand.Action();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}
}
