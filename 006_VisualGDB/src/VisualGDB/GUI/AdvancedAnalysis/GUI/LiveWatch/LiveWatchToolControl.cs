using System;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VisualGDBExtensibility.LiveWatch;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch
{
	/// <summary>
	/// The Live Watch tool window's control. It shows the load status of the window; the
	/// breakpoint editor of a node talks to it through IBreakpointEditingContext.
	/// </summary>
	public class LiveWatchToolControl : UserControl, IToolWindowBase
	{
		/// <summary>
		/// The value breakpoint being edited in the popup of a node.
		/// </summary>
		public interface IBreakpointEditingContext
		{
			string VariableName { get; }
			bool HasBreakpoint { get; set; }
			ScalarComparisonMode Mode { get; set; }
			string Argument { get; set; }
			void OnPopupClosed(object sender, EventArgs e);
		}

		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };
		bool _Disabled;

		public LiveWatchToolControl()
		{
			Content = _Status;
			UpdateStatus(false);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => !_Disabled && IsEnabled;

		public bool IsToolWindowVisible { get; private set; }

		void UpdateStatus(bool loadInProgress)
		{
			_Status.Text = _Disabled ? "Live Watch is not available." : loadInProgress ? "Loading..." : "Start debugging to see the live variables.";
		}

		public void OnToolWindowActivating()
		{
			Focus();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
			_Disabled = true;
			Dispatcher.BeginInvoke(new Action(() => UpdateStatus(false)));
		}

		public void OnShownViaMenuCommand()
		{
			IsToolWindowVisible = true;
		}

		public void OnToolWindowClosed()
		{
			IsToolWindowVisible = false;
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
			IsToolWindowVisible = isVisible;
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			UpdateStatus(loadInProgress);
		}
	}
}
