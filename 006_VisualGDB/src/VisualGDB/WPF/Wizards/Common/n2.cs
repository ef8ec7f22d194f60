/*
 * Collects the settings for importing an existing CMake project and packs them into a
 * CMakeImportSettings object. Initialize must be called first. It registers file access for the
 * build host, chooses the CMake command for a remote host, a Cygwin toolchain or the local tool,
 * and fills the target list. Each change to SourceDirectory reparses CMakeLists.txt for top-level
 * executables and triggers revalidation. When the page advances in the local-tool case, it checks
 * that CMakeLists.txt exists and, if one is named, that the toolchain file exists and sets a
 * compiler. If the toolchain file is missing, it asks the user before continuing.
 */
using System.Linq;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Interaction logic for CMakeImportSourcePage.xaml
	/// </summary>
	internal partial class CMakeImportSourcePage : System.Windows.Controls.UserControl
	{
		public CMakeImportSourcePage()
		{
			InitializeComponent();
			this.DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }


		public class ControllerImpl : WPFWizardPageController
		{
			CMakeImportSourcePage _Control;
			ZalmeZa.Commands.RemoteHostSettings _BuildHost;
			string _MainSourceDirectory, _ProjectDir;
			/// <summary>
			/// A sentinel entry that is always offered in the target list; Settings turns it into a
			/// null MainTargetName.
			/// </summary>
			const string SpecifyTargetLaterText = "(Specify debugged file later)";
			/// <summary>
			/// True only when Initialize took the local-tool branch; it gates the file checks in
			/// CommitPage.
			/// </summary>
			bool _UseLocalCMake;
			ZalmeZa.Commands.RemoteHostSettings _DeployHost;
			string _DeployDir;
			BSPEngine.RawGCCSpecs _DiscoveredSpecs;
			VisualGDB.Backend.NewToolchainEngine.ManagedToolchain _ParsedToolchain;

			public ControllerImpl(CMakeImportSourcePage control) : base(control, "Import CMake Project")
			{
				_Control = control;
				// Falls back to an empty string so the binding gets "" instead of null when no
				// default directory is configured.
				ToolchainFileInitialDirectory = HostHelpers.AppServices.AppSettings.CMake.DefaultCMakeToolchainDirectory ?? "";
				BuildSubdirectory = ProjectBase.DefaultCMakeDebugSubdirectory;
			}

			public void Initialize(VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain, string projectDir, ZalmeZa.Commands.RemoteHostSettings buildHost, ZalmeZa.Commands.RemoteHostSettings deployHost, string deployDir, string mainSourceDirectory = null, bool useCmakeProjectSubsystem = false)
			{
				// Registers a file-system accessor for the build host under the page's resources.
				RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, buildHost, null);

				_ProjectDir = projectDir;
				_UseLocalCMake = false;
				_DeployDir = deployDir;
				// Three cases. A valid remote build host gets the bare command name "cmake". A
				// Cygwin toolchain gets cmake.exe beside its gcc. Any other case gets the tool
				// path. In the first two cases CMakeLocation and the default are equal, so
				// CMakeOverridden makes no difference.
				if (ZalmeZa.Commands.RemoteHostSettings.IsValid(buildHost))
					CMakeLocation = CMakeLocationDefault = "cmake";
				else if (toolchain != null && toolchain.IsCygwin)
					CMakeLocation = CMakeLocationDefault = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(toolchain.GCC), "cmake.exe");
				else
				{
					// CMakeLocation gets the concrete tool path while the default keeps the
					// literal "$(...)" text, so Settings emits that text unless CMakeOverridden is
					// set.
					CMakeLocation = AppDirectories.GetToolPath(useCmakeProjectSubsystem ? AppDirectories.BuildTypeFlag.ProjectSubsystem : AppDirectories.BuildTypeFlag.Default, AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser);
					CMakeLocationDefault = "$(DRAVIDOR_CMAKE_PATH)";
					_UseLocalCMake = true;
				}

				_MainSourceDirectory = mainSourceDirectory;
				if (mainSourceDirectory != null)
					SourceDirectory = mainSourceDirectory;
				_BuildHost = buildHost;
				_DeployHost = deployHost;
				UseCMakeProjectSubsystem = useCmakeProjectSubsystem;

				// Runs again now that _BuildHost is set, so the remote/local decision uses the new
				// host.
				UpdateTargetList();
			}

			private void UpdateTargetList()
			{
				// For a remote build host the CMakeLists.txt is not read locally, so only the
				// sentinel is offered.
				if (ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost))
					AllTargets = new[] { SpecifyTargetLaterText };
				else
				{
					try
					{
						// Path.Combine throws on a null SourceDirectory; that case, a missing file
						// and a parse failure all land in the catch and leave only the sentinel.
						var contents = System.IO.File.ReadAllText(System.IO.Path.Combine(SourceDirectory, "CMakeLists.txt"));
						var parser = new BuildFlagTypes(null, contents.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None));
						// Lines are split on CRLF or LF. The executables come first and the
						// sentinel last, for example {"app", "tests", SpecifyTargetLaterText}.
						AllTargets = parser.EnumTopLevelExecutables().EnsureNotNull().AppendSlow(SpecifyTargetLaterText).ToArray();
					}
					catch
					{
						AllTargets = new[] { SpecifyTargetLaterText };
					}
				}
				// Selects the first executable, or the sentinel if none was found.
				SelectedTarget = AllTargets?.FirstOrDefault();
			}

			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				if (name == nameof(SourceDirectory))
				{
					// Rebuilding the list also resets SelectedTarget, so a new source directory
					// discards the earlier target choice.
					UpdateTargetList();
					RaiseInputsValidChangedEvent();
				}
				else if (name == nameof(CMakeLocation))
					RaiseInputsValidChangedEvent();
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				// Runs only on Advance in the local-tool case. Any exception thrown here stops the
				// commit before base.CommitPage runs.
				if (commitMode == PageBase.CommitMode.Advance && _UseLocalCMake)
				{
					if (string.IsNullOrEmpty(SourceDirectory))
						throw new System.Exception("Please specify the soruce directory");
					var src = System.IO.Path.Combine(SourceDirectory, "CMakeLists.txt");
					if (!System.IO.File.Exists(src))
						throw new System.Exception("Missing " + src);
					if (ExistingToolchainFile)
						CheckToolchainFile();
				}
				base.CommitPage(commitMode);
			}

			private void CheckToolchainFile()
			{
				var path = ToolchainFile;
				if (string.IsNullOrEmpty(path))
				{
					// Declining cancels the commit with OperationCanceledException; accepting
					// continues with no toolchain file checked.
					if (!MessageDialogs.AskYesNo("The existing toolchain file was not specified. Do you want to proceed without generating a toolchain file or referencing one?"))
						throw new System.OperationCanceledException();
					return;
				}

				string contents;
				// A local path is resolved against SourceDirectory and read from disk; a remote
				// path is downloaded as typed through a build-host connection.
				if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost))
				{
					path = PathUtils.ResolveAgainstDirectory(SourceDirectory, path, false);
					if (!System.IO.File.Exists(path))
						throw new System.Exception("Missing toolchain file: " + path);
					contents = System.IO.File.ReadAllText(path);
				}
				else
				{
					using (var fetcher = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_BuildHost, AccessFlags8.None, null))
					{
						contents = fetcher.DownloadText(path);
						if (contents == null)
							throw new System.Exception("Failed to read " + path);
					}
				}

				string compilerC = null;
				string compilerCxx = null;
				string sysroot = null;

				// Parse errors are swallowed; the values then stay null and lead to the warning
				// below.
				try
				{
					using (var parser = new BuildFlagTypes(path, contents.Split(new[] { "\r\n", "\n" }, System.StringSplitOptions.None)))
					{
						compilerC = parser.TryGetValue("CMAKE_C_COMPILER", true);
						compilerCxx = parser.TryGetValue("CMAKE_CXX_COMPILER", true);
						sysroot = parser.TryGetValue("CMAKE_SYSROOT", true);
					}
				}
				catch { }

				// Warns only when both compiler entries are missing; one of them is enough to
				// pass.
				if (compilerC == null && compilerCxx == null)
					if (!MessageDialogs.AskWarning("CMake toolchain file does not define neither CMAKE_C_COMPILER nor CMAKE_CXX_COMPILER. VisualKernel will not be able to the toolchain from the toolchain file. Ignore and continue?"))
						throw new System.OperationCanceledException();
			}

			public BSPEngine.LoadedBSP.ConfiguredMCU EmbeddedMCU { get; set; }

			/// <summary>
			/// Opens connections to both hosts and runs a toolchain test. It uses the embedded test
			/// when an MCU is set, the Linux check when either host is remote, and the Windows
			/// probe otherwise. It returns SpecsWithBuiltins, or null when the test returns no
			/// result.
			/// </summary>
			private BSPEngine.RawGCCSpecs TestParsedToolchain(VisualGDB.Backend.NewToolchainEngine.ManagedToolchain toolchain)
			{
				using (var buildOps = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_BuildHost, AccessFlags8.None, null))
				using (var deployOps = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_DeployHost, AccessFlags8.None, null))
				{
					var resolver = new BuildVariableResolver();
					if (EmbeddedMCU != null)
						return EmbeddedProjectSubsystem.RunEmbeddedToolchainTest(new ToolchainContext(buildOps, deployOps, resolver, toolchain, new BSPEngine.ToolFlags(), _DeployDir, null, null, null, true), null, EmbeddedMCU)?.SpecsWithBuiltins;
					if (ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost) || ZalmeZa.Commands.RemoteHostSettings.IsValid(_DeployHost))
						return LinuxProjectSubsystem.ValidateCompilerFlags(new ToolchainContext(buildOps, deployOps, resolver, toolchain, new BSPEngine.ToolFlags(), _DeployDir, null, null, null, true))?.SpecsWithBuiltins;
					return WindowsProjectSubsystem.GetToolchainInfo(new ToolchainContext(buildOps, deployOps, resolver, toolchain, new BSPEngine.ToolFlags(), _DeployDir, null, null, null, true))?.SpecsWithBuiltins;
				}
			}

			public CMakeImportSettings Settings
			{
				get
				{
					string relPath = null;
					// A relative source path is computed only when a main source directory was
					// given. For a remote host, both paths are first expanded against the project
					// directory and the result uses forward slashes.
					if (_MainSourceDirectory != null)
					{
						if (ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost))
						{
							relPath = PathUtils.ResolveAgainstDirectory(VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(_MainSourceDirectory, _ProjectDir), VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(SourceDirectory, _ProjectDir), false);
							relPath = relPath.Replace('\\', '/');
						}
						else
							relPath = PathUtils.ResolveAgainstDirectory(_MainSourceDirectory, SourceDirectory, false);
					}

					// "." means the source directory is the main directory itself, and that case
					// is stored as an empty string.
					if (relPath == ".")
						relPath = "";

					var settings = new CMakeImportSettings
					{
						CMakeCommand = CMakeOverridden ? CMakeLocation : CMakeLocationDefault,
						CMakeEnvironment = ZalmeZa.Commands.ModifiedEnvirionment.FromSingleString(Environment),
						DebugSubdir = DebugSubdirectory,
						DebugBuildType = DebugBuildType,
						ReleaseSubdir = ReleaseSubdirectory,
						ReleaseBuildType = ReleaseBuildType,
						MainTargetName = SelectedTarget == SpecifyTargetLaterText ? null : SelectedTarget,
						ExportCompileCommands = ExportBuildCommandLines,
						RelativeSourceDir = relPath
					};

					// With the project subsystem, both configurations share the single
					// BuildSubdirectory and the Debug and Release subdirectories are ignored.
					if (UseCMakeProjectSubsystem)
						settings.DebugSubdir = settings.ReleaseSubdir = BuildSubdirectory;

					if (ExistingToolchainFile)
					{
						// An empty name in existing-file mode sets DisableToolchainFile. Otherwise
						// the path is resolved against SourceDirectory and converted to forward
						// slashes for a remote host.
						if (string.IsNullOrEmpty(ToolchainFile))
							settings.DisableToolchainFile = true;
						else
						{
							var path = PathUtils.ResolveAgainstDirectory(SourceDirectory, ToolchainFile, false);
							if (ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost))
								path = path.Replace('\\', '/');
							settings.ExistingToolchainFile = path;
							settings.ParsedToolchain = _ParsedToolchain;
						}
					}

					return settings;
				}
			}

			/// <summary>
			/// The discovered specs are exposed only in existing-toolchain-file mode; otherwise
			/// this returns null.
			/// </summary>
			public BSPEngine.RawGCCSpecs SpecsOverride => ExistingToolchainFile ? _DiscoveredSpecs : null;

			/// <summary>
			/// Reports the first missing required field; a null result means the inputs are valid.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrEmpty(SourceDirectory))
					return "Please specify the directory with CMakeLists.txt";
				if (string.IsNullOrEmpty(CMakeLocation))
					return "Please specify the path to CMake executable";
				return null;
			}

			public string SourceRootDirectory => SourceDirectory;

			/// <summary>
			/// Converts between the textbox text and the browse dialog path. Toward the dialog it
			/// expands the project-directory text and appends \CMakeLists.txt. Back from the dialog
			/// it strips the file name. For a remote host it then turns the project directory into
			/// $(ProjectDirUnixStyle); for a local host it takes the directory, e.g.
			/// C:\src\app\CMakeLists.txt gives C:\src\app.
			/// </summary>
			internal void MapSourceDirPath(VelmeNex.WPF.FilesAndLists.MapPathEventArgs e)
			{
				var path = e.Path;
				try
				{
					if (e.Direction == VelmeNex.WPF.FilesAndLists.PathMapDirection.TextBoxToBrowse)
						path = VisualGDB.WPF.Wizards.Linux.SourceDisposition.LinuxSourceDispositionPageControllerBase.ExpandUnixStyleProjectDir(path, _ProjectDir) + "\\CMakeLists.txt";
					else if (ZalmeZa.Commands.RemoteHostSettings.IsValid(_BuildHost))
					{
						path = PathHelper.TrimFileName(path);
						if (_ProjectDir != null)
							path = path.Replace(BuildVariableExpander.ToUnixPath(_ProjectDir), "$(ProjectDirUnixStyle)");
					}
					else
						path = System.IO.Path.GetDirectoryName(path);
				}
				catch { }
				finally
				{
					// Written back in finally, so a failed conversion still returns the unchanged
					// input path.
					e.Path = path;
				}

			}

			private string _BuildSubdirectory;
			public string BuildSubdirectory { get { return _BuildSubdirectory; } set { _BuildSubdirectory = value; OnPropertyChanged(nameof(BuildSubdirectory)); } }

			private string _SourceDirectory;
			public string SourceDirectory { get { return _SourceDirectory; } set { _SourceDirectory = value; OnPropertyChanged(nameof(SourceDirectory)); } }

			private string _DebugSubdirectory = "Debug";
			public string DebugSubdirectory { get { return _DebugSubdirectory; } set { _DebugSubdirectory = value; OnPropertyChanged(nameof(DebugSubdirectory)); } }

			private string _ReleaseSubdirectory = "Release";
			public string ReleaseSubdirectory { get { return _ReleaseSubdirectory; } set { _ReleaseSubdirectory = value; OnPropertyChanged(nameof(ReleaseSubdirectory)); } }

			private string _ToolchainFileInitialDirectory;
			public string ToolchainFileInitialDirectory { get { return _ToolchainFileInitialDirectory; } set { _ToolchainFileInitialDirectory = value; OnPropertyChanged(nameof(ToolchainFileInitialDirectory)); } }

			private string _ToolchainFile;
			public string ToolchainFile { get { return _ToolchainFile; } set { _ToolchainFile = value; OnPropertyChanged(nameof(ToolchainFile)); } }

			private bool _ExistingToolchainFile;
			public bool ExistingToolchainFile { get { return _ExistingToolchainFile; } set { _ExistingToolchainFile = value; OnPropertyChanged(nameof(ExistingToolchainFile)); } }

			string _CMakeLocation;
			public string CMakeLocation { get { return _CMakeLocation; } set { _CMakeLocation = value; OnPropertyChanged(nameof(CMakeLocation)); } }

			bool _CMakeOverridden;
			public bool CMakeOverridden { get { return _CMakeOverridden; } set { _CMakeOverridden = value; OnPropertyChanged(nameof(CMakeOverridden)); } }

			string _Environment;
			public string Environment { get { return _Environment; } set { _Environment = value; OnPropertyChanged(nameof(Environment)); } }

			private VisualGDB.Wizard.Linux.SourceImportMode _SourceImportMode;
			public VisualGDB.Wizard.Linux.SourceImportMode SourceImportMode { get { return _SourceImportMode; } set { _SourceImportMode = value; OnPropertyChanged(nameof(SourceImportMode)); } }

			private VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType _DebugBuildType;
			public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType DebugBuildType { get { return _DebugBuildType; } set { _DebugBuildType = value; OnPropertyChanged(nameof(DebugBuildType)); } }

			/// <summary>
			/// Release builds default to RELWITHDEBINFO; Debug keeps the enum's default value.
			/// </summary>
			private VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType _ReleaseBuildType = VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType.RELWITHDEBINFO;
			public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType ReleaseBuildType { get { return _ReleaseBuildType; } set { _ReleaseBuildType = value; OnPropertyChanged(nameof(ReleaseBuildType)); } }

			private string[] _AllTargets;
			public string[] AllTargets { get { return _AllTargets; } set { _AllTargets = value; OnPropertyChanged(nameof(AllTargets)); } }

			private string _SelectedTarget;
			public string SelectedTarget { get { return _SelectedTarget; } set { _SelectedTarget = value; OnPropertyChanged(nameof(SelectedTarget)); } }

			private bool _UseCMakeProjectSubsystem;
			public bool UseCMakeProjectSubsystem { get { return _UseCMakeProjectSubsystem; } set { _UseCMakeProjectSubsystem = value; OnPropertyChanged(nameof(UseCMakeProjectSubsystem)); } }

			private bool _ExportBuildCommandLines = true;
			public bool ExportBuildCommandLines { get { return _ExportBuildCommandLines; } set { _ExportBuildCommandLines = value; OnPropertyChanged(nameof(ExportBuildCommandLines)); } }

			private string _CMakeLocationDefault;
			public string CMakeLocationDefault { get { return _CMakeLocationDefault; } set { _CMakeLocationDefault = value; OnPropertyChanged(nameof(CMakeLocationDefault)); } }
		}

		private void FileSelector_MapPath(object sender, VelmeNex.WPF.FilesAndLists.MapPathEventArgs e)
		{
			Controller.MapSourceDirPath(e);
		}
	}
	/// <summary>
	/// A plain field bag filled by the controller's Settings getter; DisableToolchainFile and
	/// ExistingToolchainFile are set only in existing-toolchain-file mode.
	/// </summary>
	public class CMakeImportSettings
	{
		public string CMakeCommand;
		public ZalmeZa.Commands.ModifiedEnvirionment CMakeEnvironment;
		public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType DebugBuildType;
		public string DebugSubdir;
		public VisualGDB.Backend.Subsystems.Build.CMake.CMakeBuildSubsystemSettings.CMakeBuildType ReleaseBuildType;
		public string ReleaseSubdir;
		public string MainTargetName;
		public bool ExportCompileCommands;
		public string RelativeSourceDir;
		public string ExistingToolchainFile;
		public bool DisableToolchainFile;
		public VisualGDB.Backend.NewToolchainEngine.ManagedToolchain ParsedToolchain;
	}
}
