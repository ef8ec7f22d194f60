/*
 * Provides the WPF property page for kernel debug settings, with ControllerImpl serving as both
 * the bound DataContext and the IPropertyPage the host talks to. TryUpdateProjectContext stores
 * the project context, publishes host file-system accessors as page resources and creates the
 * in-tree module lister. ImportSettings copies a LinuxKernelDebugSubsystemSettings object into
 * bindable properties and selects a kernel connection editor, and ExportSettings writes those
 * values back. Every property setter raises both PropertyChanged and SettingsChanged, so any edit
 * marks the page as changed for the host.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalmeZa.Commands;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Subsystems;
using static VisualGDB.LinuxKernel.Subsystems.KernelConnectionSettings;
using VisualGDB.WPF.Wizards.Linux.Kernel;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	public partial class LinuxKernelDebugSettingsPage : UserControl
	{
		/// <summary>
		/// Created in the constructor; the same object is the DataContext and the IPropertyPage
		/// that Stub returns to the host.
		/// </summary>
		internal ControllerImpl Controller { get; }

		public LinuxKernelDebugSettingsPage()
		{
			InitializeComponent();
			// InitializeComponent runs first, so the XAML tree exists before its bindings resolve
			// against the controller.
			DataContext = Controller = new ControllerImpl(this);
		}

		internal class ControllerImpl : IWpfHost, IPropertyPage, INotifyPropertyChanged
		{
			LinuxKernelDebugSettingsPage _Page;

			public AutoSizeKind AutoSizeMode { get { return AutoSizeKind.GrowAndShrink; } }
			public UIElement WPFControl => _Page;
			public System.Windows.Forms.Control Control { get { return null; } }

			Visibility _DeploymentVisibility;
			bool _UseCustomGDB;
			CommandLineAction _CustomGDBAction;
			bool _IsRemoteBuild, _UseCtrlBreak, _UseSudo;
			string _DeploymentDirectory;
			IKernelConnectionSettingsControl _DebugConnectionEditor;
			IKernelConnectionSettingsControl[] _AllDebugConnectionEditors;
			LinuxKernelSessionSettings _SessionSettings;
			string _UserName;
			/// <summary>
			/// Returns null when TryUpdateProjectContext has not yet created a lister, or when the
			/// lister's lookup fails.
			/// </summary>
			internal InTreeKernelModule[] ProvideKernelModuleList() { return _ModuleLister?.TryGetModuleList(); }

			InTreeModuleListRetreiver _ModuleLister;

			/// <summary>
			/// Resolves the project's first matching kernel release and returns its indexed in-tree
			/// modules.
			/// </summary>
			private class InTreeModuleListRetreiver
			{
				ProjectContext3 _NewProjectContext;
				ProjectConfiguration _Project;
				ControllerImpl _Page;
                public InTreeModuleListRetreiver(ProjectContext3 newProjectContext, ProjectConfiguration project, ControllerImpl page)
                {
					_NewProjectContext = newProjectContext;
					_Project = project;
					_Page = page;
				}

                /// <summary>
                /// Any exception, including the missing-release case below, is logged and turned
                /// into null, so callers must handle null rather than catch.
                /// </summary>
                public InTreeKernelModule[] TryGetModuleList()
                {
					try
					{
						var build = _NewProjectContext.TryFindExtension<KernelReleaseContext>(false);
						// A session to the build target is opened only for remote builds;
						// otherwise null is passed, which a using statement accepts.
						using (var fs = _Project.UseRemoteBuild ? Services.ConnectionFactory.Instance.OpenSession(_NewProjectContext.BuildTarget) : null)
						using (var pf = new KernelReleaseProvider(fs))
						{
							string customGdb = null;
							// Reads the controller's current, possibly unsaved, UI values rather
							// than the stored settings, so an edited custom GDB command affects
							// the lookup at once.
							if (_Page.UseCustomGDB && _Page.CustomGDBAction?.Command != null)
								customGdb = _Page.CustomGDBAction.Command;
							var release = build.GetFirstMatchingRelease(pf, _NewProjectContext, customGdb);
							if (release == null)
								throw new Exception(@"No matching kernel release");
							return release.IndexedModules;
						}
					}
					catch(Exception ex)
					{
						ErrorReporter.LogException(ex);
						return null;
					}
				}
			}

			public ControllerImpl(LinuxKernelDebugSettingsPage linuxKernelModuleBuildSettingsPage)
			{
				_Page = linuxKernelModuleBuildSettingsPage;
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				var debug = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);

				UseCtrlBreak = debug.GenerateCtrlBreakInsteadOfCtrlC;
				UseSudo = debug.RunGDBWithSUDO;
				// A missing or empty command template means custom GDB is off; CustomGDBAction
				// then keeps whatever value it had before.
				if (string.IsNullOrEmpty(debug?.GDBCommandTemplate?.Command))
					UseCustomGDB = false;
				else
				{
					UseCustomGDB = true;
					CustomGDBAction = debug.GDBCommandTemplate;
				}

				SessionSettings = debug.SessionSettings;

				// A fresh set of connection editors is built on every import.
				AllDebugConnectionEditors = VisualGDB.WPF.Wizards.Linux.Kernel.LinuxKernelDebugSettingsPage.CreateSettingsEditors();

				// _Context comes from TryUpdateProjectContext; if it is null, the debug context
				// keeps its defaults.
				var context = _Context?.FindExtension<ProjectConfiguration>();
				var kdc = new KernelDebugContext();
				if (context != null)
				{
					kdc.GDBHost = context.GDBHost;
					kdc.TargetHost = _Context.DeployTarget;
				}

				var ke = _Context?.TryFindExtension<KernelReleaseContext>(false);
				if (ke != null)
					kdc.EmbeddedReleaseID = ke.EmbeddedReleaseID;


				// Every editor receives the debug context before any of them receives connection
				// settings.
				foreach (var e in AllDebugConnectionEditors)
					e.SetDebugContext(kdc);

				// The loop does not break, so if several editors support the connection, the last
				// one wins.
				foreach (var e in AllDebugConnectionEditors)
				{
					if (e.IsSupported(debug.KernelConnection))
					{
						e.Settings = debug.KernelConnection;
						DebugConnectionEditor = e;
					}
				}

				DeploymentDirectory = debug.DeploymentDirectory;
			}

			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var debug = TypedCast.Cast<LinuxKernelDebugSubsystemSettings>(settingsObject);
				debug.GenerateCtrlBreakInsteadOfCtrlC = UseCtrlBreak;
				// Clearing the template to null when custom GDB is off round-trips with
				// ImportSettings, which reads an empty command as "off".
				if (UseCustomGDB)
					debug.GDBCommandTemplate = CustomGDBAction;
				else
					debug.GDBCommandTemplate = null;
				debug.RunGDBWithSUDO = UseSudo;
				debug.SessionSettings = SessionSettings;
				// Null when no editor is selected.
				debug.KernelConnection = DebugConnectionEditor?.Settings;

				// A pipe name without a leading backslash is offered as a full local pipe path,
				// for example "com1" becomes \\.\pipe\com1; if the user declines, the name is kept
				// as typed.
				if (debug.KernelConnection is KGDB kgdb && kgdb.LocalEndpoint is KGDB.Pipe pipe)
				{
					if (pipe.PipeName != null && !pipe.PipeName.StartsWith(@"\"))
					{
						var converted = @"\\.\pipe\" + pipe.PipeName;
						if (ErrorReporter.AskYesNo("Did you mean {0}?", converted))
							pipe.PipeName = converted;
					}
				}

				debug.DeploymentDirectory = DeploymentDirectory;
			}


			/// <summary>
			/// Always returns true and ignores ctx2.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var project = newProjectContext.FindExtension<ProjectConfiguration>();
				IsRemoteBuild = project.UseRemoteBuild;

				// The GDB host and the deployment machine are exposed as resources so file
				// selectors on the page browse the right machine.
				_Page.Resources[VelmeNex.WPF.FilesAndLists.ModelTransformerKeys.DefaultFSAccessor] = new ModelAccessorWrapper(project.GDBHost);
				_Page.Resources["DeploymentMachine"] = new ModelAccessorWrapper(project.DeploymentMachine);
				UserName = project.GDBHost?.UserName;

				// Replaced on every context update, so module lookups always use the latest
				// project configuration.
				_ModuleLister = new InTreeModuleListRetreiver(newProjectContext, project, this);
				_Context = newProjectContext;
				return true;
			}

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

			public Visibility DeploymentVisibility { get => _DeploymentVisibility; set { _DeploymentVisibility = value; OnPropertyChanged("DeploymentVisibility"); } }
			public bool UseCustomGDB { get => _UseCustomGDB; set { _UseCustomGDB = value; OnPropertyChanged("UseCustomGDB"); } }
			public CommandLineAction CustomGDBAction { get => _CustomGDBAction; set { _CustomGDBAction = value; OnPropertyChanged("CustomGDBAction"); } }
			public bool IsRemoteBuild { get => _IsRemoteBuild; set { _IsRemoteBuild = value; OnPropertyChanged("IsRemoteBuild"); } }
			public bool UseCtrlBreak { get => _UseCtrlBreak; set { _UseCtrlBreak = value; OnPropertyChanged("UseCtrlBreak"); } }
			public bool UseSudo { get => _UseSudo; set { _UseSudo = value; OnPropertyChanged("UseSudo"); } }
			public string DeploymentDirectory { get => _DeploymentDirectory; set { _DeploymentDirectory = value; OnPropertyChanged("DeploymentDirectory"); } }

			/// <summary>
			/// Moves the SettingsChanged subscription from the old editor to the new one, so only
			/// the selected editor's edits reach the host.
			/// </summary>
			public IKernelConnectionSettingsControl DebugConnectionEditor
			{
				get => _DebugConnectionEditor;
				set
				{
					if (_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged -= _DebugConnectionEditor_SettingsChanged;
					_DebugConnectionEditor = value;
					if (_DebugConnectionEditor != null)
						_DebugConnectionEditor.SettingsChanged += _DebugConnectionEditor_SettingsChanged;
					OnPropertyChanged("DebugConnectionEditor");
				}
			}

			private void _DebugConnectionEditor_SettingsChanged(object sender, EventArgs e)
			{
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}

            public IKernelConnectionSettingsControl[] AllDebugConnectionEditors { get => _AllDebugConnectionEditors; set { _AllDebugConnectionEditors = value; OnPropertyChanged("AllDebugConnectionEditors"); } }
			public LinuxKernelSessionSettings SessionSettings { get => _SessionSettings; set { _SessionSettings = value; OnPropertyChanged("SessionSettings"); } }
			public string UserName { get => _UserName; set { _UserName = value; OnPropertyChanged("UserName"); } }

			/// <summary>
			/// TryUpdateProjectContext must have run first, because _Context is dereferenced
			/// directly.
			/// </summary>
			public RemoteHostSettings DeploymentTarget => _Context.DeployTarget;
			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			ProjectContext3 _Context;
		}

		/// <summary>
		/// CreatePropertyPage calls TryUpdateProjectContext before returning the controller, so
		/// _Context is already set for later ImportSettings calls.
		/// </summary>
		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder => 0x300000;
			public System.Drawing.Image Icon => VisualGDB.Properties.Resources.linux_debug_32;
			public string Title => "Debug settings";

			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new LinuxKernelDebugSettingsPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return page.Controller;
			}
		}

		private RemoteHostSettings KernelSessionSettingsControl_ProvideDeployTarget()
		{
			return Controller.DeploymentTarget;
		}

		/// <summary>
		/// Forwards to the controller and returns null when no module list can be obtained.
		/// </summary>
		public InTreeKernelModule[] ProvideKernelModuleList()
		{
			return Controller.ProvideKernelModuleList();
		}

		public void Test(string settingsFile)
		{
			//This is purely for testing purposes
			var sf = ProjectSettingsLoader.Load(new ProjectSettingsFileInfo(settingsFile), false);
			// Uses the same order as Stub, updating the context before importing, because
			// ImportSettings reads _Context.
			var ctx = new ProjectContext3(sf, null, null, false, null, DeploymentStage.SwitchActiveBuildConfiguration);

			Controller.TryUpdateProjectContext(ctx, null);
			Controller.ImportSettings(sf.Debug, null);
		}
	}
}
