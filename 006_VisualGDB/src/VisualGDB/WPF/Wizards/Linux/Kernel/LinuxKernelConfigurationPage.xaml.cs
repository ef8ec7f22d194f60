using System;
using System.Windows.Controls;
using VisualGDB.LinuxKernel;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// Sets up the build environment of a kernel module: the kernel build directory the module is
	/// built against, the kernel's symbols and the compiler settings. Used when the target page did
	/// not set it up already.
	/// </summary>
	public partial class LinuxKernelConfigurationPage : UserControl
	{
		public LinuxKernelConfigurationPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : WPFWizardPageController
		{
			RemoteHostSettings _TargetHost, _BuildHost;
			KernelVersion _Version;
			bool _UseCustomBuildDirectory, _UseCustomGDB;
			string _CustomBuildDirectory, _CustomGDBPath;

			public ControllerImpl(LinuxKernelConfigurationPage page)
				: base(page, "Kernel build settings")
			{
			}

			/// <summary>Takes the machines, the kernel version found on the target and the GDB chosen so far.</summary>
			public void ImportBasicSettings(RemoteHostSettings targetHost, RemoteHostSettings buildHost, KernelVersion version, CommandLineAction gdbAction)
			{
				_TargetHost = targetHost;
				_BuildHost = buildHost;
				_Version = version;
				if (!string.IsNullOrEmpty(gdbAction?.Command))
				{
					UseCustomGDB = true;
					CustomGDBPath = gdbAction.Command;
				}
				OnPropertyChanged(nameof(Summary));
			}

			public string Summary
			{
				get
				{
					string machine = _TargetHost?.ToString() ?? "the target";
					string kernel = _Version.IsValid ? "Linux " + _Version.Release : "an unknown kernel";
					string build = RemoteHostSettings.IsValid(_BuildHost) ? ", built on " + _BuildHost : "";
					return machine + " runs " + kernel + build + ".";
				}
			}

			public bool UseCustomBuildDirectory
			{
				get => _UseCustomBuildDirectory;
				set { _UseCustomBuildDirectory = value; OnPropertyChanged(nameof(UseCustomBuildDirectory)); RaiseInputsValidChangedEvent(); }
			}

			public string CustomBuildDirectory
			{
				get => _CustomBuildDirectory;
				set { _CustomBuildDirectory = value; OnPropertyChanged(nameof(CustomBuildDirectory)); RaiseInputsValidChangedEvent(); }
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

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (_UseCustomBuildDirectory && string.IsNullOrEmpty(_CustomBuildDirectory))
					return "Please enter the kernel build directory";
				if (_UseCustomGDB && string.IsNullOrEmpty(_CustomGDBPath))
					return "Please enter the path of the custom GDB";
				return null;
			}

			/// <summary>
			/// Sets up the kernel's build environment on the machines given to ImportBasicSettings
			/// and replaces the settings with the result. A custom build directory must hold the
			/// kernel's Makefile on the build machine; it then takes the place of the found one.
			/// </summary>
			public void TestAndUpdateTargetSettings(ref KernelTargetSettings settings)
			{
				var target = new KnownKernelTarget
				{
					Host = _TargetHost,
					ExtraBuildMachine = RemoteHostSettings.IsValid(_BuildHost) ? _BuildHost : null,
					Version = _Version,
					CustomGDBPath = _UseCustomGDB && !string.IsNullOrEmpty(_CustomGDBPath) ? _CustomGDBPath : null,
				};
				var result = KernelTargetSettings.ResolveKernelTarget(target, KernelTargetSettings.KernelResolveMode.Configure);

				if (_UseCustomBuildDirectory)
				{
					string dir = _CustomBuildDirectory.TrimEnd('/');
					using (var machine = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(result.EffectiveHost, AccessFlags8.None, null))
					{
						if (!machine.FileExists(dir + "/Makefile"))
							throw new Exception(dir + " on " + result.EffectiveHost + " is not a kernel build directory (it has no Makefile)");
					}
					result.ConfigPath = dir;
				}

				settings = result;
			}
		}
	}
}
