using System.Windows.Controls;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// The machine that runs the debugged kernel (and, optionally, another one that builds for
	/// it). The machine is tested when the page is left: its kernel version is read, and with
	/// AutoSetupBuild the kernel's headers, symbols and compiler settings are set up as well, so
	/// the configuration page is not needed.
	/// </summary>
	public partial class LinuxKernelTargetPage : UserControl
	{
		public LinuxKernelTargetPage(bool customKernel)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, customKernel);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : WPFWizardPageController
		{
			readonly bool _CustomKernel;
			KnownKernelTarget _Target = new KnownKernelTarget();
			RemoteHostSettings _TargetMachine, _BuildMachine;
			bool _UseBuildMachine, _UseCustomGDB, _AutoSetupBuild = true;
			string _CustomGDBPath;

			public ControllerImpl(LinuxKernelTargetPage page, bool customKernel)
				: base(page, "Target machine")
			{
				_CustomKernel = customKernel;
				// A custom kernel is built by the project, so the running kernel's build
				// environment is not set up by default.
				_AutoSetupBuild = !customKernel;
			}

			/// <summary>Takes the target type (and any machine) chosen on the target type page.</summary>
			public void Initialize(KnownKernelTarget target)
			{
				_Target = target ?? new KnownKernelTarget();
				if (RemoteHostSettings.IsValid(_Target.Host))
					TargetMachine = _Target.Host;
				if (RemoteHostSettings.IsValid(_Target.ExtraBuildMachine))
				{
					UseBuildMachine = true;
					BuildMachine = _Target.ExtraBuildMachine;
				}
				if (_Target.CustomGDBPath != null)
				{
					UseCustomGDB = true;
					CustomGDBPath = _Target.CustomGDBPath;
				}
				OnPropertyChanged(nameof(Header));
			}

			public string Header => "Select the " + DescribeType(_Target.Type) + " that runs the kernel" + (_CustomKernel ? " you build" : "") + ".";

			static string DescribeType(KernelTargetType type)
			{
				switch (type)
				{
					case KernelTargetType.PhysicalMachine:
						return "physical machine";
					case KernelTargetType.EmbeddedDevice:
						return "embedded device";
					default:
						return "virtual machine";
				}
			}

			public RemoteHostSettings TargetMachine
			{
				get => _TargetMachine;
				set { _TargetMachine = value; OnPropertyChanged(nameof(TargetMachine)); RaiseInputsValidChangedEvent(); }
			}

			public bool UseBuildMachine
			{
				get => _UseBuildMachine;
				set { _UseBuildMachine = value; OnPropertyChanged(nameof(UseBuildMachine)); RaiseInputsValidChangedEvent(); }
			}

			public RemoteHostSettings BuildMachine
			{
				get => _BuildMachine;
				set { _BuildMachine = value; OnPropertyChanged(nameof(BuildMachine)); RaiseInputsValidChangedEvent(); }
			}

			public bool UseCustomGDB
			{
				get => _UseCustomGDB;
				set { _UseCustomGDB = value; OnPropertyChanged(nameof(UseCustomGDB)); RaiseInputsValidChangedEvent(); }
			}

			public string CustomGDBPath
			{
				get => _CustomGDBPath;
				set { _CustomGDBPath = value; OnPropertyChanged(nameof(CustomGDBPath)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>With it set, the configuration page is skipped (see the wizard's page visibility).</summary>
			public bool AutoSetupBuild
			{
				get => _AutoSetupBuild;
				set { _AutoSetupBuild = value; OnPropertyChanged(nameof(AutoSetupBuild)); RaiseUpdatePageVisibilityEvent(); }
			}

			/// <summary>The settings the machine was tested with when the page was left.</summary>
			public KernelTargetSettings TargetSettings { get; private set; }

			KnownKernelTarget EffectiveTarget => new KnownKernelTarget
			{
				Type = _Target.Type,
				Version = _Target.Version,
				Host = _TargetMachine,
				ExtraBuildMachine = _UseBuildMachine ? _BuildMachine : null,
				CustomGDBPath = _UseCustomGDB && !string.IsNullOrEmpty(_CustomGDBPath) ? _CustomGDBPath : null,
			};

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!RemoteHostSettings.IsValid(_TargetMachine))
					return "Please select the machine that runs the kernel";
				if (_UseBuildMachine && !RemoteHostSettings.IsValid(_BuildMachine))
					return "Please select the build machine";
				if (_UseCustomGDB && string.IsNullOrEmpty(_CustomGDBPath))
					return "Please enter the path of the custom GDB";
				return null;
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Advance)
					TargetSettings = KernelTargetSettings.ResolveKernelTarget(EffectiveTarget, _AutoSetupBuild ? KernelTargetSettings.KernelResolveMode.Configure : KernelTargetSettings.KernelResolveMode.Default);
				base.CommitPage(commitMode);
			}
		}
	}
}
