using System.Windows;
using System.Windows.Controls;
using System.IO;

using Dravidor;

namespace VisualGDB.VM.ManualVMWizard
{
	/// <summary>
	/// Interaction logic for SuspendVMPage.xaml
	/// </summary>
	internal partial class SuspendVMPage : UserControl
	{
		public SuspendVMPage(BuildOptions rq)
		{
			Controller = new ControllerImpl(this, rq);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : VisualGDB.WPF.Wizards.WPFWizardPageController
		{
			/// <summary>
			/// The VM configuration file whose name is shown and which is edited on leaving this page.
			/// </summary>
			readonly BuildOptions _Request;
			bool _MachineSuspended;

			public ControllerImpl(UIElement control, BuildOptions rq)
				: base(control, "Suspend VM")
			{
				_Request = rq;
			}

			public string Header => "Suspend " + Path.GetFileNameWithoutExtension(_Request.Name) + " (1/3)";
			public string IntroText => "VisualKernel can automatically configure " + Path.GetFileNameWithoutExtension(_Request.Name) + " for debugging, however it needs to be stopped first.";
			public string IntroText2 => "Please use the VMWare GUI to suspend (pause) the machine or stop it entirely. Once the machine is stopped, it VisualKernel will automatically edit its configuration to enable debugging.";
			public bool MachineSuspended
			{
				get => _MachineSuspended;
				set { _MachineSuspended = value; OnPropertyChanged(nameof(MachineSuspended)); RaiseInputsValidChangedEvent(); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!MachineSuspended)
					return "Please suspend or stop the virtual machine.";

				return base.CheckInputsAndReturnErrorIfAny();
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				// The file is edited when moving on to the next page, so the VM is resumed and
				// verified with debugging enabled.
				if (commitMode == PageBase.CommitMode.Advance)
					VMWareHelpers.Install(_Request);

				base.CommitPage(commitMode);
			}
		}
	}
}
