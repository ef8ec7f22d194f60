/*
 * A modal dialog that shows build errors and suggested fixes from an
 * AdvancedBuildRepairController, set as its DataContext. It switches between the errors and fixes
 * views and runs or cancels advanced analysis actions. When OK is pressed in the errors view, the
 * user may choose to review the fixes first; otherwise the fixes are applied. Any exception keeps
 * the window open.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using VisualGDB.Backend.AdvancedBuildLogs.Repair;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class BuildErrorRepairWindow : Window
	{
		private BuildErrorRepairWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
			// The window position is saved and restored under the error-repair window key.
			CommonGUIPreferences.ManageWindowLocation(this, PreferenceKeys.WindowKeys.ErrorRepairWindow, WindowLocationKeys.Default);
		}

		AdvancedBuildRepairController Controller => DataContext as AdvancedBuildRepairController;

		public static void Run(AdvancedBuildRepairController controller)
		{
			var wnd = new BuildErrorRepairWindow() { DataContext = controller };
			HostHelpers.ShowWindowDialog(wnd);
		}

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			try
			{
				if (Controller.ViewMode == AdvancedBuildRepairController.ViewModeEnum.Errors && MessageDialogs.AskYesNo("Would you like to review the suggested fixes before applying them?"))
				{
					Controller.ViewMode = AdvancedBuildRepairController.ViewModeEnum.Fixes;
					// Cancelling the OK event keeps the dialog open so the fixes view can be
					// reviewed.
					e.Cancel = true;
				}
				else
					Controller.CompleteRepair();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
				e.Cancel = true;
			}
		}

		private void AdvancedAnalysisAction_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Each action button's DataContext is its analysis action. Elements bound to
				// anything else do nothing.
				var action = (sender as FrameworkElement)?.DataContext as IAdvancedBuildErrorAnalysisAction;
				if (action != null)
					Controller.PerformAdvancedAnalysis(action);
			}
			catch (Exception ex)
			{
				MessageDialogs.ReportUnhandled(ex, true);
			}
		}

		private void CancelAnalysis_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			try
			{
				// Does nothing if no analysis is currently running.
				Controller.ActiveAnalysisAction?.Cancel();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void ShowSuggestedFixes_Click(object sender, RoutedEventArgs e)
		{
			Controller.ViewMode = AdvancedBuildRepairController.ViewModeEnum.Fixes;
		}

		private void ShowErrors_Click(object sender, RoutedEventArgs e)
		{
			Controller.ViewMode = AdvancedBuildRepairController.ViewModeEnum.Errors;
		}
	}
}
