/*
 * Second of three manual VM wizard pages: it tells the user to resume the VM after its
 * configuration file was edited. The page can't be left until MachineResumed is set.
 */
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace VisualGDB.VM.ManualVMWizard
{
	/// <summary>
	/// Interaction logic for ResumeVMPage.xaml
	/// </summary>
	internal partial class ResumeVMPage : UserControl
	{
		public ResumeVMPage(BuildOptions rq)
		{
			Controller = new ControllerImpl(this, rq);
			InitializeComponent();
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : VisualGDB.WPF.Wizards.WPFWizardPageController
		{
			BuildOptions _Request;
			bool _MachineResumed;

			public ControllerImpl(UIElement control, BuildOptions rq)
				: base(control, "Resume VM")
			{
				_Request = rq;
			}

			public string Header => $"Resume {Path.GetFileNameWithoutExtension(_Request.Name)} (2/3)";

			public string IntroText => $"VisualKernel has edited the {Path.GetFileName(_Request.Name)} file, enabling the debugging.";

			public string IntroText2 => $"Please use the VMWare GUI to resume or start the machine, so that the configuration changes will take effect.";

			public bool MachineResumed
			{
				get => _MachineResumed;
				// Raising the inputs-valid event makes the wizard run the check below again
				// whenever the flag flips.
				set { _MachineResumed = value; OnPropertyChanged(nameof(MachineResumed)); RaiseInputsValidChangedEvent(); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// The resume check comes before the base validation, so its message takes
				// priority.
				if (!_MachineResumed)
					return "Please resume or start the virtual machine.";

				return base.CheckInputsAndReturnErrorIfAny();
			}
		}
	}
}
