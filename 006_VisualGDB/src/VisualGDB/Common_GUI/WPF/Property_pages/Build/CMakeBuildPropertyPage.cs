/*
 * Holds the CMake build settings that a WPF property page edits, as bindable properties on a
 * controller. Most setters store the value and raise OnSettingsPropertyChanged. Some setters also
 * set one of three dirty flags, _TargetFlagsChanged, _CfgFlagsChanged or _ToolchainChanged, which
 * record which group of settings was edited. While _SettingsImportInProgress is set, the dialogs
 * that would prompt or inform the user are skipped. Choosing a target or a configuration type asks
 * _Tool for that item's flags and loads them into the page.
 */
using System.Windows.Controls;
using System.ComponentModel;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build.CMake;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build {
	/// <summary>
	/// Interaction logic for CMakeBuildPropertyPage.xaml
	/// </summary>
	internal partial class CMakeBuildPropertyPage : UserControl {
		public partial class ControllerImpl : INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost {
			/// <summary>
			/// Changing the build subsystem can offer to rewrite MakeCommand. UnixMake and
			/// MinGWMake propose the toolchain make variables. Ninja proposes a local ninja.exe
			/// only when the context reports no valid primary host. A null _Context gives null
			/// rather than false, so no command is proposed. Any other subsystem leaves command
			/// null and nothing is asked.
			/// </summary>
			public KnownBuildSubsystem BuildSubsystem {
				get { return _BuildSubsystem; }
				set {
					_BuildSubsystem = value;
					if (!_SettingsImportInProgress && MakeCommand != null) {
						// Arguments default to empty, so accepting the Ninja proposal also clears
						// any existing make arguments.
						string command = null, arguments = "", buildSystemName = null;
						switch (value) {
							case KnownBuildSubsystem.UnixMake:
							case KnownBuildSubsystem.MinGWMake:
								command = "$(ToolchainMake)";
								arguments = "$(ToolchainMakeArgs)";
								buildSystemName = "GNU Make";
								break;
							case KnownBuildSubsystem.Ninja:
								if (((ProjectContext4)_Context)?.HasValidPrimaryHost == false)
									command = "$(VISUALGDB_DIR)/ninja.exe";
								buildSystemName = "Ninja";
								break;
						}

						// The prompt appears only if the proposal differs from the current command
						// line. For example, picking MinGWMake when MakeCommand is already
						// $(ToolchainMake) with $(ToolchainMakeArgs) asks nothing.
						if (command != null && (command != MakeCommand.Command || arguments != MakeCommand.Arguments)) {
							if (MessageDialogs.AskYesNo($"Do you want to automatically set the {buildSystemName} command line?")) {
								// Editing a clone keeps the other fields of the existing action.
								// Assigning it through the MakeCommand setter then raises the
								// settings change notification.
								CommandLineAction cmd = MakeCommand.Clone();
								cmd.Command = command;
								cmd.Arguments = arguments;
								MakeCommand = cmd;
							}
						}
					}

					// These notifications fire even during an import, so the derived
					// MakeCommandTitle, SmartOutOfDateWarning and GeneratorVisibility bindings
					// re-read the new subsystem.
					OnPropertyChanged(nameof(BuildSubsystem));
					OnPropertyChanged(nameof(MakeCommandTitle));
					OnPropertyChanged(nameof(SmartOutOfDateWarning));
					OnSettingsPropertyChanged(nameof (GeneratorVisibility));
				} 
			}


			public bool SmartOutOfDateCheck {
				get { return _SmartOutOfDateCheck; }
				set {
					_SmartOutOfDateCheck = value;
                    OnPropertyChanged(nameof(SmartOutOfDateCheck));
					// The warning text depends on this flag, so it is re-raised here.
					OnPropertyChanged(nameof(SmartOutOfDateWarning));
                }
			}

			/// <summary>
			/// Text is returned only when the check is enabled and the subsystem is not Ninja.
			/// Every other combination returns null, including the remote-build branch.
			/// </summary>
			public string SmartOutOfDateWarning {  get {
					if (!SmartOutOfDateCheck)
						return null;
					else if (BuildSubsystem != KnownBuildSubsystem.Ninja)
						return "Smart out-of-date check only supports the 'Ninja' build system.";
					else if (IsRemoteBuild)
						return null;
					else
                        return null;
				} }


			/// <summary>
			/// True only when the context reports a valid primary host. A null context gives false.
			/// </summary>
			public bool IsRemoteBuild => ((ProjectContext4)_Context)?.HasValidPrimaryHost ?? false;

			public string CustomGeneratorType {
				get { return _CustomGeneratorType; }
				set {
					_CustomGeneratorType = value;
					OnPropertyChanged(nameof(CustomGeneratorType));
				}
			}

			public AdvancedToolchainSelectionControl.Controller ToolchainController {
				get { return _ToolchainController; }
				set {
					_ToolchainController = value;
					// After this, every property change on the toolchain controller marks the
					// toolchain as edited and refreshes the binding.
					if (value != null)
						value.PropertyChanged += ToolchainController_PropertyChanged;
					OnSettingsPropertyChanged(nameof (ToolchainController));
				}
			}

			private void ToolchainController_PropertyChanged(object sender, PropertyChangedEventArgs e)
			{
				_ToolchainChanged = true;
				OnSettingsPropertyChanged(nameof (ToolchainController));
			}

			public CommandLineAction MakeCommand {
				get { return _MakeCommand; }
				// Also assigned by the BuildSubsystem setter when the user accepts a proposed
				// command line.
				set { _MakeCommand = value; OnSettingsPropertyChanged(nameof(MakeCommand)); }
			}

			public CommandLineAction CMakeCommand {
				get { return _CMakeCommand; }
				set { _CMakeCommand = value; OnSettingsPropertyChanged(nameof(CMakeCommand)); }
			}

			public string BinaryDirectory {
				get { return _BinaryDirectory; }
				set { _BinaryDirectory = value; OnSettingsPropertyChanged(nameof(BinaryDirectory)); }
			}

			public string CMakeListsDirectory {
				get { return _CMakeListsDirectory; }
				set { _CMakeListsDirectory = value; OnSettingsPropertyChanged(nameof(CMakeListsDirectory)); }
			}

			public string[] ExtraModuleDirs {
				get { return _ExtraModuleDirs; }
				set { _ExtraModuleDirs = value; OnSettingsPropertyChanged(nameof(ExtraModuleDirs)); }
			}

			public string[] ExtraPrefixDirs {
				get { return _ExtraPrefixDirs;  }
				set { _ExtraPrefixDirs = value; OnSettingsPropertyChanged(nameof(ExtraPrefixDirs)); }
			}

			public string[] ExtraConfigurationVariables {
				get { return _ExtraConfigurationVariables;  }
				set { _ExtraConfigurationVariables = value; OnSettingsPropertyChanged(nameof (ExtraConfigurationVariables)); }
			}

			public bool UseExistingToolchainFile {
				get { return _UseExistingToolchainFile; }
				set { _UseExistingToolchainFile = value; OnSettingsPropertyChanged (nameof (UseExistingToolchainFile)); }
			}

			public string ExistingToolchainFile {
				get { return _ExistingToolchainFile; }
				set { _ExistingToolchainFile = value; OnSettingsPropertyChanged(nameof (ExistingToolchainFile)); }
			}

			public bool UpdateCMakeLists {
				get { return _UpdateCMakeLists; }
				set { _UpdateCMakeLists = value; OnSettingsPropertyChanged(nameof (UpdateCMakeLists)); }
			}

			public bool DumpCompilerCommandLines	{
				get { return _DumpCompilerCommandLines; }
				set {
					_DumpCompilerCommandLines = value;
					OnSettingsPropertyChanged(nameof (DumpCompilerCommandLines));
					// The hint is shown only when the user turns the option on, not when it is
					// loaded from saved settings or turned off.
					if (value && !_SettingsImportInProgress)
						MessageDialogs.ShowInfo("Please rebuild your project so that CMake produces a dump of all CFLAGS.");
                }
			}

			
			public bool UseCCache {
				get { return _UseCCache; }
				set { _UseCCache = value; OnSettingsPropertyChanged(nameof (UseCCache)); }
			}

            /// <summary>
            /// Only this class can change the value, and it raises a plain property change rather
            /// than a settings change.
            /// </summary>
            public bool CanUseCCache {
                get { return _CanUseCCache; }
				private set { _CanUseCCache = value; OnPropertyChanged(nameof (CanUseCCache)); }
            }

            public string[] AllTargets {
				get { return _AllTargets; }
				set { _AllTargets = value; OnSettingsPropertyChanged(nameof (AllTargets)); }
			}

			public string SelectedTarget {
				get { return _SelectedTarget; }
				// The AutoTargetWrapperText entry is mapped to null before the target info is
				// looked up. _TargetFlagsChanged is set last, so it ends up true whatever loading
				// did.
				set { _SelectedTarget = value;  string selected = value; if (selected == AutoTargetWrapperText) selected = null;
					BuildFlagTypes.CMakeOptions tgt = _Tool.GetTargetInfo(selected);
					LoadTargetSettings(tgt);
					OnSettingsPropertyChanged(nameof(SelectedTarget));
					_TargetFlagsChanged = true;
				}
			}

			public bool IsAndroidProject {
				get { return _IsAndroidProject; }
				set { _IsAndroidProject = value;
					OnPropertyChanged(nameof (IsAndroidProject));
					OnPropertyChanged(nameof (ShowToolchainSelector));
				}
			}

			public bool IsESPIDFProject {
				get { return _IsESPIDFProject; }
				set { _IsESPIDFProject = value;
					OnPropertyChanged(nameof(IsESPIDFProject));
					OnPropertyChanged(nameof(ShowToolchainSelector));
				}
			}

			public bool IsCrossCompiled {
				get { return _IsCrossCompiled; }
				set { _IsCrossCompiled = value; OnPropertyChanged(nameof (IsCrossCompiled)); }
			}

			/// <summary>
			/// Hidden for Android and ESP-IDF projects. Both of those setters raise this property
			/// as well.
			/// </summary>
			public bool ShowToolchainSelector => !IsAndroidProject && !IsESPIDFProject;

			public CMakeCleanMode CleanMode {
				get { return _CleanMode; }
				set { _CleanMode = value; OnSettingsPropertyChanged(nameof(CleanMode)); }
			}

			public bool DeployAsRoot {
				get { return _DeployAsRoot; }
				set { _DeployAsRoot = value; OnSettingsPropertyChanged(nameof(DeployAsRoot)); }
			}

			public bool DebugCustomProgram {
				get { return _DebugCustomProgram; }
				// This and the following linker-related setters belong to the per-target settings,
				// so they mark target flags dirty.
				set { _DebugCustomProgram = value; OnSettingsPropertyChanged(nameof(DebugCustomProgram)); _TargetFlagsChanged = true; }
			}

			public string DebuggedProgram {
				get { return _DebuggedProgram; }
				set { _DebuggedProgram = value; OnSettingsPropertyChanged(nameof(DebuggedProgram)); _TargetFlagsChanged = true; }
			}

			public string[] LibraryDirectories {
				get { return _LibraryDirectories; }
				set { _LibraryDirectories = value; OnSettingsPropertyChanged(nameof(LibraryDirectories)); _TargetFlagsChanged = true; }
			}

			public string[] LibraryNames {
				get { return _LibraryNames; }
				set { _LibraryNames = value; OnSettingsPropertyChanged(nameof(LibraryNames)); _TargetFlagsChanged = true; }
			}

			public string[] AdditionalLinkerInputs {
				get { return _AdditionalLinkerInputs; }
				set { _AdditionalLinkerInputs = value; OnSettingsPropertyChanged(nameof(AdditionalLinkerInputs)); _TargetFlagsChanged = true; }
			}

			public CMakeBuildSubsystemSettings.CMakeBuildType ConfigurationType {
				get { return _ConfigurationType; }
				set {
					_ConfigurationType = value;
					OnSettingsPropertyChanged(nameof(ConfigurationType));
					// The configuration flags are marked dirty before the new configuration's
					// flags are fetched from _Tool and loaded.
					_CfgFlagsChanged = true;

					BuildFlagTypes.CMakeArgumentList cfg = _Tool.GetConfigurationFlags(value);
					LoadConfigSettings(cfg);
				} 
			}

			public string[] PreprocessorMacros {
				get { return _PreprocessorMacros; }
				set { _PreprocessorMacros = value; OnSettingsPropertyChanged(nameof(PreprocessorMacros)); _CfgFlagsChanged = true; }
			}

			public string CFLAGS {
				get { return _CFLAGS; }
				// Unlike the other setters, this one ignores an assignment equal to the current
				// string. Re-setting the same CFLAGS raises no notification and does not mark the
				// configuration flags dirty.
				set { if (_CFLAGS == value) return; _CFLAGS = value; OnSettingsPropertyChanged(nameof(CFLAGS)); _CfgFlagsChanged = true; }
			}
		}
	}
}
