/*
 * Code-behind for a source bar that docks to the top: each click handler casts the clicked
 * element's DataContext to a fix model or bar button and runs it, reporting any exception through
 * MessageDialogs.
 */
using System.Windows.Controls;
using GalleRio.CppEngine;

namespace VisualGDB.WPF.SourceBars
{
	/// <summary>
	/// Interaction logic for TopSourceBar.xaml
	/// </summary>
	public partial class TopSourceBar
	{
		public TopSourceBar()
		{
			InitializeComponent();
			// Takes effect only when a DockPanel is the parent.
			DockPanel.SetDock(this, System.Windows.Controls.Dock.Top);
		}

		private void QuickFix_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				(((sender as System.Windows.FrameworkElement)?.DataContext) as IBasicTopBarFixModel)?.Execute();
			}
			catch (System.Exception f)
			{
				MessageDialogs.HandleException(f);
			}
		}

		private void DynamicButton_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				(((sender as System.Windows.FrameworkElement)?.DataContext) as ITopBarButton)?.HandleClick();
			}
			catch (System.Exception f)
			{
				MessageDialogs.HandleException(f);
			}
		}
	}
}
