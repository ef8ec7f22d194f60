using System.Linq;
using System.Windows.Controls;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// The kind of machine that runs the debugged kernel. A machine that is set up already may be
	/// picked here: it is tested when the page is left, and the target page is then skipped.
	/// </summary>
	public partial class LinuxKernelTargetTypePage : UserControl
	{
		public LinuxKernelTargetTypePage(PageHostContext context, bool customKernel)
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this, context, customKernel);
		}

		internal ControllerImpl Controller { get; }

		public class TargetTypeItem
		{
			public KernelTargetType Type { get; set; }
			public string Title { get; set; }
			public string Description { get; set; }
		}

		internal class ControllerImpl : WPFWizardPageController
		{
			readonly PageHostContext _Context;
			readonly bool _CustomKernel;
			TargetTypeItem _SelectedTargetType;
			bool _UseConfiguredMachine;
			RemoteHostSettings _ConfiguredMachine;

			public ControllerImpl(LinuxKernelTargetTypePage page, PageHostContext context, bool customKernel)
				: base(page, "Target type")
			{
				_Context = context;
				_CustomKernel = customKernel;
				TargetTypes = new[]
				{
					new TargetTypeItem { Type = KernelTargetType.PrebuiltVM, Title = "A virtual machine from a prebuilt image", Description = "A QEMU machine made from a downloaded image, with the kernel and its symbols known in advance." },
					new TargetTypeItem { Type = KernelTargetType.ManualVM, Title = "A virtual machine you set up", Description = "A VMware or QEMU machine with a Linux distribution you installed; its GDB stub is switched on for debugging." },
					new TargetTypeItem { Type = KernelTargetType.PhysicalMachine, Title = "A physical machine", Description = "A computer reached over SSH and debugged over the network (KGDBoE) or a COM port (KGDBoC)." },
					new TargetTypeItem { Type = KernelTargetType.EmbeddedDevice, Title = "An embedded device", Description = "A board debugged over JTAG, with the kernel built by its vendor's toolchain." },
				};
				_SelectedTargetType = TargetTypes[0];
			}

			public TargetTypeItem[] TargetTypes { get; }

			public TargetTypeItem SelectedTargetType
			{
				get => _SelectedTargetType;
				set { _SelectedTargetType = value; OnPropertyChanged(nameof(SelectedTargetType)); RaiseInputsValidChangedEvent(); }
			}

			public bool UseConfiguredMachine
			{
				get => _UseConfiguredMachine;
				set { _UseConfiguredMachine = value; OnPropertyChanged(nameof(UseConfiguredMachine)); RaiseInputsValidChangedEvent(); RaiseUpdatePageVisibilityEvent(); }
			}

			public RemoteHostSettings ConfiguredMachine
			{
				get => _ConfiguredMachine;
				set { _ConfiguredMachine = value; OnPropertyChanged(nameof(ConfiguredMachine)); RaiseInputsValidChangedEvent(); RaiseUpdatePageVisibilityEvent(); }
			}

			/// <summary>The target as chosen here; without a machine it is left for the target page to configure.</summary>
			public KnownKernelTarget EffectiveTarget => new KnownKernelTarget
			{
				Type = _SelectedTargetType?.Type ?? KernelTargetType.PrebuiltVM,
				Host = HideNormalTargetPage ? _ConfiguredMachine : null,
			};

			/// <summary>True when a set-up machine was picked here, so the target page has nothing to ask.</summary>
			public bool HideNormalTargetPage => _UseConfiguredMachine && RemoteHostSettings.IsValid(_ConfiguredMachine);

			/// <summary>The settings the picked machine was tested with when the page was left.</summary>
			public KernelTargetSettings TestedTargetSettings { get; private set; }

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (_SelectedTargetType == null)
					return "Please select the target type";
				if (_UseConfiguredMachine && !RemoteHostSettings.IsValid(_ConfiguredMachine))
					return "Please select the machine to debug";
				return null;
			}

			/// <summary>
			/// Leaving the page forward tests the picked machine (once per wizard; the result is
			/// kept in the page context). A custom kernel is only inspected, since it is built
			/// later; a module's kernel is configured (headers and release imported).
			/// </summary>
			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				if (commitMode == PageBase.CommitMode.Advance && HideNormalTargetPage)
				{
					if (!_Context.TryGetTestedTarget(_ConfiguredMachine, null, out var tested))
					{
						tested = KernelTargetSettings.ResolveKernelTarget(EffectiveTarget, _CustomKernel ? KernelTargetSettings.KernelResolveMode.Inspect : KernelTargetSettings.KernelResolveMode.Configure);
						_Context.RememberTestedTarget(tested);
					}
					TestedTargetSettings = tested;
				}
				base.CommitPage(commitMode);
			}
		}
	}
}
