using System;
using ZalmeZa.Commands;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GalleRio;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.TestEngine;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.Wizard.Common;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Toolchains;
using VisualGDB.Wizard.Windows;
using MeldeTia.Tools;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// Shared state structure for all embedded project wizards
	/// </summary>
	public struct EmbeddedMCUSettings
	{
		/// <summary>
		/// Selected toolchain
		/// </summary>
		public ManagedToolchain SelectedToolchain;

		/// <summary>
		/// Selected MCU in BSP
		/// </summary>
		public BSPEngine.LoadedBSP.ConfiguredMCU SelectedMCU;

		/// <summary>
		/// Toolflags
		/// </summary>
		public ToolFlags ToolFlags;

		/// <summary>
		/// Toolchain test result.
		/// </summary>
		public ToolchainProbe.ProbeResult ToolchainTestResult;

		/// <summary>
		/// Project file location (including the preselected path to project directory).
		/// </summary>
		public String ConfigurableProjectFileName;

		/// <summary>
		/// Project subdirectories (unless they are pre-selected).
		/// </summary>
		public String[] ConfigurableProjectSubdirectories;

		/// <summary>
		/// Gets the filename of the embedded profile file for the target
		/// </summary>
		/// <returns>Target-specific path</returns>
		public string GetEmbeddedProfileFileName()
		{
			// With no generated .mak file the profile falls back to MCU.xml; otherwise it keeps
			// the .mak name and directory, e.g. "out/stm32.mak" becomes "out/stm32.xml".
			var mak = SelectedMCU.BSP.BSP.GeneratedMakFileName;
			return mak == null ? "MCU.xml" : Path.ChangeExtension(mak, ".xml");
		}
	};

	/// <summary>
	/// Shared core state for all embedded wizards.
	/// </summary>
	public class EmbeddedWizardState: CommonWizardState
	{
		/// <summary>
		/// Type of the project to be created
		/// </summary>
		public EmbeddedProjectType ProjectType;

		/// <summary>
		/// If true, a .bin file will be generated post-build.
		/// </summary>
		public bool GenerateBin;

		/// <summary>
		/// If true, a .HEX file will be generated post-build.
		/// </summary>
		public bool GenerateIntelHex;

		/// <summary>
		/// If true, a command-line build tool will be created for the project
		/// </summary>
		public bool GenerateBatchFile;

		/// <summary>
		/// If true, we will use C++ startup files.
		/// </summary>
		public bool GenerateCPPFiles;

		/// <summary>
		/// If true and we are importing source files, we will copy them to the project directory.
		/// </summary>
		public bool CopyImportedSources;

		/// <summary>
		/// For projects importing sources: if true, multi-threaded build will be used.
		/// </summary>
		public bool MultiThreadedBuild;

		/// <summary>If ProjectType==StartFromSample, contains the sample to use.</summary>
		public ConfiguredSample SelectedSample;

		/// <summary>If SelectedTestMethod==Debug, contains the debug method to use.</summary>
		public ConfiguredDebugMethod SelectedDebugMethod;

		/// <summary>MCU selection settings.</summary>
		public EmbeddedMCUSettings MCUSettings;

		/// <summary>Describes how to import the user-specified sources.</summary>
		public SourceImportMode ImportedSourceMode;

		/// <summary>Dir to import (if any).</summary>
		public string ImportSourceDir;

		/// <summary>Safe command line to build the project to import (if any).</summary>
		public CommandLineAction ImportBuildCommand;

		/// <summary>Safe command line to clean the project to import (if any).</summary>
		public CommandLineAction ImportCleanCommand;

		/// <summary>Executable to locate and debug as a product of imported builds (optional).</summary>
		public string ImportedExecutableToDebug;

		/// <summary>Build directory of the imported project (if any).</summary>
		public string BuildDirectory;

		/// <summary>Project GUID and Extra settings for CMakeLists.txt-based projects.</summary>
		public CMakeImportSettings CMakeImportSettings;

		/// <summary>
		/// Returns true if we are basing a CMake project on one of the BSP-provided startup files or samples.
		/// </summary>
		public bool IsBSPBasedCMakeProject =>
			EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.CMake &&
			ProjectType != EmbeddedProjectType.ImportCMake;

		/// <summary>
		/// Generates the default IntelliSense setup for the given project.
		/// </summary>
		/// <param name="projectDir">Project directory.</param>
		public BuildProjectContext BuildIntelliSenseSetup(string projectDir)
		{
			// Without a toolchain probe result there is no GCC machine output, so an empty context
			// is returned instead of one tied to the toolchain.
			if (MCUSettings.ToolchainTestResult == null)
				return new BuildProjectContext();

			return new BuildProjectContext(MCUSettings.SelectedMCU.BSP.Toolchain, MCUSettings.ToolchainTestResult.GCCDumpMachineOutput, projectDir);
		}

		/// <summary>Generated directory recordset for source project sources (if any).</summary>
		private VirtualDirRecord _AllSourceFiles;

		/// <summary>GUID shared by all configurations of the generated CMake project.</summary>
		private Guid _CMakeProjectGUID;

		/// <summary>Target project template (if using project template).</summary>
		public EmbeddedUserProjectTemplate ProjectTemplate;

		/// <summary>If ProjectType==FromTestFramework, contains the testing framework definition.</summary>
		public TestFrameworkDefinition TestFrameworkObject;

		/// <summary>Wizard completion status.</summary>
		public WizardCompletionStatus Completion;

		/// <summary>Selected vendor sample to import.</summary>
		public VendorSample SelectedVendorSample;

		/// <summary>Selected C language standard compiler flags</summary>
		public CLanguageStandard CLanguageStandardFlags;

		/// <summary>Different project directory content (if the user selected a non-BSP--based project).</summary>
		public BSPEngine.ImportedExternalProject Imported3rdPartyProject;

		/// <summary>Name (without extension) of the project to generate.</summary>
		public string ProjectNameBase;

		/// <summary>If true, we will ask CMake to place all .o files into a single directory.</summary>
		public bool PlaceAllObjectFilesTogether;

		/// <summary>Type of the project to create.</summary>
		public NewEmbeddedProjectSubsystem EffectiveProjectSubsystem;

		/// <summary>
		/// Contains definitions of variables like $(ProjectName) that can be expanded in user project names before creating GDB breakpoints and before auto-detecting executables.
		/// </summary>
		public Dictionary<string, string> DictionaryForComputingDefaultValues;

		/// <summary>
		/// Gets the list of all sources in ImportSourceDir.
		/// </summary>
		public VirtualDirRecord AllSourceFiles
		{
			get
			{
				// Computed once and cached; changing ImportSourceDir afterwards does not refresh
				// the list, and with DoNotImport it stays null.
				if (_AllSourceFiles == null && ImportedSourceMode != SourceImportMode.DoNotImport)
				{
					_AllSourceFiles = DirectoryEnumerationWindow.FindSourcesInDir(ImportSourceDir, false, null, null, false);
				}
				return _AllSourceFiles;
			}
		}

		/// <summary>
		/// Returns the sample's default linker script or null if it does not have one or if it is not available or wanted for this project type.
		/// </summary>
		public string EffectiveLinkerScript
		{
			get
			{
				// Only sample-based and static library projects take the sample's linker script;
				// every null link in the chain yields null.
				if (ProjectType == EmbeddedProjectType.NewELF || ProjectType == EmbeddedProjectType.NewStaticLibrary)
					return SelectedSample?.Sample?.Sample?.LinkerScript;
				else
					return null;
			}
		}

		/// <summary>
		/// Produces the project settings for the given configuration.
		/// </summary>
		/// <param name="cfg">VC configuration settings (if you are going to generate the VC project file).</param>
		/// <param name="isDebug">Whether the configuration is Debug.</param>
		/// <param name="projectPath">Project full path.</param>
		/// <param name="projectName">Project file name without the extension.</param>
		/// <returns>VC/VSIX project settings</returns>
		internal VisualGDBProjectSettings2 GenerateProjectSettings(IVCConfiguration cfg, bool isDebug, string projectPath, string projectName)
		{
			var prj = new EmbeddedProjectSubsystemSettings
			{
				CustomSourceDirectories = ToolchainDefinitionExtensions.GetSourceDirMapping(MCUSettings.SelectedMCU.BSP.Toolchain)
			};

			// BSP-based CMake projects get no embedded profile file.
			if (!IsBSPBasedCMakeProject)
				prj.EmbeddedProfileFile = MCUSettings.GetEmbeddedProfileFileName();

			// Makefile imports into a new project do not record a main source directory.
			if (!string.IsNullOrEmpty(ImportSourceDir) && ProjectType != EmbeddedProjectType.ImportIntoNewMakefile)
			{
				//Convert absolute paths into relative ones to keep it clean.
				if (Path.IsPathRooted(ImportSourceDir) && projectPath != null)
					prj.MainSourceDirectory = PathUtils.MakeRelative(projectPath, ImportSourceDir, false);
				else
					prj.MainSourceDirectory = ImportSourceDir;
			}

			BuildSubsystemSettingsBase bld;

			// The CMake project GUID is generated once and reused, so Debug and Release
			// share the same GUID.
			if (EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.CMake)
			{
				if (_CMakeProjectGUID == Guid.Empty)
					_CMakeProjectGUID = Guid.NewGuid();
				bld = new CMakeBuildSubsystemSettings
				{
					ProjectModeSettings = new CMakeBuildSubsystemSettings.CMakeProjectModeSettings
					{
						ProjectGUID = _CMakeProjectGUID,
					},
					ToolchainID = MCUSettings.SelectedMCU.BSP.Toolchain.Key,
					BinaryDirectory = ProjectBase.BuildDirectoryPlaceholderIDE,
					MakeCommandTemplate = new CommandLineAction { Command = "$(VISUALGDB_DIR)/ninja.exe", WorkingDirectory = "$(BuildDir)" },
					CMakeCommand = new CommandLineAction { Command = "$(DRAVIDOR_CMAKE_PATH)" },
					CMakeMakefileType = "Ninja",
				};
			}
			else
			if (EffectiveProjectSubsystem == NewEmbeddedProjectSubsystem.MSBuild)
			{
				bld = new MSBuildSubsystemSettings { ProjectFile = projectName + ".vcxproj" };
			}
			else	//Custom make
			{
				var c = new BasicCustomBuildSubsystemSettings();

				// Imported custom builds reuse the user's commands as given.
				if (ProjectType == EmbeddedProjectType.ImportWithCustomBuild)
				{
					c.BuildCommand = ImportBuildCommand;
					c.CleanCommand = ImportCleanCommand;
					c.MainBuildDirectory = BuildDirectory;
					// Throws if BuildDirectory is null while an executable is set, since
					// Path.Combine rejects null.
					c.AbsoluteTargetPath = ImportedExecutableToDebug == null ? null : Path.Combine(BuildDirectory, ImportedExecutableToDebug);
				}
				else
				{
					BasicCustomBuildSubsystemSettings tpl = null;
					if (ProjectType == EmbeddedProjectType.FromTemplate)
						tpl = (ProjectTemplate?.BuildSettings as CustomBuildSettingsTemplate)?.OptionalCustomBuildSettings;

					// A template's custom build settings replace the defaults entirely; its object
					// is used directly, not copied.
					if (tpl != null)
						c = tpl;
					else
					{
						var tc = MakeToolchainDefinition();
						c.BuildCommand = tc.GenerateMakeCommand("", isDebug);
						c.CleanCommand = tc.GenerateMakeCommand("clean", isDebug);
						// The default make output is expected at
						// $(BuildDir)/$(ConfigurationName)/<projectName>.elf, e.g.
						// $(BuildDir)/Debug/blink.elf.
						c.AbsoluteTargetPath = @"$(BuildDir)/$(ConfigurationName)/" + projectName + ".elf";
					}
				}

				bld = c;
			}

			var dbg = new EmbeddedDebugSubsystemSettings();

			if (SelectedDebugMethod != null)
				dbg.DebugMethod = SelectedDebugMethod.Context;

			if (!AdvancedSettings.GDBStartup.IsEmpty)
				dbg.AdditionalStartupCommands = AdvancedSettings.GDBStartup;

			if (AdvancedSettings.AdvancedGDBSettings != null)
				dbg.AdditionalGDBSettings = AdvancedSettings.AdvancedGDBSettings;

			// This runs after the project settings were created, so an alternative mapping
			// overrides the toolchain's source directory mapping.
			if (AdvancedSettings.AlternativeSourceDirMapping != null)
				prj.CustomSourceDirectories = AdvancedSettings.AlternativeSourceDirMapping;

			// Only the Debug and Release names exist; isDebug selects between them.
			return new VisualGDBProjectSettings2
			{
				ConfigurationName = isDebug ? "Debug" : "Release",

				Project = prj,
				Build = bld,
				Debug = dbg,
			};
		}

		public ToolchainDefinition MakeToolchainDefinition()
		{
			return ToolchainDefinitionExtensions.ToToolchainDefinition(MCUSettings.SelectedMCU.BSP.Toolchain, false);
		}
	};
}
