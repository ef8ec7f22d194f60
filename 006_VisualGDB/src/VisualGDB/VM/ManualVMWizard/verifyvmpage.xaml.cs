/*
 * Third wizard page: it polls every 500 ms for the GDB port the VM reports and allows moving on
 * once a nonzero port is found. The view's DispatcherTimer is switched by Loaded, Unloaded and
 * IsVisible changes, and a tick calls Controller.Update only while the page is visible. Update
 * asks the VMWare helpers for the debug port while State is Checking. A failure is logged and
 * retried on the next tick, and a success sets State to Succeeded, which stops polling and lets
 * validation pass.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Windows.Threading;

using Dravidor;



namespace VisualGDB.VM.ManualVMWizard
{
	/// <summary>
	/// Interaction logic for VerifyVMPage.xaml
	/// </summary>
	internal partial class VerifyVMPage : UserControl
	{
		DispatcherTimer _Timer;

		public VerifyVMPage(BuildOptions rq)
		{
			_Timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Normal, UpdateTimer_Click, Dispatcher.CurrentDispatcher);
			Controller = new ControllerImpl(this, rq);
			InitializeComponent();
			this.Unloaded += VerifyVMPage_Unloaded;
			this.Loaded += VerifyVMPage_Loaded;
		}

		private void VerifyVMPage_Loaded(object sender, RoutedEventArgs e)
		{
			_Timer.IsEnabled = IsVisible;
		}

		private void UpdateTimer_Click(object sender, EventArgs e)
		{
			// Guards ticks that arrive after the page is hidden but before the timer is switched
			// off.
			if (IsVisible)
				Controller?.Update();
		}

		private void VerifyVMPage_Unloaded(object sender, RoutedEventArgs e)
		{
			_Timer.IsEnabled = false;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);
			// Keeps the timer in step with visibility, so switching wizard pages without unloading
			// also pauses polling.
			if (e.Property == UserControl.IsVisibleProperty)
				if (e.NewValue is bool isVisible)
					_Timer.IsEnabled = isVisible;
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : VisualGDB.WPF.Wizards.WPFWizardPageController
		{
			readonly BuildOptions _Request;
			int _DetectedPort;

			public int DetectedPort { get => _DetectedPort; set { _DetectedPort = value; OnPropertyChanged(nameof(DetectedPort)); } }

			public enum VMState
			{
				Checking,
				Succeeded
			}

			public string IntroText => "VisualKernel is waiting for the VM to confirm that it started the GDB server...";

			public ControllerImpl(UIElement control, BuildOptions rq)
				: base(control, "Verify VM")
			{
				_Request = rq;
			}

			VMState _State;
			public VMState State
			{
				get => _State;
				set { _State = value; OnPropertyChanged(nameof(State)); RaiseInputsValidChangedEvent(); }
			}

			public string VMName => Path.GetFileNameWithoutExtension(_Request.Name);

			public override string CheckInputsAndReturnErrorIfAny()
			{
				switch (State)
				{
					case VMState.Succeeded:
						return null;
					default:
						return $"{Path.GetFileNameWithoutExtension(_Request.Name)} has not reported a valid gdb port";
				}
			}

			public override void PreparePage(PageBase.ActivationMode activationMode)
			{
				base.PreparePage(activationMode);

				// Every activation restarts detection, so coming back to the page checks the port
				// again.
				State = VMState.Checking;
			}
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				base.CommitPage(commitMode);
			}

			public void Update()
			{
				// Once Succeeded, no further detection runs.
				if (State == VMState.Checking)
				{
					VMWareHelpers helpers = Backend.RegularExpressionCollection.Instance.LinuxKernel.MakeVMWareHelpers();

					int port = 0;
					// An exception leaves port at 0, so State stays Checking and the next tick
					// tries again.
					try { port = helpers.DetectDebugPort(_Request.Name, _Request.IsEnabled); }
					catch (Exception ex) { Logger.Logger3.LogException(ex, "failed to extract GDB port for " + _Request.Name); }

					if (port != 0)
					{
						// State is set before DetectedPort, so validation is raised before the
						// port appears.
						State = VMState.Succeeded;
						DetectedPort = port;
					}
				}
			}

			internal void ShowLog()
			{
				try
				{
					// Opens the auto-install log for this VM through the shell; any failure is
					// shown through MessageDialogs.
					Process.Start(VMWareHelpers.AutoInstallVMLogFilePath(_Request.Name));
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}
		}

		private void ViewLog_Click(object sender, RoutedEventArgs e)
		{
			Controller.ShowLog();
		}

		private void ShowHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.VMDebugging);
		}
	}
}
