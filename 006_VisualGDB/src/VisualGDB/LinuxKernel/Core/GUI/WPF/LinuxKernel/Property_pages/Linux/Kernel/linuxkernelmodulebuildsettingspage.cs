/*
 * Hosts the kernel-module build settings property page. The page is a UserControl, and its nested
 * ControllerImpl serves as both its DataContext and the IPropertyPage that Stub returns.
 * TryUpdateProjectContext stores the project context and the default header path. ImportSettings
 * does nothing until that context exists; after that, it loads
 * LinuxKernelModuleBuildSubsystemSettings into the bound properties and creates the kernel-release
 * and cross-compiler sub-controllers. ExportSettings writes the values back, and setters and
 * sub-controller changes raise SettingsChanged. CFLAGS are kept outside the settings object: they
 * are read from the build environment and passed back as pending build changes only after being
 * set.
 */
using MeldeTia.Tools;
namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel
{
	using System.Linq;
	using System.ComponentModel;
    using VelmeNex.WPF.FilesAndLists;
	using System.IO;
	using VisualGDB.LinuxKernel.Subsystems;

	public partial class LinuxKernelModuleBuildSettingsPage : System.Windows.Controls.UserControl
	{
		public LinuxKernelModuleBuildSettingsPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal ControllerImpl Controller { get; }

		internal class ControllerImpl : IWpfHost, IPropertyPage, INotifyPropertyChanged
		{
			public ControllerImpl(LinuxKernelModuleBuildSettingsPage page)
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

			public System.Windows.Forms.Control Control
			{
				get { return null; }
			}

			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// The header directory is saved as null, meaning auto-detect, in two cases: when
			/// auto-detect is on, and when the custom path equals the default path. So a user who
			/// types the default path sees auto-detect switched on after reloading.
			/// </summary>
			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var config = TypedCast.Cast<LinuxKernelModuleBuildSubsystemSettings>(settingsObject);
				config.VerboseBuild = VerboseMode;

				if (AutoDetectKernelDirectory || CustomHeaderDirectory == _DefaultHeaderDirectory)
					config.KernelHeaderDirectory = null;
				else
					config.KernelHeaderDirectory = CustomHeaderDirectory;

				// Before any import has created a release controller, a default KernelVersion is
				// stored.
				config.KernelVersion = KernelReleaseController?.KernelVersion ?? new KernelVersion();
				config.IntelliSenseMode = IntelliSenseMode;

				// The kernel project reference is saved relative to the project file's directory,
				// and only when auto kernel is off and a path is set. ImportSettings reverses this
				// with Path.Combine.
				if (!IsAutoKernel && !string.IsNullOrEmpty(ReferencedKernelProject))
					config.CustomKernelProjectReference = PathUtils.MakeRelativePath(Path.GetDirectoryName(_Context.ProjectSettings2.SavedFileName), ReferencedKernelProject, false);
				else
					config.CustomKernelProjectReference = null;

				config.AdditionalMakeArguments = ExtraMakeArgs;
				config.CrossCompilationSettings = CrossCompilerController?.Settings;

				// Compiler flags are written to pending build changes only if CFLAGS was set after
				// the last import, because import clears the flag once it has loaded them.
				if(_MakefileUpdatePending)
				{
					var u = ectx.GetPendingChangesObject<PendingBuildChanges>();
					var c = new BuildSettings2 { m_Value = CFLAGS };

					u.CompilationFlags = c;
					ectx.InvalidateIntelliSenseSetup();
				}
			}

			/// <summary>
			/// Returns without changes when no context is set or when the cast yields null.
			/// </summary>
			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				if (_Context == null)
					return;

				var settings = TypedCast.Cast<LinuxKernelModuleBuildSubsystemSettings>(settingsObject);
				if (settings == null)
					return;

				VerboseMode = settings.VerboseBuild;

				// An empty header directory means auto-detect. The custom field is pre-filled with
				// the default path, which ExportSettings then treats as the same as auto-detect.
				if (string.IsNullOrEmpty(settings.KernelHeaderDirectory))
				{
					AutoDetectKernelDirectory = true;
					CustomHeaderDirectory = _DefaultHeaderDirectory;
				}
				else
				{
					AutoDetectKernelDirectory = false;
					CustomHeaderDirectory = settings.KernelHeaderDirectory;
				}

				var proj = _Context.GetBackendAs<LinuxKernelProjectSubsystem>();
				var mk = _Context.GetGlobalData<KernelBuildInfo>();
				// A new release selector is created on each import from the target host, the build
				// host, the saved kernel version and the GDB command of the kernel build info.
				KernelReleaseController = new KernelReleaseSelector.ControllerImpl(_Context.DefaultRemoteHost, proj.BuildHost, settings.KernelVersion, mk.GdbCommand, KernelReleaseSelector.ControllerImpl.KernelVersionSource.FromSettings);

				var u = _Context.Subsystem as LinuxKernelModuleBuildEnvironment;
				var content = u.GetCompilerFlags();
				// The CFLAGS setter sets _MakefileUpdatePending, so the flag is cleared on the
				// next line to mark the loaded flags as unchanged. Without that, every export
				// would push the flags back as pending build changes.
				CFLAGS = content.m_Value;
				_MakefileUpdatePending = false;

				if (!string.IsNullOrEmpty(settings.CustomKernelProjectReference))
				{
					IsAutoKernel = false;
					// The relative reference is resolved against the project file's directory and
					// then normalized. If GetFullPath throws, the combined path is kept as it is.
					ReferencedKernelProject = Path.Combine(Path.GetDirectoryName(_Context.ProjectSettings2.SavedFileName), settings.CustomKernelProjectReference);
					try
					{
						ReferencedKernelProject = Path.GetFullPath(ReferencedKernelProject);
					}
					catch
					{
					}
				}
				else
					IsAutoKernel = true;

				ExtraMakeArgs = settings.AdditionalMakeArguments;
				CrossCompilerController = new VisualGDB.WPF.Wizards.Linux.Kernel.CrossCompilerSettingsController() { Settings = settings.CrossCompilationSettings }; 
				IntelliSenseMode = settings.IntelliSenseMode;
			}

			/// <summary>
			/// Stores the context before anything else, because ImportSettings returns early while
			/// _Context is null.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair openFlags)
			{
				_Context = newProjectContext;
				var opts = newProjectContext.GetBackendAs<LinuxKernelProjectSubsystem>();
				_RemoteProject = ZalmeZa.Commands.RemoteHostSettings.IsValid(opts.HostSettings);
				var msg = newProjectContext.TryGetGlobalData<LinuxKernelModuleBuilder>(false);

				try
				{
					// If reading the path throws, the default falls back to an empty string. This
					// includes the case where TryGetGlobalData returned null.
					_DefaultHeaderDirectory = msg.DefaultKernelHeaderPath;
				}
				catch
				{
					_DefaultHeaderDirectory = "";
				}

				// File browsing uses the backend host when its settings are valid, and the default
				// remote host otherwise.
				_Page.Resources[ModelTransformerKeys.DefaultFSAccessor] = new RemoteFSAccessor(ZalmeZa.Commands.RemoteHostSettings.IsValid(newProjectContext.BackendHostSettings) ? newProjectContext.BackendHostSettings : newProjectContext.DefaultRemoteHost);
				return true;
			}

			private void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			/// <summary>
			/// Each controller that is assigned gets a handler that forwards its property changes
			/// as page SettingsChanged.
			/// </summary>
			public KernelReleaseSelector.ControllerImpl KernelReleaseController
			{
				get { return _KernelReleaseController; }
				set
				{
					_KernelReleaseController = value;
					OnPropertyChanged("KernelReleaseController");

					if (value != null)
						value.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
				}
			}

			public bool VerboseMode
			{
				get { return _VerboseMode; }
				set { _VerboseMode = value; OnPropertyChanged("VerboseMode"); }
			}

			public bool AutoDetectKernelDirectory
			{
				get { return _AutoDetectKernelDirectory; }
				set { _AutoDetectKernelDirectory = value; OnPropertyChanged("AutoDetectKernelDirectory"); }
			}

			public string CustomHeaderDirectory
			{
				get { return _CustomHeaderDirectory; }
				set { _CustomHeaderDirectory = value; OnPropertyChanged("CustomHeaderDirectory"); }
			}

			public string ExtraMakeArgs
			{
				get { return _ExtraMakeArgs; }
				set { _ExtraMakeArgs = value; OnPropertyChanged("ExtraMakeArgs"); }
			}

			/// <summary>
			/// Any assignment marks the flags for export, even when the value has not changed.
			/// </summary>
			public string CFLAGS
			{
				get { return _CFLAGS; }
				set
				{
					_CFLAGS = value;
					_MakefileUpdatePending = true;
					OnPropertyChanged("CFLAGS");
				}
			}

			public bool IsAutoKernel
			{
				get
				{
					return _IsAutoKernel;
				}

				set
				{
					_IsAutoKernel = value; OnPropertyChanged("IsAutoKernel");
				}
			}

			public VisualGDB.WPF.Wizards.Linux.Kernel.CrossCompilerSettingsController CrossCompilerController
			{
				get { return _CrossCompilerController; }
				set
				{
					_CrossCompilerController = value;
					OnPropertyChanged("CrossCompilerController");

					// As with the release selector, changes inside the cross-compiler controller
					// are forwarded as page SettingsChanged.
					if (value != null)
						value.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
				}
			}

			public string ReferencedKernelProject
			{
				get { return _ReferencedKernelProject; }
				set
				{
					_ReferencedKernelProject = value;
					OnPropertyChanged("ReferencedKernelProject");
				}
			}

			public KernelIntelliSenseMode IntelliSenseMode { get { return _IntelliSenseMode; } set { _IntelliSenseMode = value; OnPropertyChanged("IntelliSenseMode"); } }

			public string ProductName { get { return "VisualKernel"; } }
			public string KernelProjectFileFilter { get { return "VisualKernel Kernel Projects and Settings|*.vkrnlproj;*.vkrnlsettings"; } }

			LinuxKernelModuleBuildSettingsPage _Page;
			ProjectContext3 _Context;
			bool _RemoteProject;
			string _DefaultHeaderDirectory;
			KernelReleaseSelector.ControllerImpl _KernelReleaseController;
			bool _VerboseMode;

			bool _AutoDetectKernelDirectory;
			string _CustomHeaderDirectory;
			string _ExtraMakeArgs;
			string _CFLAGS;
			bool _MakefileUpdatePending;
			bool _IsAutoKernel;
			VisualGDB.WPF.Wizards.Linux.Kernel.CrossCompilerSettingsController _CrossCompilerController;
			string _ReferencedKernelProject;
			KernelIntelliSenseMode _IntelliSenseMode;
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			public int SortOrder
			{
				get { return 2097152; }
			}

			public string Title { get { return "Module build settings"; } }

			public System.Drawing.Image Icon
			{
				get { return VisualGDB.Properties.Resources.basic_build_32; }
			}

			/// <summary>
			/// TryUpdateProjectContext runs first; otherwise ImportSettings would find no context
			/// and return without loading anything.
			/// </summary>
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair openFlags)
			{
				var page = new LinuxKernelModuleBuildSettingsPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, openFlags);
				return page.Controller;
			}
		}

		/// <summary>
		/// Path mapping for file selectors is delegated to the cross-compiler controller, and
		/// nothing is mapped before one exists.
		/// </summary>
		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.CrossCompilerController?.MapPath(e);
		}
	}
}
