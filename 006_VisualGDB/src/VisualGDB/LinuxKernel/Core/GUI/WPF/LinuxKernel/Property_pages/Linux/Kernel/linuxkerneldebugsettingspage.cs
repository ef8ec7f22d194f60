/*
 * Hosts the WPF property page for kernel debug settings. The page is a UserControl, and its nested
 * ControllerImpl acts both as its DataContext and as the IPropertyPage handed to the host. Stub
 * creates the page and calls TryUpdateProjectContext first, so the context, the file-system
 * resources and the module lister exist before ImportSettings fills the bound properties from a
 * LinuxKernelDebugSubsystemSettings object. Each property setter raises both PropertyChanged and
 * SettingsChanged, so edits made during import also signal a change. ExportSettings writes the
 * values back, and the kernel module list is fetched on demand through InTreeModuleListRetreiver,
 * using the page's current custom GDB choice.
 */
namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	using System;
	using System.Linq;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using VelmeNex.WPF.FilesAndLists;
	using VisualGDB.LinuxKernel.Subsystems;

	public partial class LinuxKernelDebugSettingsPage : System.Windows.Controls.UserControl
	{
		public LinuxKernelDebugSettingsPage()
		{
			InitializeComponent();
			// The same controller instance is the binding source for the XAML and the
			// IPropertyPage that Stub.CreatePropertyPage returns.
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : IWpfHost, IPropertyPage, INotifyPropertyChanged
		{
			public ControllerImpl(LinuxKernelDebugSettingsPage page)
			{
				_Page = page;
			}

			public AutoSizeKind AutoSizeMode
			{
				get { return AutoSizeKind.GrowOnly; }
			}

			public System.Windows.UIElement WPFControl
			{
				get { return _Page; }
			}

			/// <summary>
			/// The page is exposed only through WPFControl, so no Windows Forms control is
			/// provided.
			/// </summary>
			public System.Windows.Forms.Control Control
			{
				get { return null; }
			}

			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// A custom GDB command counts as in use only when its Command string is non-empty. If
			/// it is empty, CustomGDBAction is not assigned and keeps whatever value it had before.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var export = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);

				UseCtrlBreak = export.GenerateCtrlBreakInsteadOfCtrlC;
				UseSudo = export.RunGDBWithSUDO;

				if (string.IsNullOrEmpty(export?.GDBCommandTemplate?.Command))
					UseCustomGDB = false;
				else
				{
					UseCustomGDB = true;
					CustomGDBAction = export.GDBCommandTemplate;
				}

				SessionSettings = export.SessionSettings;
				// A fresh set of connection editors replaces the previous set on every import. If
				// no new editor matches the stored connection, DebugConnectionEditor keeps the
				// previously selected editor.
				AllDebugConnectionEditors = VisualGDB.WPF.Wizards.Linux.Kernel.LinuxKernelDebugSettingsPage.CreateSettingsEditors();

				// _Context is set by TryUpdateProjectContext. Without it, the debug context stays
				// empty and the editors get no host or release information.
				var ctx = _Context?.GetBackendAs<LinuxKernelProjectSubsystem>();
				var debugContext = new KernelDebugContext();
				if(ctx != null)
				{
					debugContext.GDBHost = ctx.BuildHost;
					debugContext.TargetHost = _Context.DefaultRemoteHost;
				}

				var releaseInfo = _Context?.TryGetGlobalData<EmbeddedReleaseInfo>(false);
				if (releaseInfo != null)
					debugContext.EmbeddedReleaseID = releaseInfo.EmbeddedDistroId;

				// Every editor receives the context before the matching loop below runs.
				foreach (var e in AllDebugConnectionEditors)
					e.SetDebugContext(debugContext);

				// There is no break here. If several editors support the stored connection, each
				// one is given the settings object, and the last match in the array becomes the
				// selected editor.
				foreach (var e in AllDebugConnectionEditors)
					if (e.IsSupported(export.KernelConnection))
					{
						e.Settings = export.KernelConnection;
						DebugConnectionEditor = e;
					}

				DeploymentDirectory = export.DeploymentDirectory;
			}

			/// <summary>
			/// When the custom GDB option is off, the template is cleared to null rather than
			/// keeping the last command. KernelConnection is null when no editor is selected.
			/// </summary>
			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var export = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);

				export.GenerateCtrlBreakInsteadOfCtrlC = UseCtrlBreak;

				if (UseCustomGDB)
					export.GDBCommandTemplate = CustomGDBAction;
				else
					export.GDBCommandTemplate = null;

				export.RunGDBWithSUDO = UseSudo;
				export.SessionSettings = SessionSettings;
				export.KernelConnection = DebugConnectionEditor?.Settings;

				// A KGDB connection over a local pipe whose name has no leading backslash triggers
				// a prompt offering the Windows pipe-namespace form. For example, kgdb becomes
				// \\.\pipe\kgdb. The name changes only on Yes, and it is changed in place on the
				// object already stored in export.KernelConnection.
				if (export.KernelConnection is VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings.KGDB kgdb)
					if (kgdb.LocalEndpoint is VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings.KGDB.Pipe pipe)
						if (pipe.PipeName != null && !pipe.PipeName.StartsWith(@"\"))
						{
							string newName = @"\\.\pipe\" + pipe.PipeName;
							if (MessageDialogs.AskYesNo("Did you mean {0}?", newName))
								pipe.PipeName = newName;
						}

				export.DeploymentDirectory = DeploymentDirectory;
			}

			/// <summary>
			/// Sets up two page resources: the default accessor browses the build host, and
			/// DeploymentMachine browses the active host settings. UserName receives the build
			/// host's home directory. This method stores _Context, which ImportSettings,
			/// DeploymentTarget and the module lister rely on.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair openFlags)
			{
				var opts = newProjectContext.GetBackendAs<LinuxKernelProjectSubsystem>();

				IsRemoteBuild = opts.HasBuildHost;

				_Page.Resources[ModelTransformerKeys.DefaultFSAccessor] = new RemoteFSAccessor(opts.BuildHost);
				_Page.Resources["DeploymentMachine"] = new RemoteFSAccessor(opts.ActiveHostSettings);

				UserName = HostHelpers.AppServices.HostConnectionFactory.GetHomeDirectory(opts.BuildHost);

				_ModuleLister = new InTreeModuleListRetreiver(newProjectContext, opts, this);

				_Context = newProjectContext;
				return true;
			}

			/// <summary>
			/// Every property set also raises SettingsChanged with no flags, including the sets
			/// made by ImportSettings.
			/// </summary>
			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			public System.Windows.Visibility DeploymentVisibility
			{
				get { return _DeploymentVisibility; }
				set { _DeploymentVisibility = value; OnPropertyChanged("DeploymentVisibility"); }
			}

			public bool UseCustomGDB
			{
				get { return _UseCustomGDB; }
				set { _UseCustomGDB = value; OnPropertyChanged("UseCustomGDB"); }
			}

			public ZalmeZa.Commands.CommandLineAction CustomGDBAction
			{
				get { return _CustomGDBAction; }
				set { _CustomGDBAction = value; OnPropertyChanged("CustomGDBAction"); }
			}

			public bool IsRemoteBuild
			{
				get { return _IsRemoteBuild; }
				set { _IsRemoteBuild = value; OnPropertyChanged("IsRemoteBuild"); }
			}

			public bool UseCtrlBreak
			{
				get { return _UseCtrlBreak; }
				set { _UseCtrlBreak = value; OnPropertyChanged("UseCtrlBreak"); }
			}

			public bool UseSudo
			{
				get { return _UseSudo; }
				set { _UseSudo = value; OnPropertyChanged("UseSudo"); }
			}

			public string DeploymentDirectory
			{
				get { return _DeploymentDirectory; }
				set { _DeploymentDirectory = value; OnPropertyChanged("DeploymentDirectory"); }
			}

			/// <summary>
			/// Moves the SettingsChanged subscription from the old editor to the new one. Edits in
			/// the selected editor are then forwarded as page changes, and a deselected editor no
			/// longer raises them.
			/// </summary>
			public IKernelConnectionSettingsControl DebugConnectionEditor
			{
				get { return _DebugConnectionEditor; }
				set 
				{
					if (_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged -= _DebugConnectionEditor_SettingsChanged;

					_DebugConnectionEditor = value;

					if(_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged += _DebugConnectionEditor_SettingsChanged;

					OnPropertyChanged("DebugConnectionEditor");
				}
			}

			private void _DebugConnectionEditor_SettingsChanged(object sender, EventArgs e)
			{
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			public IKernelConnectionSettingsControl[] AllDebugConnectionEditors
			{
				get { return _AllDebugConnectionEditors; }
				set { _AllDebugConnectionEditors = value; OnPropertyChanged("AllDebugConnectionEditors"); }
			}

			public LinuxKernelSessionSettings SessionSettings
			{
				get { return _SessionSettings; }
				set { _SessionSettings = value; OnPropertyChanged("SessionSettings"); }
			}

			public string UserName
			{
				get { return _UserName; }
				set { _UserName = value; OnPropertyChanged("UserName"); }
			}

			/// <summary>
			/// Reads _Context directly, so it is meaningful only after TryUpdateProjectContext.
			/// </summary>
			public ZalmeZa.Commands.RemoteHostSettings DeploymentTarget { get { return _Context.DefaultRemoteHost; } }

			/// <summary>
			/// Returns null when TryUpdateProjectContext has not run yet or when retrieval fails.
			/// </summary>
			internal InTreeKernelModule[] ProvideKernelModuleList()
			{
				return _ModuleLister?.TryGetModuleList();
			}

			class InTreeModuleListRetreiver
			{
				ProjectContext3 _NewProjectContext;
				LinuxKernelProjectSubsystem _Project;
				private LinuxKernelDebugSettingsPage.ControllerImpl _Page;

				public InTreeModuleListRetreiver(ProjectContext3 newProjectContext, LinuxKernelProjectSubsystem project, ControllerImpl page)
				{
					_NewProjectContext = newProjectContext;
					_Project = project;
					_Page = page;
				}

				/// <summary>
				/// A connection to the backend host is opened only when the project has a build
				/// host; otherwise KernelReleaseStore receives null. Both are disposed when the
				/// lookup ends. Any exception, including the case of no matching release, is shown
				/// through MessageDialogs, and the method returns null.
				/// </summary>
				public InTreeKernelModule[] TryGetModuleList()
				{
					try
					{
						var rid = _NewProjectContext.TryGetGlobalData<EmbeddedReleaseInfo>(false);
						using (var target = _Project.HasBuildHost ? HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_NewProjectContext.BackendHostSettings, AccessFlags8.None, null) : null)
						using (var fs = new KernelReleaseStore(target))
						{
							string gdbPath = null;
							// The GDB path comes from the page's current state, not the saved
							// settings, so a custom command that has not been exported yet is
							// already used.
							if (_Page.UseCustomGDB)
							{ 
								if(_Page.CustomGDBAction?.Command != null)
									gdbPath = _Page.CustomGDBAction.Command;
							}

							var release = rid.GetKernelRelease(fs, _NewProjectContext, gdbPath);
							if (release == null)
								throw new Exception("No matching kernel release");
							return release.IndexedModules;
						}
					}
					catch (Exception ex)
					{
						MessageDialogs.HandleException(ex);
						return null;
					}
				}
			}

			System.Windows.Visibility _DeploymentVisibility;

			bool _UseCustomGDB;
			ZalmeZa.Commands.CommandLineAction _CustomGDBAction;
			bool _IsRemoteBuild;
			bool _UseCtrlBreak;
			bool _UseSudo;
			string _DeploymentDirectory;
			IKernelConnectionSettingsControl _DebugConnectionEditor;
			IKernelConnectionSettingsControl[] _AllDebugConnectionEditors;
			VisualGDB.LinuxKernel.Subsystems.LinuxKernelSessionSettings _SessionSettings;
			string _UserName;
			LinuxKernelDebugSettingsPage _Page;
			InTreeModuleListRetreiver _ModuleLister;
			ProjectContext3 _Context;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{

			public int SortOrder
			{
				get { return 3145728; }
			}

			public System.Drawing.Image Icon
			{
				get { return VisualGDB.Properties.Resources.linux_debug_32; }
			}

			public string Title { get { return "Debug settings"; } }

			/// <summary>
			/// TryUpdateProjectContext runs first so that _Context and the page resources exist
			/// before ImportSettings uses them.
			/// </summary>
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair openFlags)
			{
				var page = new LinuxKernelDebugSettingsPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, openFlags);
				return page.Controller;
			}
		}

		public InTreeKernelModule[] ProvideKernelModuleList()
		{
			return Controller.ProvideKernelModuleList();
		}

		private ZalmeZa.Commands.RemoteHostSettings KernelSessionSettingsControl_ProvideDeployTarget()
		{
			return Controller.DeploymentTarget;
		}
	}
}
