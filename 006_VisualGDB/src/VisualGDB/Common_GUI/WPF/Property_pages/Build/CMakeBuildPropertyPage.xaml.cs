/*
 * Copies the values edited on the CMake build property page into a CMakeBuildSubsystemSettings
 * object. It also writes the matching pending toolchain settings and configuration model, but only
 * for the groups of fields whose change flags are set. ExportSettings first copies the fields it
 * always writes and maps the chosen build subsystem to a CMake generator name. It then handles the
 * toolchain, target, configuration, common-flag and embedded groups in turn, invalidating
 * toolchain or IntelliSense state on the project service host after each group it touches. The
 * change flags and _Context are state held by the controller outside this method.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualKernelCore.UI_Helpers.Helper_Controls.Property_pages.CMake;
using VisualKernelCore.UI_Helpers.Helper_Controls.Property_pages.SourceList;
using VisualKernelCore.UI_Helpers.Helper_Controls.Property_Pages.IncludeDirectories;
using VisualKernelCore.UI_helpers.Helper_Controls.Property_pages.Helpers;
using VisualKernelCore.UI_Helpers.UI_helpers.Helper_Controls.Property_Pages.CMake;
using VisualKernelCore.UI_Helpers.UI_helpers.Helper_Controls.Property_Pages.Source_List;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	/// <summary>
	/// Interaction logic for CMakeBuildPropertyPage.xaml
	/// </summary>
	partial class CMakeBuildPropertyPage : UserControl
	{
		/// <summary>
		/// A class implementing the logic behind the WPF property page.
		/// </summary>
		/// <remarks>
		/// Since we must preserve binary compatibility with earlier versions of VisualGDB, all new WPF property pages should have this
		/// structure where a nested class implements all of the WPF code and then the code-behind class simply provides a set of
		/// wrappers to call it, similar to how it is done in C#.
		/// </remarks>
		public partial class ControllerImpl : INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost
		{
			/// <summary>
			/// Exports all page parameters to a CMakeBuildSubsystemSettings.
			/// </summary>
			public void ExportSettings(object settingsObject, IProjectServiceHost ectx)
			{
				// Every plain field below is written to this cast settings object.
				var b = TypedCast.Cast<CMakeBuildSubsystemSettings>(settingsObject);

				b.MakeCommandTemplate = MakeCommand;
				b.CMakeCommand = CMakeCommand;
				b.BinaryDirectory = BinaryDirectory;
				b.RelativeSourceDirectory = CMakeListsDirectory;
				b.UpdateSourcesInCMakeFile = UpdateCMakeLists;
				b.ExportCompileCommands = DumpCompilerCommandLines;
				b.UseCCache = UseCCache;
				// The toolchain file is stored only when its checkbox is set, so unchecking it
				// writes null.
				b.ExistingToolchainFile = UseExistingToolchainFile ? ExistingToolchainFile : null;
				b.ExtraModuleDirectories = ExtraModuleDirs;
				b.ExtraPrefixDirectories = ExtraPrefixDirs;
				b.ExtraConfigurationVariables = ExtraConfigurationVariables;
				b.PrefixOnBuildMachine = InstallationPrefix.EffectiveValue;
				b.OptionalDeploymentPrefix = DeploymentPrefix.EffectiveValue;
				b.DeployAsRoot = DeployAsRoot;
				b.CMakeCleanMode = CleanMode;

				// Default writes null so no generator name is stored, Other uses the user's typed
				// text, and any enum value not listed leaves CMakeMakefileType as it was.
				switch(BuildSubsystem)
				{
					case KnownBuildSubsystem.Default:
						b.CMakeMakefileType = null;
						break;

					case KnownBuildSubsystem.Ninja:
						b.CMakeMakefileType = "Ninja";
						break;

					case KnownBuildSubsystem.UnixMake:
						b.CMakeMakefileType = "Unix Makefiles";
						break;

					case KnownBuildSubsystem.MinGWMake:
						b.CMakeMakefileType = "MinGW Makefiles";
						break;

					case KnownBuildSubsystem.Other:
						b.CMakeMakefileType = CustomGeneratorType;
						break;
				}

				b.CMakeSystemName = SystemType.EffectiveValue;
				// As with the toolchain file, the debug target is written only when custom
				// debugging is on and is null otherwise.
				b.ExplicitDebugTarget = DebugCustomProgram ? DebuggedProgram : null;

				if (_ToolchainChanged)
				{
					// ESP-IDF projects skip storing the toolchain here, but toolchain-dependent
					// settings are still invalidated below.
					if (!IsESPIDFProject)
					{
						var toolchainChanges = ectx.GetPendingChangesObject<CMakeToolchainSettings>();
						toolchainChanges.Toolchain = SelectedToolchain;
						b.ToolchainID = toolchainChanges.Toolchain.Key;

						// The model is created on demand; the as-cast leaves an existing model of
						// another type untouched, and then no quick override is set.
						if (_Context.PendingSettings.Model == null)
							_Context.PendingSettings.Model = new ConfigurationModel();

						var model = _Context.PendingSettings.Model as ConfigurationModel;
						if (model != null)
							model.QuickToolchainOverride = SelectedToolchain;
					}

					ectx.InvalidateToolchainDependentSettings();
				}

				if (b.ProjectModeSettings != null)
				{
					b.ProjectModeSettings.DefaultHeaderDiscoveryMode = HeaderSearchMode;
					b.ProjectModeSettings.EnableFastUpToDateCheck = SmartOutOfDateCheck;
					// An empty value or the default list is stored as null; for example ".h;.hh"
					// becomes the array [".h", ".hh"].
					b.ProjectModeSettings.HeaderExtensions = (string.IsNullOrEmpty(HeaderFileExtensions) || HeaderFileExtensions == ".h;.hpp;.hxx;.inc") ? null : HeaderFileExtensions.Split(';');
					b.ProjectModeSettings.CustomTargetDefinitionDirectory = CustomTargetDefinitionDirectory;
				}

				if (!IsAdvancedCMakeProject)
				{
					if (_TargetFlagsChanged)
					{
						var pending = ectx.GetPendingChangesObject<CMakeToolchainSettings>();
						// The auto-target placeholder text maps to null, which is written to both
						// the pending settings file and MainCMakeTarget.
						var target = SelectedTarget == AutoTargetWrapperText ? null : SelectedTarget;
						pending.SettingsFile = target;
						b.MainCMakeTarget = target;

						var libraryDirs = LibraryDirectories;
						// Rewrites entries of the returned array, so a relative entry "lib" gains
						// the RELATIVE_DIR_START prefix, while "${VAR}/lib" and absolute paths
						// stay as they are.
						for (int i = 0; i < libraryDirs.Length; i++)
						{
							if (PathHelper.IsRelativePath(libraryDirs[i]) && !libraryDirs[i].StartsWith("${"))
								libraryDirs[i] = RELATIVE_DIR_START + libraryDirs[i];
						}

						// Each directory becomes "-L" plus the path and each library becomes "-l"
						// plus its name, followed by AdditionalLinkerInputs; for example,
						// directory "/opt/lib" and library "m" give "-L/opt/lib", "-lm".
						pending.OptionalRevision = new BuildFlagTypes.CMakeOptions
						{
							LinkerFlags = CollectionUtilities.ToArray(CollectionUtilities.Concat(
								CollectionUtilities.SelectToArray(libraryDirs, d => "-L" + d),
								CollectionUtilities.SelectToArray(LibraryNames, d => "-l" + d),
								AdditionalLinkerInputs)),
						};
						ectx.InvalidateIntelliSenseSetup();
					}

					if (_CfgFlagsChanged)
					{
						var pending = ectx.GetPendingChangesObject<CMakeToolchainSettings>();
						b.ConfigurationType = ConfigurationType;
						pending.BuildType = ConfigurationType;
						// Each macro becomes a -D option combined with CFLAGS or CXXFLAGS through
						// PrependSlow, empty strings are dropped and the rest joined by spaces; a
						// null macro list leaves only the flags string.
						pending.Configuration = new BuildFlagTypes.CMakeArgumentList
						{
							CFlags = string.Join(" ", (PreprocessorMacros ?? new string[0]).Select(m => "-D" + m).PrependSlow(CFLAGS).Where(s => !string.IsNullOrEmpty(s)).ToArray()),
							CXXFlags = string.Join(" ", (PreprocessorMacros ?? new string[0]).Select(m => "-D" + m).PrependSlow(CXXFLAGS).Where(s => !string.IsNullOrEmpty(s)).ToArray()),
						};
						ectx.InvalidateIntelliSenseSetup();
					}

					if (_CommonFlagsChanged)
					{
						var pending = ectx.GetPendingChangesObject<CMakeToolchainSettings>();
						var commonLibraryDirs = CommonLibraryDirectories;
						// Unlike LibraryDirectories above, this array may be null and is then
						// skipped.
						if (commonLibraryDirs != null)
						{
							for (int i = 0; i < commonLibraryDirs.Length; i++)
							{
								if (PathHelper.IsRelativePath(commonLibraryDirs[i]) && !commonLibraryDirs[i].StartsWith("${"))
									commonLibraryDirs[i] = RELATIVE_DIR_START + commonLibraryDirs[i];
							}
						}

						// Here the directories are joined by spaces without any "-L" prefix, and
						// trailing backslashes are trimmed from include directories, so "C:\inc\"
						// becomes "C:\inc".
						pending.OptionalPlatform = new BuildFlagTypes.CMakeCommandInfo
						{
							CFlags = CommonCFLAGS,
							CXXFlags = CommonCXXFLAGS,
							LinkerFlags = string.Join(" ", commonLibraryDirs ?? new string[0]),
							IncludeDirectories = CollectionUtilities.SelectToArray(CommonIncludeDirectories, s => s.TrimEnd('\\')),
							PreprocessorMacros = CommonPreprocessorMacros,
						};
						ectx.InvalidateIntelliSenseSetup();
					}
				}

				// Embedded settings are written only for advanced embedded projects, into the
				// model's property dictionary, which is created when missing.
				if (IsAdvancedEmbeddedProject && _EmbeddedSettingsChanged)
				{
					if (_Context.PendingSettings.Model == null)
						_Context.PendingSettings.Model = new ConfigurationModel();

					var model = _Context.PendingSettings.Model as ConfigurationModel;
					if (model != null)
					{
						if (model.Properties == null)
							model.Properties = new Dictionary<string, object>();

						// These keys overwrite any earlier values in the dictionary.
						model.Properties["ld.script"] = LinkerScript.EffectiveValue;
						model.Properties["ld.script.preprocess"] = PreprocessLinkerScript;
						model.Properties["target.output.bin"] = GenerateBinFile;
						model.Properties["target.output.hex"] = GenerateHexFile;
					}
				}
			}
		}
	}
}
