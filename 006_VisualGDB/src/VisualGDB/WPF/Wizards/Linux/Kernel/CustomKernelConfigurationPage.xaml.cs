using System;
using System.Windows.Controls;
using ZalmeZa.Commands;

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
	/// <summary>
	/// The sources of a custom kernel project: where the kernel tree is on the build machine, how
	/// much of it the project lists, and the GDB that debugs the kernel built from it.
	/// </summary>
	public partial class CustomKernelConfigurationPage : UserControl
	{
		public CustomKernelConfigurationPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : WPFWizardPageController
		{
			RemoteHostSettings _TargetHost, _BuildHost;
			string _SourceDirectory, _CustomGDBPath, _ProjectLocation;
			bool _UseCustomGDB, _UseAdvancedProjectSubsystem = true;
			KernelWizardSettings.KernelSourceImportMode _ImportMode = KernelWizardSettings.KernelSourceImportMode.ImportKernelWithoutDrivers;

			public ControllerImpl(CustomKernelConfigurationPage page)
				: base(page, "Kernel sources")
			{
			}

			public Array ImportModes => Enum.GetValues(typeof(KernelWizardSettings.KernelSourceImportMode));

			/// <summary>Takes the machines and GDB chosen so far, and the project's location.</summary>
			public void ApplyHostInfo(RemoteHostSettings targetHost, RemoteHostSettings buildHost, string projectLocation, CommandLineAction gdbAction)
			{
				_TargetHost = targetHost;
				_BuildHost = buildHost;
				_ProjectLocation = projectLocation;
				if (!string.IsNullOrEmpty(gdbAction?.Command))
				{
					UseCustomGDB = true;
					CustomGDBPath = gdbAction.Command;
				}
				OnPropertyChanged(nameof(Summary));
			}

			RemoteHostSettings EffectiveHost => RemoteHostSettings.IsValid(_BuildHost) ? _BuildHost : _TargetHost;

			public string Summary => "The kernel is built on " + (EffectiveHost?.ToString() ?? "the build machine") + " and the project is created in " + _ProjectLocation + ".";

			public string SourceDirectory
			{
				get => _SourceDirectory;
				set { _SourceDirectory = value; OnPropertyChanged(nameof(SourceDirectory)); RaiseInputsValidChangedEvent(); }
			}

			public KernelWizardSettings.KernelSourceImportMode ImportMode
			{
				get => _ImportMode;
				set { _ImportMode = value; OnPropertyChanged(nameof(ImportMode)); }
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

			public bool UseAdvancedProjectSubsystem
			{
				get => _UseAdvancedProjectSubsystem;
				set { _UseAdvancedProjectSubsystem = value; OnPropertyChanged(nameof(UseAdvancedProjectSubsystem)); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrEmpty(_SourceDirectory))
					return "Please enter the kernel source directory";
				if (_UseCustomGDB && string.IsNullOrEmpty(_CustomGDBPath))
					return "Please enter the path of the custom GDB";
				return null;
			}

			/// <summary>
			/// Checks that the source directory holds a kernel tree on the build machine, puts the
			/// custom GDB into the settings and returns the source settings; the source directory
			/// is also given back as the main source directory of the source import.
			/// </summary>
			public KernelWizardSettings.SourceSettings TestAndUpdateTargetSettings(ref KernelTargetSettings settings, out string mainSourceDirectory)
			{
				string dir = _SourceDirectory.TrimEnd('/');
				using (var machine = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(EffectiveHost, AccessFlags8.None, null))
				{
					if (!machine.FileExists(dir + "/" + CustomKernelBuilder.KernelSourceProbeFile))
						throw new Exception(dir + " on " + EffectiveHost + " does not contain Linux kernel sources (" + CustomKernelBuilder.KernelSourceProbeFile + " is missing)");
				}

				settings.GdbAction = _UseCustomGDB && !string.IsNullOrEmpty(_CustomGDBPath) ? new CommandLineAction { Command = _CustomGDBPath } : settings.GdbAction;
				mainSourceDirectory = dir;
				return new KernelWizardSettings.SourceSettings { ImportMode = _ImportMode, TargetDirectory = dir };
			}
		}
	}
}
