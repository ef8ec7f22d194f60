/*
 * Backs a WPF wizard page where the user picks an Espressif toolchain, an ESP-IDF checkout, a
 * device and serial-port settings. The code-behind handles the Python and Git buttons, and each
 * one ends by asking the controller to re-check the environment. ControllerImpl is the binding
 * target. Whenever the embedded toolchain controller reports a change, it rebuilds the toolchain
 * info, the warning text, the Python/Git flags and the device list. On commit it checks the CMake
 * layout and saves preferences; on Finish it also saves the toolchain choice and may set up a
 * Python environment.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using static VisualGDB.Common_GUI.WPF.AdvancedToolchainSelectionControl;
using VisualGDB.Backend.NewToolchainEngine;
using System.IO;
using VisualGDB.WPF.Embedded;
using MeldeTia.Tools;
using static VisualGDB.WPF.Embedded.IDFCheckoutDatabase;
using System.ComponentModel;

namespace VisualGDB.WPF.Wizards.Embedded.ESPIDF
{
	internal partial class IDFToolchainSelectionPage : UserControl
	{
		public IDFToolchainSelectionPage()
		{
			InitializeComponent();
			// The same instance becomes both the DataContext and Controller, so XAML bindings
			// resolve against the controller's properties.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// The toolchains the page offers: Espressif toolchains built on this machine (Xtensa
		/// ones, such as xtensa-esp32-elf or xtensa-lx106-elf, and the RISC-V riscv32-esp-elf).
		/// Download and import shortcuts are not toolchains yet and stay listed.
		/// </summary>
		static BuildTarget EspressifToolchains => new BuildTarget(BSPEngine.ToolchainType.Embedded, (ZalmeZa.Commands.RemoteHostSettings)null) { Filter = IsEspressifToolchain };

		/// <summary>
		/// Entries that are not ManagedToolchain always pass. Managed ones pass only with a GNU
		/// target ID that starts with "xtensa-" or contains "-esp": "riscv32-esp-elf" passes
		/// through Contains, while "arm-none-eabi" or a null ID is rejected.
		/// </summary>
		static bool IsEspressifToolchain(ISelectableToolchain toolchain)
		{
			if (!(toolchain is ManagedToolchain managed))
				return true;
			string target = managed.BSPToolchain?.Toolchain?.GNUTargetID;
			return target != null && (target.StartsWith("xtensa-") || target.Contains("-esp"));
		}

		/// <summary>
		/// Shared by both download buttons. The re-check afterwards refreshes MissingPython and
		/// MissingGit, and any failure is shown in a dialog instead of escaping the click handler.
		/// </summary>
		void DoGetPython(PackageDownloader.AuxiliaryPackageType type)
		{
			try
			{
				PythonEnvironments.InstallPython(type);
				Controller.ValidatePythonAndGitEnvironment();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		/// <summary>
		/// Same pattern as DoGetPython, but lets the user point at an existing Python installation.
		/// </summary>
		private void LocatePython_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				PythonEnvironments.LocatePython();
				Controller.ValidatePythonAndGitEnvironment();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void DownloadPython_Click(object sender, RoutedEventArgs e)
		{
			DoGetPython(PackageDownloader.AuxiliaryPackageType.python27);
		}

		private void DownloadPython3_Click(object sender, RoutedEventArgs e)
		{
			DoGetPython(PackageDownloader.AuxiliaryPackageType.python3);
		}

		/// <summary>
		/// The Locate behavior asks the user for git, and the following re-check updates
		/// MissingGit.
		/// </summary>
		private void LocateGit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.Locate);
				Controller.ValidatePythonAndGitEnvironment();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		public class ControllerImpl : VisualGDB.WPF.Wizards.WPFWizardPageController
		{
			private bool _UsesCMake;
			private string[] _AvailableDevices;
			private string _SelectedDevice;
			private Controller _ToolchainController;
			private IDFCheckout _SelectedCheckout;
			private string _ToolchainWarning;
			/// <summary>
			/// Rebuilt by ToolchainController_PropertyChanged; CommitPage, RequiresCMake,
			/// CompatibleWithCMake and ValidatePythonAndGitEnvironment read it, so they depend on
			/// that handler having run.
			/// </summary>
			private EspressifToolchainInfo _ToolchainInfo;
			private bool _MissingPython;
			private bool _MissingGit;
			/// <summary>
			/// Its fields are persisted under the given settings key and read back by the
			/// constructor on the next wizard run.
			/// </summary>
			private class Preferences : SettingsStore
			{
				public string COMPort;
				public bool EnableTerminal;
				public int BaudRate;
				public string DefaultIDFVersion;
				public Preferences() : base("Wizards\\ESPIDF\\Target")
				{
				}
			}

			private readonly Preferences _Preferences = new Preferences();
			private string _COMPort;
			private int _BaudRate;
			private bool _EnableRawTerminal;

			/// <summary>
			/// Restores the last saved values; a BaudRate of 0, as when nothing was saved yet,
			/// falls back to 115200.
			/// </summary>
			public ControllerImpl(UIElement control) : base(control, "Toolchain")
			{
				COMPort = _Preferences.COMPort;
				EnableRawTerminal = _Preferences.EnableTerminal;
				BaudRate = _Preferences.BaudRate;
				if (BaudRate == 0)
					BaudRate = 115200;
			}

			public override void PreparePage(PageBase.ActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// The toolchain controller is created only on the first Activate, so later
				// activations keep the same selection and event subscription.
				if (activationMode == PageBase.ActivationMode.Activate && ToolchainController == null)
					ToolchainController = new Controller(EspressifToolchains, DefaultSettings.Instance, "ESPIDF");
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				// The CMake layout checks run only when a CMake project is requested and no
				// compatibility warning is already shown.
				if (UsesCMake && !ShowCMakeWarning)
				{
					if (!_ToolchainInfo.SupportsCMake)
						throw new Exception("The selected toolchain is not compatible with CMake. Please install the latest MinGW-based toolchain.");

					var sdkDir = SelectedCheckout?.Subdirectory;
					if (sdkDir == null)
						throw new Exception("No ESP-IDF checkout selected.");

					string basePath;
					// A checkout path starting with "/" is mapped through the toolchain's
					// source-directory mapping. Any other path is taken as relative to the
					// toolchain location with slashes converted, e.g. Location "C:\T" and
					// "esp-idf/v4" give "C:\T\esp-idf\v4".
					if (sdkDir.StartsWith("/"))
					{
						var mt = SelectedToolchain;
						basePath = mt?.ComputedToolchain.SourceDirMapping.GDBSourcePathToLocalSourcePath(sdkDir, new BuildVariableResolver(), false, false);
					}
					else
						basePath = Path.Combine(SelectedToolchain.ComputedToolchain.Location, sdkDir.Replace('/', '\\'));

					string projectFile = Path.Combine(basePath, @"tools\cmake\project.cmake");
					// Looks for project.cmake directly under the checkout first, then under an
					// esp-idf subfolder, and fails only if both are absent.
					if (!File.Exists(projectFile))
					{
						projectFile = Path.Combine(basePath, @"esp-idf\tools\cmake\project.cmake");
						if (!File.Exists(projectFile))
							throw new Exception("Missing " + projectFile + ". Please double-check that the selected ESP-IDF checkout supports CMake.");
					}
				}

				// Preferences are saved on every commit mode, before the base commit runs.
				_Preferences.DefaultIDFVersion = SelectedCheckout?.Version;

				_Preferences.COMPort = COMPort;
				_Preferences.BaudRate = BaudRate;
				_Preferences.EnableTerminal = EnableRawTerminal;
				_Preferences.Save();

				base.CommitPage(commitMode);

				// Only on Finish: it persists the toolchain selection and, for toolchains with
				// stand-alone tools, provisions a virtual Python environment in the toolchain
				// directory joined with the checkout subdirectory.
				if (commitMode == PageBase.CommitMode.Finish)
				{
					var chosenController = ToolchainController;
					if (chosenController != null)
						chosenController.SaveToRegistry();

					if (_ToolchainInfo.UsesStandAloneTools)
					{
						string ideFolder = Path.Combine(_ToolchainInfo.ToolchainDir, SelectedCheckout.Subdirectory);

						IDFCheckoutManager.ProvideVirtualPythonEnvironment(_ToolchainInfo, ideFolder, VisualGDBSettings.YesNoAsk.Yes, false);
					}
				}
			}

			/// <summary>
			/// Null when nothing is selected or when the selection is not a ManagedToolchain.
			/// </summary>
			public ManagedToolchain SelectedToolchain => ToolchainController?.SelectedToolchain as ManagedToolchain;

			/// <summary>
			/// A null return means the inputs are valid.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedToolchain == null)
					return "Please select a toolchain";
				if (SelectedCheckout == null)
					return "Please select an ESP-IDF checkout";
				return null;
			}

			/// <summary>
			/// Runs for any change on the toolchain controller and is also called directly with
			/// null arguments, which it ignores.
			/// </summary>
			private void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				RaiseInputsValidChangedEvent();
				// When no checkout is chosen, it seeds a checkout carrying only the remembered
				// version.
				if (_Preferences.DefaultIDFVersion != null && SelectedCheckout == null)
					SelectedCheckout = new IDFCheckout(){Version= _Preferences.DefaultIDFVersion };

				_ToolchainInfo = new EspressifToolchainInfo(SelectedToolchain);
				var basePath = _ToolchainInfo.ToolchainDir;

				// No toolchain directory means no warning. Stand-alone-tool toolchains warn only
				// for non-CMake projects. Any other toolchain warns unless one of three
				// ESPIDFDebugSupported.txt marker files exists.
				if (basePath == null)
				{
					ToolchainWarning = null;
				}
				else if (_ToolchainInfo.UsesStandAloneTools)
				{
					if (UsesCMake)
						ToolchainWarning = null;
					else
						ToolchainWarning = "This toolchain does not support the legacy GNU Make-based projects. VisualGDB will create a CMake-based project instead.";
				}
				else
				{
					if (File.Exists(basePath + @"\esp32-bsp\ESPIDFDebugSupported.txt"))
					{
						ToolchainWarning = null;
					}
					else if (File.Exists(basePath + @"\esp8266-bsp\ESPIDFDebugSupported.txt"))
					{
						ToolchainWarning = null;
					}
					else if (File.Exists(basePath + @"\esp32-bsp\dravidor\debug\core\ESPIDFDebugSupported.txt"))
					{
						ToolchainWarning = null;
					}
					else
						ToolchainWarning = "The selected toolchain doesn't support debugging ESP-IDF projects.\r\nPlease install a newer version of the toolchain.";
				}

				ValidatePythonAndGitEnvironment();
				UpdateSelectedDevices();
			}

			private void UpdateSelectedDevices()
			{
				var oldDevice = SelectedDevice;
				// The current device is passed by ref, and whatever the call leaves in it becomes
				// the new selection alongside the refreshed list.
				EspIdfProjectSubsystem.GetAvailableDeviceIds(SelectedToolchain, _SelectedCheckout?.Subdirectory, out var available, ref oldDevice);
				AvailableDevices = available;
				SelectedDevice = oldDevice;
			}

			public bool UsesCMake
			{
				get { return _UsesCMake; }
				set
				{
					_UsesCMake = value;
					OnPropertyChanged(nameof(UsesCMake));
					OnPropertyChanged(nameof(ShowCMakeWarning));
					// Re-runs the toolchain handler so ToolchainWarning reflects the new project
					// type.
					ToolchainController_PropertyChanged(ToolchainController, new PropertyChangedEventArgs(nameof(ToolchainController.SelectedToolchain)));
				}
			}
			public string[] AvailableDevices
			{
				get { return _AvailableDevices; }
				private set
				{
					_AvailableDevices = value;
					OnPropertyChanged(nameof(AvailableDevices));
				}
			}

			public string SelectedDevice
			{
				get { return _SelectedDevice; }
				set
				{
					_SelectedDevice = value;
					OnPropertyChanged(nameof(SelectedDevice));
				}
			}

			public Controller ToolchainController
			{
				get { return _ToolchainController; }
				set
				{
					_ToolchainController = value;
					// The new controller is subscribed and the handler is called right away, so
					// the derived state is filled before any change event arrives.
					if (value != null)
						value.PropertyChanged += ToolchainController_PropertyChanged;

					OnPropertyChanged(nameof(ToolchainController));
					ToolchainController_PropertyChanged(null, null);
				}
			}

			public string ToolchainWarning
			{
				get { return _ToolchainWarning; }
				set
				{
					_ToolchainWarning = value;
					OnPropertyChanged(nameof(ToolchainWarning));
				}
			}
			/// <summary>
			/// False when no checkout is selected. Plain ESP-IDF checkouts always qualify; other
			/// types qualify only when IsCMakeCompatibleADF accepts the toolchain directory.
			/// </summary>
			public bool CompatibleWithCMake => _SelectedCheckout?.Type == SDKType.ESPIDF || (_SelectedCheckout?.IsCMakeCompatibleADF(_ToolchainInfo.ToolchainDir) ?? false);
			public bool RequiresCMake => _ToolchainInfo.UsesStandAloneTools;
			public bool ShowCMakeWarning => UsesCMake && !CompatibleWithCMake && _SelectedCheckout != null;

			public IDFCheckout SelectedCheckout
			{
				get { return _SelectedCheckout; }
				set
				{
					// Returning early on an equal value avoids duplicate notifications and a
					// redundant device refresh.
					if (object.Equals(_SelectedCheckout, value))
						return;

					_SelectedCheckout = value;
					OnPropertyChanged(nameof(SelectedCheckout));
					OnPropertyChanged(nameof(CompatibleWithCMake));
					OnPropertyChanged(nameof(ShowCMakeWarning));
					RaiseInputsValidChangedEvent();
					UpdateSelectedDevices();
				}
			}

			public bool MissingPython
			{
				get { return _MissingPython; }
				private set
				{
					_MissingPython = value;
					OnPropertyChanged(nameof(MissingPython));
				}
			}
			public bool MissingGit
			{
				get { return _MissingGit; }
				private set
				{
					_MissingGit = value;
					OnPropertyChanged(nameof(MissingGit));
				}
			}

			public string COMPort
			{
				get { return _COMPort; }
				set
				{
					_COMPort = value;
					OnPropertyChanged(nameof(COMPort));
				}
			}


			public int BaudRate
			{
				get { return _BaudRate; }
				set
				{
					_BaudRate = value;
					OnPropertyChanged(nameof(BaudRate));
				}
			}

			/// <summary>
			/// The setting is split on ';' and each entry goes through TryParseByteSize, with
			/// unparsable entries becoming 0. "9600;abc" gives {9600, 0}, and a null setting gives
			/// {0}, because splitting "" yields one empty entry.
			/// </summary>
			public int[] BaudRates => (HostHelpers.AppServices.AppSettings.Common.GUI.SuggestedBaudRates ?? "").Split(';').ArraySelect(i => (int?)i.TryParseByteSize() ?? 0);

			public bool EnableRawTerminal
			{
				get { return _EnableRawTerminal; }
				set
				{
					_EnableRawTerminal = value;
					OnPropertyChanged(nameof(EnableRawTerminal));
				}
			}

			/// <summary>
			/// The raw terminal option is shown only when the Admin feature flag is on.
			/// </summary>
			public bool ShowRawTerminal => FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);

			public void ValidatePythonAndGitEnvironment()
			{
				// Only toolchains with stand-alone tools need Python and Git; for others both
				// flags are cleared so no prompt is shown.
				if (_ToolchainInfo.UsesStandAloneTools)
				{
					MissingPython = PythonEnvironments.GetConfiguredPython() == null;
					MissingGit = GitProgressReporter.FindGitExecutable(GitProgressReporter.MissingGitBehavior.ReturnNull) == null;
				}
				else
					MissingPython = MissingGit = false;
			}
		}
	}
}
