/*
 * Backs a WPF property page that edits the settings of a Linux kernel project: build host, debug
 * target, source transfer or mount, and build-skipping options. The nested controller is the data
 * context and copies values between the settings object and bindable properties in ImportSettings
 * and ExportSettings. Every property change raises SettingsChanged through the overridden
 * OnPropertyChanged, including changes made during import. The build machine shown is derived from
 * the target and optional additional machine, and is refreshed into the page resources whenever
 * one of them changes.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDBProjectHelpers;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Properties;
using VisualGDB.Common_GUI.WPF.Property_pages.Project;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	partial class LinuxKernelProjectPropertyPage
	{
		public ControllerImpl Controller { get; }

		public LinuxKernelProjectPropertyPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}		

		public class ControllerImpl : NotifyPropertyChangedImpl, IProjectContextUpdater, IWpfHost, IPropertyPage
		{
			public System.Windows.UIElement WPFControl { get; private set; }
			public System.Windows.Forms.Control Control { get { return null; } }
			/// <summary>
			/// Unlike the mbed page, this page lets the host both grow and shrink it.
			/// </summary>
			public AutoSizeKind AutoSizeMode { get { return AutoSizeKind.GrowAndShrink; } }

			public ControllerImpl(LinuxKernelProjectPropertyPage control)
			{
				WPFControl = control;
			}

			public event SettingsChangedHandler SettingsChanged;
			

			/// <summary>
			/// A build host is stored only when the additional machine is enabled, and mount info
			/// only when MountMode is not Invalid; otherwise both are cleared to null, while the
			/// transfer command is always written.
			/// </summary>
			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var settings = TypedCast.Cast<LinuxKernelProjectSubsystemSettings>(settingsObject);
				settings.MainSourceTransferCommand = MainSourceTransferCommand;
				if (UseAdditionalBuildMachine)
					settings.BuildHost = AdditionalBuildMachine;
				else
					settings.BuildHost = null;
				settings.KernelDebugHost = TargetMachine;
				if (MountMode == MountMode.Invalid)
					settings.MountInfo = null;
				else
					settings.MountInfo = MountedDirectory;
				settings.SkipBuildIfNoSourceFilesChanged = AutoSkipBuildCommands;
				settings.IgnoreFileTransferErrors = IgnoreTransferErrors;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = TypedCast.Cast<LinuxKernelProjectSubsystemSettings>(settingsObject);
				// A build host that fails RemoteHostSettings.IsValid turns the additional machine
				// off and leaves AdditionalBuildMachine as it was.
				if (RemoteHostSettings.IsValid(settings.BuildHost))
				{
					UseAdditionalBuildMachine = true;
					AdditionalBuildMachine = settings.BuildHost;
				}
				else
					UseAdditionalBuildMachine = false;

				IsDirectAccessFilesystem = settings.DirectAccessDirectory != null;

				// With no mount info, a mounted-directory entry is built from the transfer
				// command's local and remote directories and the build host, and MountMode is set
				// to Invalid, which ExportSettings reads as no mount.
				if (settings.MountInfo == null)
				{
					if (settings.MainSourceTransferCommand != null)
						MountedDirectory = new MountedDirectoryEntry { RemoteHost = settings.BuildHost, LocalDirectory = settings.MainSourceTransferCommand.LocalDirectory, RemoteDirectory = settings.MainSourceTransferCommand.RemoteDirectory };
					MountMode = MountMode.Invalid;
					MainSourceTransferCommand = settings.MainSourceTransferCommand;
				}
				else
				{
					MountMode = settings.MountInfo.Mode;
					// In this branch MainSourceTransferCommand is not assigned and keeps its
					// previous value.
					MountedDirectory = settings.MountInfo;
				}
				TargetMachine = settings.KernelDebugHost;
				AutoSkipBuildCommands = settings.SkipBuildIfNoSourceFilesChanged;
				IgnoreTransferErrors = settings.IgnoreFileTransferErrors;
			}

			/// <summary>
			/// Any failure in the cast or directory lookup is ignored and WindowsProjectDirectory
			/// keeps its old value; the method returns true in every case.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				try
				{
					WindowsProjectDirectory = ((ProjectContext2)newProjectContext).ProjectDirectory;
				}
				catch
				{
				}

				return true;
			}

			/// <summary>
			/// Each bound property change is also reported to the host as a settings change.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			RemoteHostSettings _TargetMachine;
			public RemoteHostSettings TargetMachine {get{return _TargetMachine;} set{_TargetMachine = value; OnPropertyChanged(nameof(TargetMachine)); UpdateBuildMachine(); }}

			void UpdateBuildMachine()
			{
				// Pushes the current effective build machine into the page resources, then
				// notifies bindings of BuildMachine.
				ModelAccessorWrapper.Update(((LinuxKernelProjectPropertyPage)WPFControl).Resources, BuildMachine, null);
				OnPropertyChanged(nameof(BuildMachine));
			}
			
			RemoteHostSettings _AdditionalBuildMachine;
			public RemoteHostSettings AdditionalBuildMachine {get{return _AdditionalBuildMachine;} set{_AdditionalBuildMachine = value; OnPropertyChanged(nameof(AdditionalBuildMachine)); UpdateBuildMachine(); }}
			/// <summary>
			/// Derived value: AdditionalBuildMachine when enabled, else TargetMachine. Assignments
			/// are ignored; the three setters that affect it call UpdateBuildMachine instead.
			/// </summary>
			public RemoteHostSettings BuildMachine {get{return _UseAdditionalBuildMachine ? AdditionalBuildMachine : TargetMachine; }set{ }}


			bool _UseAdditionalBuildMachine;
			public bool UseAdditionalBuildMachine{get{return _UseAdditionalBuildMachine;} set{_UseAdditionalBuildMachine = value; OnPropertyChanged(nameof(UseAdditionalBuildMachine)); UpdateBuildMachine(); }}
			bool _AutoSkipBuildCommands;
			public bool AutoSkipBuildCommands{get{return _AutoSkipBuildCommands;} set{_AutoSkipBuildCommands = value; OnPropertyChanged(nameof(AutoSkipBuildCommands)); }}
			bool _IgnoreTransferErrors;
			public bool IgnoreTransferErrors{get{return _IgnoreTransferErrors;} set{_IgnoreTransferErrors = value; OnPropertyChanged(nameof(IgnoreTransferErrors)); }}

			MountMode _MountMode;
			public MountMode MountMode {get{return _MountMode;} set{_MountMode = value; OnPropertyChanged(nameof(MountMode)); }}
			MountedDirectoryEntry _MountedDirectory;
			public MountedDirectoryEntry MountedDirectory {get{return _MountedDirectory;} set{_MountedDirectory = value; OnPropertyChanged(nameof(MountedDirectory)); }}


			string _WindowsProjectDirectory;
			public string WindowsProjectDirectory { get { return _WindowsProjectDirectory; } set { _WindowsProjectDirectory = value; OnPropertyChanged(nameof(WindowsProjectDirectory)); } }

			SourceTransferAction _MainSourceTransferCommand;
			public SourceTransferAction MainSourceTransferCommand { get { return _MainSourceTransferCommand; } set { _MainSourceTransferCommand = value; OnPropertyChanged(nameof(MainSourceTransferCommand)); } }

			private bool _IsDirectAccessFilesystem;
			/// <summary>
			/// Also notifies SyncView, which is computed from this flag.
			/// </summary>
			public bool IsDirectAccessFilesystem { get { return _IsDirectAccessFilesystem; } set { _IsDirectAccessFilesystem = value; OnPropertyChanged(nameof(IsDirectAccessFilesystem)); OnPropertyChanged(nameof(SyncView)); } }

			/// <summary>
			/// DirectSSH when the project has a direct-access directory, Regular otherwise.
			/// </summary>
			public FileSynchronizationViewMode SyncView => _IsDirectAccessFilesystem ? FileSynchronizationViewMode.DirectSSH : FileSynchronizationViewMode.Regular;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder {get { return 1 << 20; } }
			public System.Drawing.Image Icon {get { return VisualGDB.Properties.Resources.linuxIcon32; } }
			public string Title {get { return "Project settings"; } }

			/// <summary>
			/// Applies the project context before returning the controller, so
			/// WindowsProjectDirectory is set before the host imports settings.
			/// </summary>
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new LinuxKernelProjectPropertyPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return page.Controller;
			}
		}
	}
}
