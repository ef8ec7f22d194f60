using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// The CMake build settings page: the control holds a controller that the project settings
	/// window talks to, and binds to it.
	/// </summary>
	internal partial class CMakeBuildPropertyPage : UserControl
	{
		public CMakeBuildPropertyPage()
		{
			// The controller exists before InitializeComponent so the XAML bindings to it find it.
			Controller = new ControllerImpl(this);
			DataContext = Controller;
			InitializeComponent();
			Controller.Resources = Resources;
		}

		public ControllerImpl Controller { get; }

		void SynchronizeSysroot_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Controller.SynchronizeSysroot();
			}
			catch (System.Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		void CopyLinkerScript_Click(object sender, RoutedEventArgs e) => Controller.CopyLinkerScript();

		void CFLAGS_EditValue(object sender, VelmeNex.WPF.FilesAndLists.BasicListEditor.EditListEventArgs e) => Controller.EditCFLAGSValue(e);

		/// <summary>
		/// The state behind the page's properties, and its change notifications.
		/// </summary>
		public partial class ControllerImpl
		{
			/// <summary>
			/// The entry of the target list that stands for "no explicit main target".
			/// </summary>
			const string AutoTargetWrapperText = "(automatic)";

			public ControllerImpl(UIElement control)
			{
				WPFControl = control;
			}

			public event PropertyChangedEventHandler PropertyChanged;
			public event SettingsChangedHandler SettingsChanged;

			void OnPropertyChanged([CallerMemberName] string name = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
			}

			/// <summary>
			/// Raises the WPF change notification always, but SettingsChanged only for edits made
			/// outside an import, so loading a project does not mark the page as modified.
			/// </summary>
			void OnSettingsPropertyChanged([CallerMemberName] string name = null)
			{
				OnPropertyChanged(name);
				if (!_SettingsImportInProgress)
					SettingsChanged?.Invoke(this, ProjectOptionFlags.None);
			}

			/// <summary>
			/// The resources of the page control, where the file system accessors for the path
			/// boxes are registered.
			/// </summary>
			internal ResourceDictionary Resources
			{
				get => _Resources ?? (_Resources = new ResourceDictionary());
				set => _Resources = value;
			}

			public GatedTextValue InstallationPrefix { get; } = new GatedTextValue("/usr/local");
			public GatedTextValue DeploymentPrefix { get; } = new GatedTextValue("");
			public GatedTextValue SystemType { get; } = new GatedTextValue("Linux");
			public GatedTextValue LinkerScript { get; } = new GatedTextValue("");

			ProjectContext3 _Context;
			CMakeBuildSubsystem2 _Tool;
			ProjectBase _Project;
			ResourceDictionary _Resources;
			PathMapper _PathSimplifier;

			bool _SettingsImportInProgress;
			bool _ToolchainChanged, _CommonFlagsChanged, _CfgFlagsChanged, _TargetFlagsChanged, _EmbeddedSettingsChanged;

			KnownBuildSubsystem _BuildSubsystem;
			bool _SmartOutOfDateCheck;
			string _CustomGeneratorType;
			AdvancedToolchainSelectionControl.Controller _ToolchainController;
			CommandLineAction _MakeCommand, _CMakeCommand;
			string _BinaryDirectory, _CMakeListsDirectory;
			string[] _ExtraModuleDirs, _ExtraPrefixDirs, _ExtraConfigurationVariables;
			bool _UseExistingToolchainFile;
			string _ExistingToolchainFile;
			bool _UpdateCMakeLists, _DumpCompilerCommandLines, _UseCCache, _CanUseCCache;
			string[] _AllTargets;
			string _SelectedTarget;
			bool _IsAndroidProject, _IsESPIDFProject, _IsCrossCompiled;
			CMakeCleanMode _CleanMode;
			bool _DeployAsRoot, _DebugCustomProgram;
			string _DebuggedProgram;
			string[] _LibraryDirectories, _LibraryNames, _AdditionalLinkerInputs;
			CMakeBuildSubsystemSettings.CMakeBuildType _ConfigurationType;
			string[] _PreprocessorMacros;
			string _CFLAGS, _CXXFLAGS;
			string[] _CommonPreprocessorMacros, _CommonIncludeDirectories, _CommonLibraryDirectories;
			string _CommonCFLAGS, _CommonCXXFLAGS;
			string _DefaultLinkerScript;
			bool _GenerateBinFile, _GenerateHexFile, _PreprocessLinkerScript;
			bool _IsAdvancedCMakeProject, _IsAdvancedEmbeddedProject, _HasStartupTarget;
			char _ModulePathSeparator;
			string _PersistenceKeyBase;
			bool _CanEditToolchain, _CanSynchronizeSysroot, _AllowChangingRemoteHost;
			CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode _HeaderSearchMode;
			string _CustomTargetDefinitionDirectory, _HeaderFileExtensions;
		}
	}
}
