using System;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI
{
	/// <summary>
	/// A tool window's control with a status line: the unavailable text once the window is
	/// disabled, "Loading..." while its content loads, else the text StatusText gives.
	/// </summary>
	public abstract class StatusToolControl : UserControl, IToolWindowBase
	{
		protected readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };
		readonly string _UnavailableText;
		bool _Disabled;

		protected StatusToolControl(string unavailableText)
		{
			_UnavailableText = unavailableText;
		}

		/// <summary>The status while the window is available and not loading.</summary>
		protected abstract string StatusText { get; }

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => !_Disabled && IsEnabled;

		public bool IsToolWindowVisible { get; private set; }

		protected void UpdateStatus(bool loadInProgress)
		{
			_Status.Text = _Disabled ? _UnavailableText : loadInProgress ? "Loading..." : StatusText;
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
