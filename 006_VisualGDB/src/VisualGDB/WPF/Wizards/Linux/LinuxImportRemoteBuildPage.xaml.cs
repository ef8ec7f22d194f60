/*
 * Gathers the build, clean and debug settings for a remote Linux project import and turns them
 * into a saved project settings object. The nested controller is the page's binding source, and
 * SetCommonSettings must run first: it stores the toolchain, build host and source folders that
 * the later steps read. Paths are kept as text holding "$(BuildDir)" and "$(SourceDir)", expanded
 * only when a command is run or a browser needs a real path. OnPropertyChanged keeps the working
 * folder default and the executable browser's start folder in step with the build folder, and
 * ExportSettings writes the final values, keeping the placeholders.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using ZalmeZa.Commands;
using VelmeNex.WPF.FilesAndLists;
using System.IO;
using Dravidor;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard.Linux;
using VisualTTY;
using MeldeTia.Tools;

namespace VisualGDB.WPF.Wizards.Linux
{
	/// <summary>
	/// Interaction logic for LinuxImportRemoteBuildPage.xaml
	/// </summary>
	partial class LinuxImportRemoteBuildPage : UserControl
	{
		public LinuxImportRemoteBuildPage()
		{
			InitializeComponent();
			// The controller is also the DataContext, so every XAML binding and the event handlers
			// below go to the same instance.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }
		void OpenSSHShell(object sender, RoutedEventArgs e)
		{
			Controller.OpenShell();
		}
		void RunBuildCommand(object sender, RoutedEventArgs e)
		{
			Controller.RunBuildCOmmand();
		}
		/// <summary>
		/// Both browse handlers share MapPath; the enum value tells it whether to store the
		/// executable relative to the build folder or the folder with its source-folder prefix
		/// shown as "$(SourceDir)".
		/// </summary>
		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapPath(e, ControllerImpl.MappedPath.ExeFile);
		}

		private void FolderSelectorWithDefault_MapPath(object sender, MapPathEventArgs e)
		{
			Controller.MapPath(e, ControllerImpl.MappedPath.BuildDir);
		}

		public class ControllerImpl : WPFWizardPageController
		{
			public ControllerImpl(LinuxImportRemoteBuildPage control) : base(control, "Building and debugging")
			{
				_Control = control;
				
			}

			LinuxImportRemoteBuildPage _Control;
			private ToolchainDefinition _Toolchain;
			private RemoteHostSettings _BuildHost;

			/// <summary>
			/// Must run before MapPath, ReplaceKnownVars or a build command, since all of them read
			/// the remote source folder and build host set here. The "DeployHostAccessor" key is
			/// first registered with the build host and, when the deploy host is valid, registered
			/// again with the deploy host.
			/// </summary>
			public void SetCommonSettings(ToolchainDefinition toolchain, RemoteHostSettings buildHost, LinuxSourceDispositionSettings sourceSettings, string vsProjectDirectory, RemoteHostSettings deployHost, string deployDir)
			{
				_Toolchain = toolchain;
				RemoteSourceDir = sourceSettings.GetRemoteSourceDirectory(vsProjectDirectory);
				LocalSourceDir = sourceSettings.GetLocalSourceDirectory(vsProjectDirectory);
				RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, buildHost, null);
				RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, buildHost, "DeployHostAccessor");
				WorkingDir = "$(BuildDir)";
				_BuildHost = buildHost;
				// Setting BuildDirectory runs OnPropertyChanged, which sets WorkingDirDefault and
				// DebuggedExecutableInitialDirectory to the expanded build folder; the deploy
				// block below runs later, so deploy values replace those defaults.
				BuildDirectory = "$(SourceDir)";
				BuildDirectoryDefault = _RemoteSourceDir;
				// When the local sources already sit in the Visual Studio project folder, there is
				// nowhere to move the project to, so the option is switched off and hidden.
				if (_LocalSourceDir == vsProjectDirectory)
					MoveVsproj = MoveVsprojVisible = false;
				else
					MoveVsprojVisible = true;
				ShowSSHButton = buildHost != null && buildHost.Transport == TransportType.SSH;
				OnPropertyChanged(nameof(BuildDirectory));

				if (RemoteHostSettings.IsValid(deployHost))
				{
					RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, deployHost, "DeployHostAccessor");
					DebuggedExecutableInitialDirectory = deployDir;
					WorkingDir = "$(DeployDir)";
					WorkingDirDefault = deployDir;
				}
			}

			/// <summary>
			/// "$(BuildDir)" is replaced first because BuildDirectory may itself hold
			/// "$(SourceDir)". Example: with BuildDirectory "$(SourceDir)/build" and remote source
			/// "/home/u/src", "$(BuildDir)/a.out" becomes "$(SourceDir)/build/a.out", then
			/// "/home/u/src/build/a.out". Null input comes back as null.
			/// </summary>
			private string ReplaceKnownVars(string str)
			{
				if (str == null)
					return str;
				return str.Replace("$(BuildDir)", BuildDirectory).Replace("$(SourceDir)", _RemoteSourceDir);
			}

			/// <summary>
			/// Returns null when no toolchain has been set. With useBuildVars the command keeps the
			/// "$(BuildDir)" placeholder for saving; without it the build folder is expanded to a
			/// real path for running now. The command is bound to the build host.
			/// </summary>
			private CommandLineAction CookBuildCommand(bool cleanMode, bool useBuildVars)
			{
				if (_Toolchain == null)
					return null;
				var action =  _Toolchain.GenerateCustomBuildCommand(cleanMode ? CleanCmd : BuildCmd, useBuildVars ? "$(BuildDir)" : ReplaceKnownVars(BuildDirectory), true);
				action.RemoteHost = _BuildHost;
				return action;
			}

			/// <summary>
			/// Runs the build at once with expanded paths; any exception goes to the error dialog
			/// rather than out of the button handler.
			/// </summary>
			public void RunBuildCOmmand()
			{
				try
				{
					var action = CookBuildCommand(false, false);
					var runner = new CommandRunner(action);
					runner.Run();
				}
				catch(Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			/// <summary>
			/// Every property setter passes through here, so a build folder change always resets
			/// the working folder default and the browser's start folder to the expanded path, and
			/// executable changes re-run input validation.
			/// </summary>
			protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				switch(name)
				{
					case nameof(BuildDirectory):
						{
							var dir = ReplaceKnownVars(BuildDirectory);
							WorkingDirDefault = dir;
							DebuggedExecutableInitialDirectory = dir;
						}
						break;
					case nameof(DebuggedExecutableUnknown):
					case nameof(DebuggedExecutable):
						RaiseInputsValidChangedEvent();
						break;
				}
			}




			/// <summary>
			/// The page is valid when the user chose to pick the executable later or entered one.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (!DebuggedExecutableUnknown && string.IsNullOrEmpty(DebuggedExecutable))
					return "Please select a program to debug or enable the 'ask me later' option.";
				return null;
			}

			public string CleanCmd { get => _CleanCmd; set { _CleanCmd = value; OnPropertyChanged(nameof(CleanCmd)); } }
			public string BuildCmd { get => _BuildCmd; set { _BuildCmd = value; OnPropertyChanged(nameof(BuildCmd)); } }
			string _CleanCmd = "make clean";
			string _BuildCmd = "make";

			public string RemoteSourceDir
			{
				get { return _RemoteSourceDir; }
				set { _RemoteSourceDir = value; OnPropertyChanged(nameof(RemoteSourceDir)); }
			}
			public string DebuggedExecutableInitialDirectory
			{
				get { return _DebuggedExecutableInitialDirectory; }
				set { _DebuggedExecutableInitialDirectory = value; OnPropertyChanged(nameof(DebuggedExecutableInitialDirectory)); }
			}
			public string DebuggedExecutable
			{
				get { return _DebuggedExecutable; }
				set { _DebuggedExecutable = value; OnPropertyChanged(nameof(DebuggedExecutable)); }
			}
			/// <summary>
			/// Derived from DebuggedExecutableUnknown, whose setter raises change events for both.
			/// </summary>
			public bool DebuggedExecutableKnown => !DebuggedExecutableUnknown;
			public bool DebuggedExecutableUnknown
			{
				get { return _DebuggedExecutableUnknown; }
				set { _DebuggedExecutableUnknown = value; OnPropertyChanged(nameof(DebuggedExecutableUnknown)); OnPropertyChanged(nameof(DebuggedExecutableKnown)); }
			}
			public string WorkingDir
			{
				get { return _WorkingDir; }
				set { _WorkingDir = value; OnPropertyChanged(nameof(WorkingDir)); }
			}
			public string WorkingDirDefault
			{
				get { return _WorkingDirDefault; }
				set { _WorkingDirDefault = value; OnPropertyChanged(nameof(WorkingDirDefault)); }
			}
			public string DebugArgs
			{
				get { return _DebugArgs; }
				set { _DebugArgs = value; OnPropertyChanged(nameof(DebugArgs)); }
			}

			public string BuildDirectory
			{
				get { return _BuildDirectory; }
				set { _BuildDirectory = value; OnPropertyChanged(nameof(BuildDirectory)); }
			}
			public string BuildDirectoryDefault
			{
				get { return _BuildDirectoryDefault; }
				set { _BuildDirectoryDefault = value; OnPropertyChanged(nameof(BuildDirectoryDefault)); }
			}

			public string LocalSourceDir
			{
				get { return _LocalSourceDir; }
				set { _LocalSourceDir = value; OnPropertyChanged(nameof(LocalSourceDir)); }
			}

			public bool MoveVsprojVisible
			{
				get { return _MoveVsprojVisible; }
				set { _MoveVsprojVisible = value; OnPropertyChanged(nameof(MoveVsprojVisible)); }
			}

			public bool MoveVsproj
			{
				get { return _MoveVsproj; }
				set { _MoveVsproj = value; OnPropertyChanged(nameof(MoveVsproj)); }
			}

			string _RemoteSourceDir;
			string _DebuggedExecutableInitialDirectory;
			string _DebuggedExecutable;
			bool _DebuggedExecutableUnknown;
			string _WorkingDir;
			string _WorkingDirDefault;
			string _DebugArgs;
			private string _BuildDirectory;
			private string _BuildDirectoryDefault;

			private string _LocalSourceDir;

			private bool _MoveVsprojVisible;
			private bool _MoveVsproj;
			private bool _ShowSSHButton;

			public bool ShowSSHButton
			{
				get { return _ShowSSHButton; }
				set
				{
					_ShowSSHButton = value;
					OnPropertyChanged(nameof(ShowSSHButton));
				}
			}


			/// <summary>
			/// Finds stored SSH settings by the build host's name and user and opens a terminal
			/// with them; if none match, an error is shown. It reads _BuildHost directly, so
			/// SetCommonSettings must have set it.
			/// </summary>
			public void OpenShell()
			{
				SSHConnectionSettings sshSettings = HostHelpers.AppServices.HostConnectionFactory.ConnectionStore.FindSettings(_BuildHost.HostName, _BuildHost.UserName);
				if (sshSettings == null)
				{
					MessageDialogs.ShowError("Cannot find SSH settings for " + _BuildHost.HostName, new object[0]);
					return;
				}
				ConnectionFactory.StartSshTerminal(sshSettings.FileName);
			}

			public enum MappedPath
			{
				BuildDir,
				ExeFile,
			}
			/// <summary>
			/// BrowseToTextBox turns an absolute browsed path into text: the executable via
			/// GetPathRelativeToBaseDir against the expanded build folder, the folder by swapping
			/// the remote source prefix for "$(SourceDir)", e.g. "/home/u/src/build" becomes
			/// "$(SourceDir)/build". The other direction expands the variables and joins a relative
			/// result to the build folder. Exceptions are swallowed, and the finally block always
			/// writes back path as it stood, including after an early return.
			/// </summary>
			internal void MapPath(MapPathEventArgs e, MappedPath pathType)
			{
				var path = e.Path;
				try
				{
					if(e.Direction == PathMapDirection.BrowseToTextBox)
					{
						if(string.IsNullOrEmpty(path) || !System.IO.Path.IsPathRooted(path))
							return;
						if (pathType == MappedPath.ExeFile)
							path = PathUtils.GetPathRelativeToBaseDir(ReplaceKnownVars(BuildDirectory), path, false);
						else
							path = path.Replace(_RemoteSourceDir, "$(SourceDir)");
					}
					else
					{
						path = ReplaceKnownVars(path);
						if(string.IsNullOrEmpty(path) || System.IO.Path.IsPathRooted(path))
							return;
						path = System.IO.Path.Combine(ReplaceKnownVars(BuildDirectory), path);
					}
				}
				catch
				{ }
				finally
				{
					e.Path = path;
				}
			}

			/// <summary>
			/// Build and clean commands keep "$(BuildDir)"; the build folder is recorded only when
			/// its text differs from the literal remote source path.
			/// </summary>
			public VisualGDB.Wizard.Linux.LinuxImportedProjectSettings ExportSettings(ref LinuxSourceDispositionSettings sourceSettings, VisualGDB.Wizard.Linux.SourceImportMode importMode, ref string vsProjectDir)
			{
				var settings = new VisualGDB.Wizard.Linux.LinuxImportedProjectSettings()
				{
					SourceMode = importMode,
					BuildCommand = CookBuildCommand(false, true),
					CleanCommand = CookBuildCommand(true, true),
				};

				if (BuildDirectory != _RemoteSourceDir)
					sourceSettings.AlternativeBuildDirectoryEncodedWithVars = BuildDirectory;
				// Executable, arguments and working folder are saved only when the executable is
				// known; the executable is stored as entered, which MapPath keeps relative to the
				// build folder.
				if (!DebuggedExecutableUnknown)
				{
					settings.MainExecutable_RelativeToBuild = DebuggedExecutable;
					settings.MainExecutableArgs = DebugArgs;
					settings.DebugWorkingDir_Encoded = WorkingDir;
				}
				// vsProjectDir is replaced through ref only when moving was chosen.
				if (MoveVsproj )
					vsProjectDir = _LocalSourceDir;
				return settings;
			}
		}
	}
}
