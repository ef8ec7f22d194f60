using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.WPF.LinuxKernel;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// The last page of the kernel wizards: how GDB reaches the kernel (a virtual machine's GDB
	/// stub, KGDB over the network or a COM port, or JTAG), with the editor of the chosen way.
	/// </summary>
	public partial class LinuxKernelDebugSettingsPage : UserControl
	{
		public LinuxKernelDebugSettingsPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		/// <summary>
		/// A new editor of each way of connecting to a kernel, in the order they are offered. The
		/// property pages and the quick-debug window make their own set for each use.
		/// </summary>
		public static IKernelConnectionSettingsControl[] CreateSettingsEditors()
		{
			return new IKernelConnectionSettingsControl[]
			{
				new VirtualMachineConnectionEditor(),
				new KGDBoEConnectionSettingsControl.ControllerImpl(),
				new KGDBoCConnectionSettingsControl.ControllerImpl(),
				new JTAGConnectionSettingsControl.ControllerImpl(),
			};
		}

		internal class ControllerImpl : WPFWizardPageController
		{
			IKernelConnectionSettingsControl[] _AllDebugConnectionEditors = CreateSettingsEditors();
			IKernelConnectionSettingsControl _DebugConnectionEditor;

			public ControllerImpl(LinuxKernelDebugSettingsPage page)
				: base(page, "Debug settings")
			{
				_DebugConnectionEditor = _AllDebugConnectionEditors[0];
			}

			/// <summary>
			/// New editors get the machines and the embedded release of the target, and the one
			/// that suits the target type is selected (a QEMU machine for a prebuilt image).
			/// </summary>
			public void Initialize(RemoteHostSettings targetHost, KernelDebugContext context, KnownKernelTarget target)
			{
				var editors = CreateSettingsEditors();
				foreach (var e in editors)
					e.SetDebugContext(context);

				var vm = (VirtualMachineConnectionEditor)editors[0];
				IKernelConnectionSettingsControl selected;
				switch (target?.Type ?? KernelTargetType.PrebuiltVM)
				{
					case KernelTargetType.PhysicalMachine:
						selected = editors.First(e => e.Icon == KernelConnectionModeIcon.Ethernet);
						break;
					case KernelTargetType.EmbeddedDevice:
						selected = editors.First(e => e.Icon == KernelConnectionModeIcon.JTAG);
						break;
					case KernelTargetType.ManualVM:
						vm.Engine = VirtualMachineConnectionEditor.VMware;
						selected = vm;
						break;
					default:
						vm.Engine = VirtualMachineConnectionEditor.Qemu;
						vm.VMFile = targetHost?.HostName;
						selected = vm;
						break;
				}

				AllDebugConnectionEditors = editors;
				DebugConnectionEditor = selected;
			}

			public IKernelConnectionSettingsControl[] AllDebugConnectionEditors
			{
				get => _AllDebugConnectionEditors;
				private set { _AllDebugConnectionEditors = value; OnPropertyChanged(nameof(AllDebugConnectionEditors)); }
			}

			public IKernelConnectionSettingsControl DebugConnectionEditor
			{
				get => _DebugConnectionEditor;
				set
				{
					if (_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged -= Editor_SettingsChanged;
					_DebugConnectionEditor = value;
					if (_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged += Editor_SettingsChanged;
					OnPropertyChanged(nameof(DebugConnectionEditor));
					RaiseInputsValidChangedEvent();
				}
			}

			void Editor_SettingsChanged(object sender, EventArgs e) => RaiseInputsValidChangedEvent();

			/// <summary>The connection as the selected editor has it.</summary>
			public KernelConnectionSettings Settings => _DebugConnectionEditor?.Settings;

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (_DebugConnectionEditor == null)
					return "Please select how the debugger connects to the kernel";
				return _DebugConnectionEditor.CheckInputsAndReturnErrorIfAny();
			}
		}
	}

	/// <summary>
	/// The editor of a virtual machine connection: GDB talks to the GDB stub of a QEMU or VMware
	/// machine, which is named by its QEMU machine name or its VMware .vmx file.
	/// </summary>
	public class VirtualMachineConnectionEditor : IKernelConnectionSettingsControl, INotifyPropertyChanged
	{
		public const string Qemu = "QEMU", VMware = "VMWare";

		string _Engine = Qemu, _VMFile;
		KernelConnectionSettings.VirtualMachine.VMBitness _Bitness = KernelConnectionSettings.VirtualMachine.VMBitness.AutoDetet;

		public string[] Engines => new[] { Qemu, VMware };

		public string Engine
		{
			get => _Engine;
			set { _Engine = value; Changed(nameof(Engine)); }
		}

		public string VMFile
		{
			get => _VMFile;
			set { _VMFile = value; Changed(nameof(VMFile)); }
		}

		void Changed(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		public event EventHandler SettingsChanged;

		public string Title => "Debug a virtual machine through its GDB stub";
		public string ShortLabel => "VM";
		public KernelConnectionModeIcon Icon => KernelConnectionModeIcon.VM;

		public KernelConnectionSettings Settings
		{
			get => new KernelConnectionSettings.VirtualMachine { Type = _Engine, VMFile = _VMFile, Bitness = _Bitness };
			set
			{
				if (value is KernelConnectionSettings.VirtualMachine vm)
				{
					_Bitness = vm.Bitness;
					Engine = vm.Type ?? Qemu;
					VMFile = vm.VMFile;
				}
			}
		}

		public bool IsSupported(KernelConnectionSettings settings) => settings is KernelConnectionSettings.VirtualMachine;

		public string CheckInputsAndReturnErrorIfAny()
		{
			if (string.IsNullOrEmpty(_VMFile))
				return "Please specify the virtual machine";
			return null;
		}

		/// <summary>The machine is named by its own file, so the hosts of the context are not needed.</summary>
		public void SetDebugContext(KernelDebugContext context)
		{
		}
	}
}
