/*
 * Binds a WPF property page to a controller that copies kernel project settings in and out.
 * ImportSettings fills the controller's properties from LinuxKernelProjectSubsystemSettings, and
 * ExportSettings writes them back. Every property change raises both PropertyChanged and
 * SettingsChanged. The effective build machine is the additional machine when that is enabled, and
 * the target machine otherwise. A change to any of those three inputs registers a remote
 * file-system accessor again in the control's resources. Stub creates the page, hands it the
 * project context and returns the controller.
 */
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF.Property_pages.Project;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDB.Utils;
using VisualGDBProjectHelpers;

namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	/// <summary>
	/// Interaction logic for LinuxKernelProjectPropertyPage.xaml
	/// </summary>
	internal partial class LinuxKernelProjectPropertyPage : UserControl
	{
		public LinuxKernelProjectPropertyPage()
		{
			InitializeComponent();
			// The controller is both the binding source and, through Stub, the object handed back
			// as the property page.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 1048576;

			public System.Drawing.Image Icon => VisualGDB.Properties.Resources.linuxIcon32;

			public string Title => "Project settings";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var ppage = new LinuxKernelProjectPropertyPage();
				// The project context is pushed in before the page is returned.
				ppage.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return ppage.Controller;
			}
		}

		public class ControllerImpl : NotifyPropertyChangedImpl, IProjectContextUpdater, IWpfHost, IPropertyPage
		{
			RemoteHostSettings _TargetMachine, _AdditionalBuildMachine;
			bool _UseAdditionalBuildMachine, _AutoSkipBuildCommands, _IgnoreTransferErrors;
			MountMode _MountMode = MountMode.Invalid;
			MountedDirectoryEntry _MountedDirectory;
			string _WindowsProjectDirectory;
			SourceTransferAction _MainSourceTransferCommand;
			bool _IsDirectAccessFilesystem;

			public System.Windows.UIElement WPFControl { get; }

			public ControllerImpl(LinuxKernelProjectPropertyPage control)
			{
				WPFControl = control;
			}

			public System.Windows.Forms.Control Control => null;

			public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowOnly;

			public event SettingsChangedHandler SettingsChanged;

			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var settings = TypedCast.Cast<LinuxKernelProjectSubsystemSettings>(settingsObject);
				settings.MainSourceTransferCommand = MainSourceTransferCommand;
				// BuildHost is null unless the additional machine is enabled, and BuildMachine
				// then resolves to the target machine.
				if (!UseAdditionalBuildMachine)
					settings.BuildHost = null;
				else
					settings.BuildHost = AdditionalBuildMachine;
				settings.KernelDebugHost = TargetMachine;
				// MountMode.Invalid stands for no mount, so MountInfo is written as null even if
				// MountedDirectory holds values.
				if (MountMode != MountMode.Invalid)
					settings.MountInfo = MountedDirectory;
				else
					settings.MountInfo = null;
				settings.SkipBuildIfNoSourceFilesChanged = AutoSkipBuildCommands;
				settings.IgnoreFileTransferErrors = IgnoreTransferErrors;
			}
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var settings = TypedCast.Cast<LinuxKernelProjectSubsystemSettings>(settingsObject);

				// A build host that fails validation turns the additional machine off but leaves
				// AdditionalBuildMachine as it was.
				if (RemoteHostSettings.IsValid(settings.BuildHost))
				{
					UseAdditionalBuildMachine = true;
					AdditionalBuildMachine = settings.BuildHost;
				}
				else
					UseAdditionalBuildMachine = false;

				IsDirectAccessFilesystem = settings.DirectAccessDirectory != null;

				if (settings.MountInfo == null)
				{
					// Without mount info, the directory entry is built from the transfer command
					// so its paths still show. MountMode stays Invalid, so ExportSettings will not
					// save that entry as mount info.
					if (settings.MainSourceTransferCommand != null)
						MountedDirectory = new MountedDirectoryEntry
						{
							RemoteHost = settings.BuildHost,
							LocalDirectory = settings.MainSourceTransferCommand.LocalDirectory,
							RemoteDirectory = settings.MainSourceTransferCommand.RemoteDirectory,
						};
					MountMode = MountMode.Invalid;
					MainSourceTransferCommand = settings.MainSourceTransferCommand;
				}
				else
				{
					MountMode = settings.MountInfo.Mode;
					MountedDirectory = settings.MountInfo;
				}

				// Each assignment here also raises SettingsChanged, so importing reports changes.
				TargetMachine = settings.KernelDebugHost;
				AutoSkipBuildCommands = settings.SkipBuildIfNoSourceFilesChanged;
				IgnoreTransferErrors = settings.IgnoreFileTransferErrors;
			}

			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				// Errors reading the project directory are swallowed and the directory keeps its
				// previous value; the method always returns true.
				try { WindowsProjectDirectory = newProjectContext.ProjectDirectory; } catch { }
				return true;
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				// Every property notification is forwarded as a settings change with no option
				// flags.
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			public RemoteHostSettings TargetMachine
			{
				get => _TargetMachine;
				set
				{
					_TargetMachine = value;
					OnPropertyChanged(nameof(TargetMachine));
					UpdateBuildMachine();
				}
			}

			private void UpdateBuildMachine()
			{
				// Registers the accessor for whichever machine BuildMachine currently resolves to;
				// this runs after each change of the target machine, the additional machine or the
				// toggle.
				RemoteFSAccessor.RegisterFSAccessor(((FrameworkElement)WPFControl).Resources, BuildMachine, null);
				OnPropertyChanged(nameof(BuildMachine));
			}

			public RemoteHostSettings AdditionalBuildMachine
			{
				get => _AdditionalBuildMachine;
				set
				{
					_AdditionalBuildMachine = value;
					OnPropertyChanged(nameof(AdditionalBuildMachine));
					UpdateBuildMachine();
				}
			}

			public RemoteHostSettings BuildMachine
			{
				get => _UseAdditionalBuildMachine ? AdditionalBuildMachine : TargetMachine;
				// Assignments are ignored; the value is derived from the toggle and the two
				// machines.
				set { }
			}

			public bool UseAdditionalBuildMachine
			{
				get => _UseAdditionalBuildMachine;
				set
				{
					_UseAdditionalBuildMachine = value;
					OnPropertyChanged(nameof(UseAdditionalBuildMachine));
					UpdateBuildMachine();
				}
			}

			public bool AutoSkipBuildCommands
			{
				get => _AutoSkipBuildCommands;
				set
				{
					_AutoSkipBuildCommands = value;
					OnPropertyChanged(nameof(AutoSkipBuildCommands));
				}
			}

			public bool IgnoreTransferErrors
			{
				get => _IgnoreTransferErrors;
				set
				{
					_IgnoreTransferErrors = value;
					OnPropertyChanged(nameof(IgnoreTransferErrors));
				}
			}

			public MountMode MountMode
			{
				get => _MountMode;
				set { _MountMode = value; OnPropertyChanged(nameof(MountMode)); }
			}

			public MountedDirectoryEntry MountedDirectory
			{
				get => _MountedDirectory;
				set { _MountedDirectory = value; OnPropertyChanged(nameof(MountedDirectory)); }
			}

			public string WindowsProjectDirectory
			{
				get => _WindowsProjectDirectory;
				set { _WindowsProjectDirectory = value; OnPropertyChanged(nameof(WindowsProjectDirectory)); }
			}

			public SourceTransferAction MainSourceTransferCommand
			{
				get => _MainSourceTransferCommand;
				set { _MainSourceTransferCommand = value; OnPropertyChanged(nameof(MainSourceTransferCommand)); }
			}

			public bool IsDirectAccessFilesystem
			{
				get => _IsDirectAccessFilesystem;
				set
				{ _IsDirectAccessFilesystem = value;
					OnPropertyChanged(nameof(IsDirectAccessFilesystem));
					// SyncView is derived from this flag, so it is notified as well.
					OnPropertyChanged(nameof(SyncView));
				}
			}

			/// <summary>
			/// Direct-access projects show the DirectSSH view and all others show the Regular view.
			/// </summary>
			public FileSynchronizationViewMode SyncView => _IsDirectAccessFilesystem ? FileSynchronizationViewMode.DirectSSH : FileSynchronizationViewMode.Regular;
		}
	}
}
