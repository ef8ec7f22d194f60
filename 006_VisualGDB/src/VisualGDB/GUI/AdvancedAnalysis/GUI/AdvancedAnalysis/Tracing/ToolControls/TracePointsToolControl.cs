using System;
using System.Windows;
using System.Windows.Controls;
using GalleRio.GUI;
using VelmeNex.WPF.Basics;
using VisualGDB.Add_In;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.ToolControls
{
	/// <summary>
	/// The Tracepoints tool window's control: the tracepoints of the tracing session and the events they recorded. It is
	/// attached to a session by Initialize; the tracing GUI host brings it up through the
	/// controller's ApplyView.
	/// </summary>
	public class TracePointsToolControl : UserControl, IToolWindowBase
	{
		/// <summary>The session the window shows and the last request that brought it up.</summary>
		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			ITracingSession _Session;
			ToolWindowActivationArgs _LastRequest;

			public ITracingSession Session
			{
				get { return _Session; }
				internal set
				{
					_Session = value;
					OnPropertyChanged(nameof(Session));
				}
			}

			/// <summary>The request that last brought the window up (which window, how it was activated).</summary>
			public ToolWindowActivationArgs LastRequest => _LastRequest;

			/// <summary>Raised when a request to bring the window up arrives.</summary>
			public event EventHandler<ToolWindowActivationArgs> ViewRequested;

			/// <summary>Takes a request of the tracing GUI host to show this window.</summary>
			public void ApplyView(ToolWindowActivationArgs e)
			{
				_LastRequest = e ?? throw new ArgumentNullException(nameof(e));
				OnPropertyChanged(nameof(LastRequest));
				ViewRequested?.Invoke(this, e);
			}
		}

		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(4) };
		bool _Disabled;

		public ControllerImpl Controller { get; } = new ControllerImpl();

		public TracePointsToolControl()
		{
			Content = _Status;
			Controller.ViewRequested += (s, e) => UpdateStatus(false);
			UpdateStatus(false);
		}

		/// <summary>Attaches the window to a tracing session (a live one or the replay of a trace file).</summary>
		public void Initialize(ITracingSession session)
		{
			Controller.Session = session;
			UpdateStatus(false);
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => !_Disabled && IsEnabled;

		public bool IsToolWindowVisible { get; private set; }

		void UpdateStatus(bool loadInProgress)
		{
			if (_Disabled)
				_Status.Text = "Tracepoints is not available.";
			else if (loadInProgress)
				_Status.Text = "Loading...";
			else if (Controller.Session == null)
				_Status.Text = "Start a tracing session to see its tracepoints.";
			else
				_Status.Text = "Tracing session: " + Controller.Session;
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
