/*
 * Holds the choices made in the Windows project wizard and turns them into project settings. The
 * project type drives the target kind, output extension and library checks.
 * GenerateProjectSettings builds one configuration's project, build and debug subsystem settings
 * from the toolchain, import data, template, Python options and advanced settings. ExtraFlags
 * combines template, Python and language-standard flags. IntelliSenseSetup applies those flags to
 * the specs from the toolchain test. AllSourceFiles scans the import source directory on first use
 * and caches the result.
 */
using System;
using System.Collections.Generic;
using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;
using System.Xml.Serialization;
using BSPEngine;
using System.IO;
using VisualGDB.Backend.Subsystems.Project;
using ZalmeZa.Commands;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Wizard.Toolchains;
using ZalmeZa;
using VisualGDB.WPF.Wizards.Windows;
using VisualGDB.Wizard.Linux;
using VisualGDB.Wizard.Windows;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.Backend.NewToolchainEngine;
using MeldeTia.Tools;

namespace VisualGDB.Wizard.Windows
{
	class WindowsWizardState : VisualGDB.Wizard.Common.CommonWizardState
	{
		public WindowsProjectType ProjectType;
		public ProjectTemplate NewProjectTemplate = null;

		/// <summary>
		/// GenerateProjectSettings reads the build, clean, directory and executable fields only for
		/// ImportExistingProject with a non-MSBuild subsystem; SourceDir is used for any project
		/// type.
		/// </summary>
		public struct ImportSettings
		{
			public SourceImportMode SourceLinkMode;
			public string SourceDir;
			public CommandLineAction BuildCommand;
			public CommandLineAction CleanCommand;
			public string ExecutableToDebug;
			public string BuildDirectory;
			public CMakeImportSettings CMake;
		}

		public bool IsNewProject => ProjectType != WindowsProjectType.ImportExistingProject;
		/// <summary>
		/// PythonModule counts as a library because it is built as a shared library (.dll), as
		/// MakefileTargetType and ProjectOutputExtension also show.
		/// </summary>
		public bool IsNewLibraryProject => ProjectType == WindowsProjectType.NewDynamicLibrary || ProjectType == WindowsProjectType.NewStaticLibrary || ProjectType == WindowsProjectType.PythonModule;
		public bool IsImportedProject => ProjectType == WindowsProjectType.ImportExistingProject;
		public bool GenerateCPPFiles = false;
		public CLanguageStandard CLanguageStandardFlags;

		public string DebugArguments;
		public string DebugWorkingDir;
		public ManagedToolchain SelectedToolchain;
		public ToolchainTester2.ToolchainTestOutcome ToolchainTestResult;
		public ImportSettings Import;
		[XmlIgnore]
		public IFileTransferSettings ExternalBuildSettings;
		public List<string> MappedIncludeDirs;
		/// <summary>
		/// Cache for AllSourceFiles.
		/// </summary>
		private VirtualDirRecord _AllSourceFiles;
		public PythonWizardSettings PythonSettings;
		public bool UseCMakeProjectSubsystem;
		public bool UseNinja;
		public WindowsProjectTypePage.BuildSystemType BuildSubsystem;

		public ProjectTargetType MakefileTargetType
		{
			get
			{
				switch (ProjectType)
				{
					case WindowsProjectType.NewDynamicLibrary:
					case WindowsProjectType.PythonModule:
						return ProjectTargetType.SharedLibrary;
					case WindowsProjectType.NewStaticLibrary:
						return ProjectTargetType.StaticLibrary;
					default:
						// ImportExistingProject and NewApp both fall through to Executable.
						return ProjectTargetType.Executable;
				}
			}
		}

		public string ProjectOutputExtension
		{
			get
			{
				switch (ProjectType)
				{
					case WindowsProjectType.NewDynamicLibrary:
					case WindowsProjectType.PythonModule:
						return ".dll";
					case WindowsProjectType.NewStaticLibrary:
						return ".a";
					case WindowsProjectType.NewApp:
						return ".exe";
					default:
						// Only NewApp gets ".exe"; imported projects get an empty extension.
						return "";
				}
			}
		}

		public VirtualDirRecord AllSourceFiles
		{
			get
			{
				// The scan runs only while the cache is null and importing is enabled; a null scan
				// result is rescanned on the next read. The last argument tells the scan whether
				// CMake import settings exist.
				if (_AllSourceFiles == null && Import.SourceLinkMode != SourceImportMode.DoNotImport)
					_AllSourceFiles = DirectoryEnumerationWindow.FindSourcesInDir(Import.SourceDir, false, null, null, Import.CMake != null);
				return _AllSourceFiles;
			}
		}

		public VisualGDBProjectSettings2 GenerateProjectSettings(bool isDebug, string projectPath, string projectName)
		{
			// SelectedToolchain must already be set; its computed definition supplies the make
			// commands, launch settings and Ctrl+Break need below.
			ToolchainDefinition toolchain = SelectedToolchain.ComputedToolchain;
			WindowsProjectSubsystemSettings projectSettings = new WindowsProjectSubsystemSettings();
			// Toolchains that map sources in Cygwin Unix-slash style get the cygdrive style for
			// custom source directories, unless AlternativeSourceDirMapping replaces that object
			// further down.
			if (toolchain.SourceDirMapping.PathStyle == GDBPathStyle.CygwinUnixSlash)
				projectSettings.CustomSourceDirectories.PathStyle = GDBPathStyle.CygwinCygdrive;

			if (!string.IsNullOrEmpty(Import.SourceDir))
			{
				string sourceDir = PathUtils.MakeRelativePath(projectPath, Import.SourceDir, false);
				// A relative result is anchored at $(ProjectDir); a result that is still rooted is
				// kept unchanged.
				if (!Path.IsPathRooted(sourceDir))
					sourceDir = "$(ProjectDir)\\" + sourceDir;
				projectSettings.MainSourceDirectory = sourceDir;
			}

			BuildSubsystemSettingsBase buildSettings;
			if (BuildSubsystem == WindowsProjectTypePage.BuildSystemType.MSBuild)
			{
				// MSBuild projects point at the project file by name only, for example
				// "app.vcxproj" from a full project path.
				buildSettings = new MSBuildSubsystemSettings() { ProjectFile = Path.GetFileName(projectPath), ToolchainID = SelectedToolchain.Key };
			}
			else
			{
				BasicCustomBuildSubsystemSettings customSettings = new BasicCustomBuildSubsystemSettings() { ToolchainID = SelectedToolchain.Key };
				buildSettings = customSettings;
				if (ProjectType == WindowsProjectType.ImportExistingProject)
				{
					customSettings.BuildCommand = Import.BuildCommand;
					customSettings.CleanCommand = Import.CleanCommand;
					customSettings.MainBuildDirectory = Import.BuildDirectory;
					// For example, BuildDirectory "build" and ExecutableToDebug "app.exe" combine
					// to "build\app.exe"; with no executable chosen the target path stays null.
					customSettings.AbsoluteTargetPath = string.IsNullOrEmpty(Import.ExecutableToDebug) ? null : Path.Combine(Import.BuildDirectory, Import.ExecutableToDebug);
				}
				else
				{
					// New projects build with the toolchain's make command using an empty target
					// and clean with "clean"; a template can then replace either command.
					customSettings.BuildCommand = toolchain.GenerateMakeCommand("", isDebug);
					customSettings.CleanCommand = toolchain.GenerateMakeCommand("clean", isDebug);
					if (NewProjectTemplate != null)
					{
						NewProjectTemplate.ReplaceBuildCommand(ref customSettings.BuildCommand, isDebug, true);
						NewProjectTemplate.ReplaceCleanCommand(ref customSettings.CleanCommand, isDebug, true);
					}
				}
			}

			// A working directory such as "bin" becomes "$(BuildDir)/bin"; an empty one passes
			// null.
			GDBLaunchParametersNewInstanceBase launchSettings = toolchain.BuildGDBLaunchSettings("$(TargetPath)", DebugArguments, string.IsNullOrEmpty(DebugWorkingDir) ? null : "$(BuildDir)/" + DebugWorkingDir);
			if (ProjectType == WindowsProjectType.PythonModule)
			{
				if (NewProjectTemplate?.MainPythonScript != null && PythonSettings != null)
				{
					// Environment entries are joined with "|", so "A=1" becomes
					// "A=1|PYTHONPATH=...". The launch settings are then swapped for a Python
					// launcher that runs the template's main script, with $$PROJECTNAMEBASE$$
					// replaced by the project name, and keeps the arguments, working directory and
					// GDB environment.
					string programEnvironment = launchSettings.ProgramEnvironment;
					if (!string.IsNullOrEmpty(programEnvironment))
						programEnvironment += "|";
					programEnvironment += "PYTHONPATH=%PYTHONPATH%:/cygdrive/$(ProjectDirUnixStyle)/$(ConfigurationName)";
					launchSettings = new GDBLaunchParametersPython()
					{
						DebuggedProgram = "$(SourceDir)/" + NewProjectTemplate.MainPythonScript.Replace("$$PROJECTNAMEBASE$$", projectName),
						ProgramArguments = launchSettings.ProgramArguments,
						WorkingDirectory = launchSettings.WorkingDirectory,
						GDBEnvironment = launchSettings.GDBEnvironment,
						ProgramEnvironment = programEnvironment,
						PythonExecutable = PythonSettings.PythonExecutable,
						StepAndBreakpointSupport = PythonSettings.StepAndBreakpointSupport
					};
				}
			}

			LocalDebugSubsystemSettings debugSettings = new LocalDebugSubsystemSettings() { GenerateCtrlBreakInsteadOfCtrlC = toolchain.RequireCtrlBreak, LaunchGDBSettings = launchSettings };
			// Under the CMake subsystem the chosen DebugArguments and DebugWorkingDir are
			// overwritten with the selected CMake target's arguments and launch directory.
			if (UseCMakeProjectSubsystem && launchSettings != null)
			{
				launchSettings.ProgramArguments = "$(SelectedCMakeTargetArgs)";
				launchSettings.WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)";
			}

			// Each advanced setting replaces the default only when it is present.
			if (!AdvancedSettings.GDBStartup.IsEmpty)
				debugSettings.AdditionalStartupCommands = AdvancedSettings.GDBStartup;
			if (AdvancedSettings.AdvancedGDBSettings != null)
				debugSettings.AdditionalGDBSettings = AdvancedSettings.AdvancedGDBSettings;
			if (AdvancedSettings.AlternativeSourceDirMapping != null)
				projectSettings.CustomSourceDirectories = AdvancedSettings.AlternativeSourceDirMapping;

			// Python modules get an empty StepIntoNewInstanceEntry whenever additional GDB
			// settings exist.
			if (ProjectType == WindowsProjectType.PythonModule && debugSettings.AdditionalGDBSettings != null)
				debugSettings.AdditionalGDBSettings.StepIntoNewInstanceEntry = "";

			return new VisualGDBProjectSettings2() { ConfigurationName = isDebug ? "Debug" : "Release", Project = projectSettings, Build = buildSettings, Debug = debugSettings };
		}

		public string EffectiveNinjaPath
		{
			get
			{
				// A non-Cygwin toolchain, or one with no computed definition, uses the ninja.exe
				// under VISUALGDB_DIR; a Cygwin toolchain uses the bare name "ninja".
				if (!UseNinja)
					return null;
				if (SelectedToolchain.ComputedToolchain?.IsCygwin != true)
					return "$(VISUALGDB_DIR)/ninja.exe";
				return "ninja";
			}
		}

		public ToolFlags ExtraFlags
		{
			get
			{
				// Imported projects keep their own build flags, so no extra flags are produced for
				// them.
				if (IsImportedProject)
					return null;

				ToolFlags flags = NewProjectTemplate?.ExtraFlags;
				string pythonIncludeDir = PythonSettings?.PythonIncludeDir;
				// A Python include directory adds that directory and the library found from it,
				// merged with any template flags; the language standard option is applied last.
				if (pythonIncludeDir != null)
				{
					ToolFlags pythonFlags = new ToolFlags();
					pythonFlags.IncludeDirectories = new string[] { pythonIncludeDir };
					pythonFlags.AdditionalLibraries = new string[] { PathHelper.LocatePythonLibrary(pythonIncludeDir) };
					flags = pythonFlags.Merge(flags);
				}
				CLanguageStandardFlags?.Apply(ref flags);
				return flags;
			}
		}

		public BuildProjectContext IntelliSenseSetup
		{
			get
			{
				// Without a toolchain test result, empty specs are used. ExtraFlags, which is null
				// for imported projects, supplies the explicit includes and defines.
				RawGCCSpecs specs = ToolchainTestResult?.Specs ?? new RawGCCSpecs();
				specs.ImportExplicitIncludesAndDefines(ExtraFlags, null);
				return new BuildProjectContext(SelectedToolchain.ComputedToolchain, specs, (string)null);
			}
		}
	}
}
