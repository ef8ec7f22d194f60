/*
 * Hosts the custom Linux kernel build settings in a XAML user control whose DataContext is its
 * ControllerImpl, so the XAML bindings read and write the controller's properties. The controller
 * implements the property page contract. ImportSettings copies
 * CustomLinuxKernelBuildSubsystemSettings into its properties; every property setter raises
 * PropertyChanged for the bindings and SettingsChanged for the host; and ExportSettings copies the
 * values back. Settings the controller has no property for are never touched, so they keep their
 * stored values. TryUpdateProjectContext accepts only projects whose build subsystem settings are
 * of that type.
 */
using System;
using System.ComponentModel;
using System.Windows.Controls;
using VisualGDB.LinuxKernel.Subsystems;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	/// <summary>
	/// The build settings page of a custom kernel project: the make command and its arguments,
	/// parallel jobs, which modules are built, and what happens to the built kernel. The
	/// cross-compiler, environment and command overrides are kept as they were.
	/// </summary>
	internal partial class CustomLinuxKernelBuildSettingsPage : UserControl
	{
		public CustomLinuxKernelBuildSettingsPage()
		{
			InitializeComponent();
			// The controller is created after InitializeComponent and serves both as the
			// DataContext for the bindings and as the page object the host talks to.
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : IWpfHost, IPropertyPage, INotifyPropertyChanged
		{
			readonly CustomLinuxKernelBuildSettingsPage _Page;
			/// <summary>
			/// These defaults apply only until ImportSettings runs; both automatic kernel steps
			/// start enabled.
			/// </summary>
			bool _VerboseBuild, _BuildWithSudo, _AutoDownloadKernel = true, _AutoInstallKernel = true;
			int _ParallelJobCount;
			/// <summary>
			/// "make" is also the value ExportSettings stores when the box is blank.
			/// </summary>
			string _MakeExecutable = "make", _AdditionalMakeArgs;
			ModuleHandlingMode _ModuleHandlingMode;

			public ControllerImpl(CustomLinuxKernelBuildSettingsPage page)
			{
				_Page = page;
			}

			public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowOnly;
			public System.Windows.UIElement WPFControl => _Page;
			/// <summary>
			/// The page is WPF-only, so no Windows Forms control is offered and the user control is
			/// returned through WPFControl instead.
			/// </summary>
			public System.Windows.Forms.Control Control => null;

			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// Every change raises both events, passing ProjectOptionFlags.None to the host.
			/// </summary>
			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			/// <summary>
			/// Every value of ModuleHandlingMode, sorted by underlying value, returned as an Array
			/// for the bindings.
			/// </summary>
			public Array ModuleHandlingModes => Enum.GetValues(typeof(ModuleHandlingMode));

			/// <summary>
			/// The setters store and notify without checking whether the value differs, so
			/// assigning the same value still raises both events.
			/// </summary>
			public bool VerboseBuild { get => _VerboseBuild; set { _VerboseBuild = value; OnPropertyChanged(nameof(VerboseBuild)); } }
			public bool BuildWithSudo { get => _BuildWithSudo; set { _BuildWithSudo = value; OnPropertyChanged(nameof(BuildWithSudo)); } }
			public bool AutoDownloadKernel { get => _AutoDownloadKernel; set { _AutoDownloadKernel = value; OnPropertyChanged(nameof(AutoDownloadKernel)); } }
			public bool AutoInstallKernel { get => _AutoInstallKernel; set { _AutoInstallKernel = value; OnPropertyChanged(nameof(AutoInstallKernel)); } }
			public int ParallelJobCount { get => _ParallelJobCount; set { _ParallelJobCount = value; OnPropertyChanged(nameof(ParallelJobCount)); } }
			public string MakeExecutable { get => _MakeExecutable; set { _MakeExecutable = value; OnPropertyChanged(nameof(MakeExecutable)); } }
			public string AdditionalMakeArgs { get => _AdditionalMakeArgs; set { _AdditionalMakeArgs = value; OnPropertyChanged(nameof(AdditionalMakeArgs)); } }
			public ModuleHandlingMode ModuleHandlingMode { get => _ModuleHandlingMode; set { _ModuleHandlingMode = value; OnPropertyChanged(nameof(ModuleHandlingMode)); } }

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				// Settings of another type give null here and the import is skipped, leaving the
				// controller's current values.
				var settings = TypedCast.Cast<CustomLinuxKernelBuildSubsystemSettings>(settingsObject);
				if (settings == null)
					return;
				// Assigning through the properties raises PropertyChanged and SettingsChanged once
				// for each of the eight properties.
				VerboseBuild = settings.VerboseBuild;
				BuildWithSudo = settings.BuildWithSudo;
				AutoDownloadKernel = settings.AutoDownloadKernel;
				AutoInstallKernel = settings.AutoInstallKernel;
				ParallelJobCount = settings.ParallelJobCount;
				MakeExecutable = settings.MakeExecutable;
				AdditionalMakeArgs = settings.AdditionalMakeArgs;
				ModuleHandlingMode = settings.ModuleHandlingMode;
			}

			/// <summary>An empty make command goes back to plain "make".</summary>
			public void ExportSettings(object settingsObject, IProjectServiceHost host)
			{
				var settings = TypedCast.Cast<CustomLinuxKernelBuildSubsystemSettings>(settingsObject);
				settings.VerboseBuild = VerboseBuild;
				settings.BuildWithSudo = BuildWithSudo;
				settings.AutoDownloadKernel = AutoDownloadKernel;
				settings.AutoInstallKernel = AutoInstallKernel;
				settings.ParallelJobCount = ParallelJobCount;
				// A whitespace-only command counts as empty, so "  " becomes "make"; any other
				// text is stored exactly as typed, spaces included.
				settings.MakeExecutable = string.IsNullOrWhiteSpace(MakeExecutable) ? "make" : MakeExecutable;
				settings.AdditionalMakeArgs = AdditionalMakeArgs;
				settings.ModuleHandlingMode = ModuleHandlingMode;
			}

			/// <summary>The page applies to projects built by the custom kernel build subsystem only.</summary>
			public bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components)
			{
				// A null context gives false, and so does any build subsystem of another settings
				// type.
				return context?.ProjectConfiguration.Build is CustomLinuxKernelBuildSubsystemSettings;
			}
		}
	}
}
