/*
 * Provides the WPF property page for kernel module build settings, with ControllerImpl serving as
 * both the DataContext and the host's IPropertyPage. TryUpdateProjectContext must run first,
 * because ImportSettings returns without loading anything until a context is stored.
 * ImportSettings maps LinuxKernelModuleBuildSubsystemSettings onto bindable properties and builds
 * nested kernel-release and cross-compiler controllers whose changes are forwarded as
 * SettingsChanged. CFLAGS are read from the project's build settings rather than the module
 * settings, and ExportSettings reports them as pending changes only after they have been edited.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using VisualGDB.WPF.Wizards.Linux.Kernel;
using VisualGDB.LinuxKernel;
using System.ComponentModel;
using VisualGDB.LinuxKernel.Subsystems;

using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Linux.Kernel
{
	public partial class LinuxKernelModuleBuildSettingsPage : UserControl
	{
		internal ControllerImpl Controller { get; }
		public LinuxKernelModuleBuildSettingsPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		internal class ControllerImpl : IWpfHost, IPropertyPage, INotifyPropertyChanged
		{
			LinuxKernelModuleBuildSettingsPage _Page;
			ProjectContext3 _Context;

			public ControllerImpl(LinuxKernelModuleBuildSettingsPage linuxKernelModuleBuildSettingsPage)
			{
				_Page = linuxKernelModuleBuildSettingsPage;
			}

			bool _RemoteProject;
			/// <summary>
			/// Filled from KernelHeaderInfo, or set to an empty string when that lookup throws. It
			/// is shown in auto mode and lets ExportSettings recognise an unchanged custom path.
			/// </summary>
			string _DefaultHeaderDirectory;
			KernelReleaseSelector.ControllerImpl _KernelReleaseController;
			bool _VerboseMode;
			bool _AutoDetectKernelDirectory;
			string _CustomHeaderDirectory;
			string _ExtraMakeArgs;
			string _CFLAGS;
			/// <summary>
			/// Set by the CFLAGS setter; ImportSettings clears it after its own CFLAGS assignment,
			/// so only user edits leave it true.
			/// </summary>
			bool _MakefileUpdatePending;
			bool _IsAutoKernel;
			CrossCompilerSettingsController _CrossCompilerController;
			string _ReferencedKernelProject;
			KernelIntelliSenseMode _IntelliSenseMode;

			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				var b = TypedCast.Cast<LinuxKernelModuleBuildSubsystemSettings>(settingsObject);
				b.VerboseBuild = VerboseMode;
				
				// A custom path equal to the default is stored as null, so the next import reopens
				// the page in auto-detect mode.
				if (AutoDetectKernelDirectory || CustomHeaderDirectory == _DefaultHeaderDirectory)
					b.KernelHeaderDirectory = null;
				else
					b.KernelHeaderDirectory = CustomHeaderDirectory;

				// Falls back to a default KernelVersion when no release controller exists, for
				// example when ImportSettings returned early.
				b.KernelVersion= KernelReleaseController?.KernelVersion ?? new KernelVersion();
				b.IntelliSenseMode = IntelliSenseMode;

				// The path is stored relative to the directory of the saved project settings file;
				// in auto-kernel mode or when it is empty, the reference is cleared.
				if (!IsAutoKernel && !string.IsNullOrEmpty(ReferencedKernelProject))
					b.CustomKernelProjectReference = FileNameSanitizer.GetProjectRelativePath(Path.GetDirectoryName(_Context.ProjectSettings.SavedFileName), ReferencedKernelProject, false);
				else
					b.CustomKernelProjectReference = null;

				b.AdditionalMakeArguments = ExtraMakeArgs;
				b.CrossCompilationSettings = CrossCompilerController?.Settings;

				// CFLAGS are sent only as pending changes. They are not saved into b, and
				// _MakefileUpdatePending is set whenever CFLAGS is edited.
				if (_MakefileUpdatePending)
				{
					// The flags also invalidate the IntelliSense setup, because changing compiler
					// flags alters how sources are parsed.
					var pendingChanges = ectx.GetPendingChangesObject<CompilerFlagsChanges>();
					pendingChanges.NewCFlags = new CompilerFlags { Value = CFLAGS };
					ectx.InvalidateIntelliSenseSetup();
				}
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
				// Returns without loading anything if no context has been stored yet or if the
				// cast yields null.
				if (_Context == null)
					return;

				var build = TypedCast.Cast<LinuxKernelModuleBuildSubsystemSettings>(settingsObject);
				if (build == null)
					return;

				VerboseMode = build.VerboseBuild;
				if (string.IsNullOrEmpty(build.KernelHeaderDirectory))
				{
					AutoDetectKernelDirectory = true;
					CustomHeaderDirectory = _DefaultHeaderDirectory;
				}
				else
				{
					AutoDetectKernelDirectory = false;
					CustomHeaderDirectory = build.KernelHeaderDirectory;
				}

				var rq = _Context.FindExtension<ProjectConfiguration>();
				var ph = _Context.GetExtension<KernelVersionSettings>();
				// A new release controller is created on each import from the deploy target, the
				// GDB host, the stored version and the available header choices.
				KernelReleaseController = new KernelReleaseSelector.ControllerImpl(_Context.DeployTarget, rq.GDBHost, build.KernelVersion, ph.HeaderChoices, KernelReleaseSelector.ControllerImpl.KernelVersionSource.FromSettings);
				// CFLAGS come from the project's build settings, not from the module settings
				// object being imported.
				var cflags = (_Context.BuildSettings as CFlagsProvider).GetCompilerFlags();
				CFLAGS = cflags.Value;
				// This must follow the CFLAGS assignment, because that setter marks the flags as
				// pending.
				_MakefileUpdatePending = false;

				if (!string.IsNullOrEmpty(build.CustomKernelProjectReference))
				{
					IsAutoKernel = false;
					// Reverses the export step by joining the relative reference with the project
					// directory; GetFullPath normalises the result, and on failure the combined
					// path is kept.
					ReferencedKernelProject = Path.Combine(Path.GetDirectoryName(_Context.ProjectSettings.SavedFileName), build.CustomKernelProjectReference);
					try { ReferencedKernelProject = Path.GetFullPath(ReferencedKernelProject); } catch { }
				}
				else
					IsAutoKernel = true;

				ExtraMakeArgs = build.AdditionalMakeArguments;
				CrossCompilerController = new CrossCompilerSettingsController { Settings = build.CrossCompilationSettings };
				IntelliSenseMode = build.IntelliSenseMode;
			}

			/// <summary>
			/// Always returns true and ignores ctx2.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				_Context = newProjectContext;
				var build = newProjectContext.FindExtension<ProjectConfiguration>();
				_RemoteProject = RemoteHostSettings.IsValid(build.BuildMachine);

				var dh = newProjectContext.TryFindExtension<KernelHeaderInfo>(false);
				// If dh is null or the property throws, the default falls back to an empty string.
				try { _DefaultHeaderDirectory = dh.DefaultHeaderDirectory; }
				catch { _DefaultHeaderDirectory = ""; }

				// File selectors browse the build machine when it is valid and the deploy target
				// otherwise.
				_Page.Resources[VelmeNex.WPF.FilesAndLists.ModelTransformerKeys.DefaultFSAccessor] = new ModelAccessorWrapper
					(RemoteHostSettings.IsValid(newProjectContext.BuildTarget) ? newProjectContext.BuildTarget : newProjectContext.DeployTarget);

				return true;
			}

			public KernelReleaseSelector.ControllerImpl KernelReleaseController
			{
				get => _KernelReleaseController;
				set
				{
					_KernelReleaseController = value;
					OnPropertyChanged("KernelReleaseController");
					// Any property change on the nested controller is reported to the host as a
					// settings change.
					if (value != null)
						value.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
				}
			}

			public bool VerboseMode { get => _VerboseMode; set { _VerboseMode = value; OnPropertyChanged("VerboseMode"); } }
			public bool AutoDetectKernelDirectory { get => _AutoDetectKernelDirectory; set { _AutoDetectKernelDirectory = value; OnPropertyChanged("AutoDetectKernelDirectory"); } }
			public string CustomHeaderDirectory { get => _CustomHeaderDirectory; set { _CustomHeaderDirectory = value; OnPropertyChanged("CustomHeaderDirectory"); } }
			public string ExtraMakeArgs { get => _ExtraMakeArgs; set { _ExtraMakeArgs = value; OnPropertyChanged("ExtraMakeArgs"); } }
			/// <summary>
			/// Any assignment, even of the same text, marks CFLAGS for export as a pending change.
			/// </summary>
			public string CFLAGS { get => _CFLAGS; set { _CFLAGS = value; _MakefileUpdatePending = true; OnPropertyChanged("CFLAGS"); } }
			public bool IsAutoKernel { get => _IsAutoKernel; set { _IsAutoKernel = value; OnPropertyChanged("IsAutoKernel"); } }

			public CrossCompilerSettingsController CrossCompilerController
			{
				get => _CrossCompilerController;
				set
				{
					_CrossCompilerController = value;
					OnPropertyChanged("CrossCompilerController");
					if (value != null)
						value.PropertyChanged += (s, e) => SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
				}
			}

			public string ReferencedKernelProject { get => _ReferencedKernelProject; set { _ReferencedKernelProject = value; OnPropertyChanged("ReferencedKernelProject"); } }

			public KernelIntelliSenseMode IntelliSenseMode { get => _IntelliSenseMode; set { _IntelliSenseMode = value; OnPropertyChanged("IntelliSenseMode"); } }

			public string ProductName => @"VisualKernel";
			/// <summary>
			/// Uses the standard file-dialog filter format: a description, a bar, then
			/// semicolon-separated patterns.
			/// </summary>
			public string KernelProjectFileFilter => @"VisualKernel Kernel Projects and Settings|*.vkrnlproj;*.vkrnlsettings";

			public AutoSizeKind AutoSizeMode { get { return AutoSizeKind.GrowAndShrink; } }
			public UIElement WPFControl => _Page;
			public System.Windows.Forms.Control Control { get { return null; } }

			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			void OnPropertyChanged(string name)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
				SettingsChanged?.Invoke(this, SettingsEventArgs.Empty);
			}
		}

		internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
		{
			/// <summary>
			/// CreatePropertyPage sets the context before returning the controller, satisfying
			/// ImportSettings' requirement that a context is present.
			/// </summary>
			public int SortOrder => 0x200000;
			public string Title => "Module build settings";
			public System.Drawing.Image Icon => VisualGDB.Properties.Resources.basic_build_32;
			public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
			{
				var page = new LinuxKernelModuleBuildSettingsPage();
				page.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
				return page.Controller;
			}
		}

		private void FileSelector_MapPath(object sender, VelmeNex.WPF.FilesAndLists.MapPathEventArgs e)
		{
			// Nothing happens if no cross-compiler controller has been created yet.
			Controller.CrossCompilerController?.MapPath(e);
		}
	}
}
