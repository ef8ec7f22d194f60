/*
 * Wizard page for building and debugging an imported Linux project. The user control makes a
 * controller its data context and passes button clicks and file-selector path mapping to it. The
 * controller keeps the bound settings, and its OnPropertyChanged passes changes down from source
 * directory to build directory to the executable browse folder, then revalidates.
 * SetCommonSettings supplies the toolchain, and no build command can be made before it is called.
 * ExportSettings turns the page into imported-project settings, with build and clean commands that
 * use "$(BuildDir)" instead of the concrete path.
 */
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using ZalmeZa.Commands;
using System;
using System.IO;
using System.Windows.Controls;

namespace VisualGDB.WPF.Wizards.Linux
{
	partial class LinuxImportCrossPage : UserControl
	{
		public LinuxImportCrossPage()
		{
			InitializeComponent();
			// The controller is stored and made the data context in one statement, so bindings and
			// the event handlers below share the same instance.
			DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		private void RunBuildCommand(object sender, System.Windows.RoutedEventArgs e)
		{
			Controller.RunBuildCommand();
		}

        private void FileSelector_MapPath(object sender, MapPathEventArgs e)
        {
            Controller.MapDebugExePath(e);
        }

        public class ControllerImpl : WPFWizardPageController
		{
			LinuxImportCrossPage _Control;
			public ControllerImpl(LinuxImportCrossPage control) : base(control, "Building and debugging")
			{
				_Control = control;
				// Stored as the unexpanded variable text, not as a concrete path.
				WorkingDirectory = "$(DeployDir)";
			}

			/// <summary>
			/// Stays null until SetCommonSettings runs; CookBuildCommand returns null while it is
			/// unset.
			/// </summary>
			VisualGDB.Wizard.Toolchains.ToolchainDefinition _Toolchain;
			VisualGDB.Wizard.Linux.SourceImportMode _SourceImportMode;
			string _SourceDirectory;
			string _DebuggedExecutableInitialDirectory;
			string _DebuggedExecutable;
			bool _IsDebuggedExecutableUnknown;
			string _WorkingDirectory;
			string _WorkingDirectoryDefault;
			string _DebugArgs;
			bool _MoveVSProject;
			string _CleanCommandLine;
			string[] _Environment;
			string _BuildCommandLine;
			string _BuildDirectory;
			string _BuildDirectoryDefault;

			/// <summary>
			/// The source directory must exist on the local file system. An executable is required
			/// only when the "unknown" flag is clear. A null return means the inputs are valid.
			/// </summary>
			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrEmpty(SourceDirectory) || !Directory.Exists(SourceDirectory))
					return "Please select a valid source directory";

				if (!IsDebuggedExecutableUnknown && string.IsNullOrEmpty(DebuggedExecutable))
					return "Please select a program to debug or enable the 'ask me later' option.";

				return null;
			}

			public override void PreparePage(PageBase.ActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// Runs only on activation, not on other activation modes, and only when
				// diagnostics are on.
				if (activationMode == PageBase.ActivationMode.Activate && HostHelpers.AppServices.ShowDiagnostics)
				{
					MessageDialogs.ShowTestCompleted();
				}
            }

            /// <summary>
            /// Cascade: BuildDirectory is assigned before BuildDirectoryDefault, and its setter
            /// re-enters here. For example, SourceDirectory "C:\src\app" sets BuildDirectory,
            /// BuildDirectoryDefault and DebuggedExecutableInitialDirectory all to "C:\src\app".
            /// Choosing a source directory therefore overwrites any earlier edit to the build
            /// directory.
            /// </summary>
            protected override void OnPropertyChanged(string name)
			{
				base.OnPropertyChanged(name);
				switch (name)
				{
					case "SourceDirectory":
						BuildDirectoryDefault = BuildDirectory = SourceDirectory;
						RaiseInputsValidChangedEvent();
						break;
					case "BuildDirectory":
						DebuggedExecutableInitialDirectory = BuildDirectory;
						RaiseInputsValidChangedEvent();
						break;
					case "DebuggedExecutable":
					case "IsDebuggedExecutableUnknown":
						RaiseInputsValidChangedEvent();
						break;
				}
			}


			/// <summary>
			/// cleanMode picks the clean or build command line. useBuildVars picks the
			/// "$(BuildDir)" placeholder or the concrete BuildDirectory, and the toolchain receives
			/// the opposite flag as its third argument. Environment entries are added after the
			/// records the toolchain already produced, and an environment object is created if the
			/// action has none.
			/// </summary>
			private CommandLineAction CookBuildCommand(bool cleanMode, bool useBuildVars)
			{
				if (_Toolchain == null)
					return null;
				var action = _Toolchain.GenerateCustomBuildCommand(
					cleanMode ? CleanCommandLine : BuildCommandLine,
					useBuildVars ? "$(BuildDir)" : BuildDirectory, !useBuildVars);

				if (!Environment.IsNullOrEmpty())
				{
					action.Environment = action.Environment ?? new ModifiedEnvirionment();
					foreach (var e in Environment)
						action.Environment.Records.Add(ModifiedEnvirionment.Record.FromString(e));
				}
				return action;
			}


			/// <summary>
			/// Runs at once against the concrete build directory. Any exception is shown in a
			/// dialog so it does not leave the click handler.
			/// </summary>
			public void RunBuildCommand()
			{
				try
				{
					var action = CookBuildCommand(false, false);
					var handler = new CommandRunner(action);
					handler.Run();
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
			}

			/// <summary>
			/// Call this before building or exporting. It registers a file-system accessor for
			/// deployHost in the control's resource dictionary and sets the working-directory
			/// default to deployDir.
			/// </summary>
			public void SetCommonSettings(
				VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain,
				RemoteHostSettings deployHost,
				string deployDir)
			{
				_Toolchain = toolchain;
                RemoteFSAccessor.RegisterFSAccessor(_Control.Resources, deployHost, null);
				WorkingDirectoryDefault = deployDir;
			}

			/// <summary>
			/// Both ref arguments may be changed. vsProjectDir becomes SourceDirectory when
			/// MoveVSProject is set. sourceSettings loses its transfer and mount records and points
			/// at the local source directory. When the executable is unknown, the main executable,
			/// arguments and working directory are left unset.
			/// </summary>
			public VisualGDB.Wizard.Linux.LinuxImportedProjectSettings ExportSettings(
				ref string vsProjectDir,
				ref VisualGDB.Wizard.Linux.LinuxSourceDispositionSettings sourceSettings)
			{
				var pi = new VisualGDB.Wizard.Linux.LinuxImportedProjectSettings
				{
					SourceMode = SourceImportMode,
					BuildCommand = CookBuildCommand(false, true),
					CleanCommand = CookBuildCommand(true, true),
				};

				if (MoveVSProject)
					vsProjectDir = SourceDirectory;
				sourceSettings.SourceTransferRecord = null;
				sourceSettings.MountRecord = null;
				sourceSettings.AlternativeSourceDirectory_Local = SourceDirectory;
				// The comparison ignores case and uses vsProjectDir after any replacement above.
				// With "C:\src\app" and "c:\SRC\app" they match, so no alternative build directory
				// is recorded.
				if (string.Compare(BuildDirectory, vsProjectDir, true) != 0)
					sourceSettings.AlternativeBuildDirectoryEncodedWithVars = BuildDirectory;
				if (!IsDebuggedExecutableUnknown)
				{
					pi.MainExecutable_RelativeToBuild = DebuggedExecutable;
					pi.MainExecutableArgs = DebugArgs;
					pi.DebugWorkingDir_Encoded = WorkingDirectory;
				}
				return pi;
			}
            /// <summary>
            /// Converts paths in both directions relative to BuildDirectory. The finally block
            /// always writes newPath back, so an early return or a swallowed exception leaves
            /// e.Path holding its original value.
            /// </summary>
            internal void MapDebugExePath(MapPathEventArgs e)
            {
                string newPath = e.Path;

                try
                {
                    if (e.Direction == PathMapDirection.BrowseToTextBox)
                    {
                        //Path is an absolute linux path which we need to map to relative to build dir
                        if (string.IsNullOrEmpty(newPath) || !Path.IsPathRooted(newPath))
                            return;
                        // Browse to text box: a rooted path is made relative to BuildDirectory;
                        // empty or relative input is left as is.
                        newPath = PathUtils.MakeRelative(BuildDirectory, newPath, false);
                    }
                    else
                    {
                        //Path is relative to build dir which we need to map to linux accessible location
                        if (string.IsNullOrEmpty(newPath) || Path.IsPathRooted(newPath))
                            return;
                        // Text box to browse: with BuildDirectory "C:\src\app", the value
                        // "bin/app" becomes "C:\src\app\bin/app".
                        newPath = Path.Combine(BuildDirectory, newPath);
                    }
                }
                catch { }
                finally
                {
                    e.Path = newPath;
                }
            }

			/// <summary>
			/// Each setter below stores the value and raises OnPropertyChanged even when nothing
			/// changed, and that notification drives the cascade and revalidation above.
			/// </summary>
			public VisualGDB.Wizard.Linux.SourceImportMode SourceImportMode
			{
				get
				{
					return _SourceImportMode;
				}

				set
				{
					_SourceImportMode = value;
					OnPropertyChanged(nameof(SourceImportMode));
				}
			}

			public string SourceDirectory
			{
				get
				{
					return _SourceDirectory;
				}

				set
				{
					_SourceDirectory = value;
					OnPropertyChanged(nameof(SourceDirectory));
				}
			}

			public string DebuggedExecutableInitialDirectory
			{
				get
				{
					return _DebuggedExecutableInitialDirectory;
				}

				set
				{
					_DebuggedExecutableInitialDirectory = value;
					OnPropertyChanged(nameof(DebuggedExecutableInitialDirectory));
				}
			}

			public string DebuggedExecutable
			{
				get
				{
					return _DebuggedExecutable;
				}

				set
				{
					_DebuggedExecutable = value;
					OnPropertyChanged(nameof(DebuggedExecutable));
				}
			}

			/// <summary>
			/// Has no setter. The IsDebuggedExecutableUnknown setter raises change notifications
			/// for both properties, so bindings to this one stay current.
			/// </summary>
			public bool IsDebuggedExecutableKnown
			{
				get
				{
					return !IsDebuggedExecutableUnknown;
				}
			}

			public bool IsDebuggedExecutableUnknown
			{
				get
				{
					return _IsDebuggedExecutableUnknown;
				}

				set
				{
					_IsDebuggedExecutableUnknown = value;
					OnPropertyChanged(nameof(IsDebuggedExecutableUnknown));
					OnPropertyChanged(nameof(IsDebuggedExecutableKnown));
				}
			}

			public string WorkingDirectory
			{
				get
				{
					return _WorkingDirectory;
				}

				set
				{
					_WorkingDirectory = value;
					OnPropertyChanged(nameof(WorkingDirectory));
				}
			}

			public string WorkingDirectoryDefault
			{
				get
				{
					return _WorkingDirectoryDefault;
				}

				set
				{
					_WorkingDirectoryDefault = value;
					OnPropertyChanged(nameof(WorkingDirectoryDefault));
				}
			}

			public string DebugArgs
			{
				get
				{
					return _DebugArgs;
				}

				set
				{
					_DebugArgs = value;
					OnPropertyChanged(nameof(DebugArgs));
				}
			}

			public bool MoveVSProject
			{
				get
				{
					return _MoveVSProject;
				}

				set
				{
					_MoveVSProject = value;
					OnPropertyChanged(nameof(MoveVSProject));
				}
			}

			public string CleanCommandLine
			{
				get
				{
					return _CleanCommandLine;
				}

				set
				{
					_CleanCommandLine = value;
					OnPropertyChanged(nameof(CleanCommandLine));
				}
			}

			/// <summary>
			/// Each entry is parsed with ModifiedEnvirionment.Record.FromString when commands are
			/// made; a null or empty array adds nothing.
			/// </summary>
			public string[] Environment
			{
				get
				{
					return _Environment;
				}

				set
				{
					_Environment = value;
					OnPropertyChanged(nameof(Environment));
				}
			}

			public string BuildCommandLine
			{
				get
				{
					return _BuildCommandLine;
				}

				set
				{
					_BuildCommandLine = value;
					OnPropertyChanged(nameof(BuildCommandLine));
				}
			}

			public string BuildDirectory
			{
				get
				{
					return _BuildDirectory;
				}

				set
				{
					_BuildDirectory = value;
					OnPropertyChanged(nameof(BuildDirectory));
				}
			}

			public string BuildDirectoryDefault
			{
				get
				{
					return _BuildDirectoryDefault;
				}

				set
				{
					_BuildDirectoryDefault = value;
					OnPropertyChanged(nameof(BuildDirectoryDefault));
				}
			}
        }
	}
}
