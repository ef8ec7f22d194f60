/*
 * Builds CMake build-subsystem settings for a project through one of two paths in
 * CreateSubsystemSettings. With import settings, build types, binary folders and the toolchain
 * file choice come from the import. Without them, the settings come from the configuration, and
 * CMakeLists.txt in the project folder is edited in place. Both paths get their make command from
 * CreateMakeCommand and may write a toolchain file through UpdateFileAndToolchainPaths, which adds
 * it under the "CMake files" folder of the project. CMakeConfigurationStep asks for and resolves
 * the CMake path and hands it out as the CMakeToolchainSettings that the non-import path reads it
 * from.
 */
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Linux_Packages;
using VisualGDB.WPF.Wizards.Common;
using VisualGDB.Wizard.Toolchains;
using VisualGDBExtensibility;

internal class CMakeProjectBuilder : IBuildSubsystemFactory
{
	/// <summary>
	/// m_ProjectDir is where CMakeLists.txt and the generated toolchain files are placed. A
	/// non-empty SuggestedMakeFileLocation both replaces the toolchain's make command and selects
	/// the Ninja generator.
	/// </summary>
	private string m_ProjectDir, SuggestedMakeFileLocation;
	private CMakeImportSettings m_Import;
	/// <summary>
	/// When true, the import path writes no toolchain file if neither DisableToolchainFile nor
	/// ExistingToolchainFile is set.
	/// </summary>
	private bool m_IsSharedHLRCProject;

	/// <summary>
	/// Project-tree folder that CMakeLists.txt and generated toolchain files are added under;
	/// AddFolder is called with this name on every addition.
	/// </summary>
	public static string CMakeFilesFolderName = "CMake files";

	public CMakeProjectBuilder(string projectDir, CMakeImportSettings import = null, string suggestedMakeFileLocation = null, bool isSharedHLRCProject = false)
	{
		m_ProjectDir = projectDir;
		SuggestedMakeFileLocation = suggestedMakeFileLocation;
		m_Import = import;
		m_IsSharedHLRCProject = isSharedHLRCProject;
	}

	public IToolchainValidator SettingsPage => new CMakeConfigurationStep(null, false);

	/// <summary>
	/// Returns the first space-separated token that starts with "-std=", e.g. "-O2 -std=c++17 -g"
	/// gives "-std=c++17". Null input or no such token gives null, and repeated spaces only yield
	/// empty tokens that never match.
	/// </summary>
	private static string GetStandardFlag(string flags)
	{
		if (flags == null)
			return null;

		foreach (var flag in flags.Split(' '))
		{
			if (flag.StartsWith("-std="))
				return flag;
		}
		return null;
	}

	/// <summary>
	/// Ninja goes only with a suggested make file location, which CreateMakeCommand then runs
	/// directly; otherwise this is null.
	/// </summary>
	private string CMakeMakefileType
	{
		get
		{
			if (!string.IsNullOrEmpty(SuggestedMakeFileLocation))
				return "Ninja";
			return null;
		}
	}

	public BuildSubsystemSettingsBase CreateSubsystemSettings(IProjectEditContext effectiveProjectEditContext, IMakeConfiguration cfg,
		bool isDebug, ManagedToolchain Toolchain, ToolFlags flags,
		ProbeBase.CompilerFlagsInfo compilerFlags, ToolchainType targetToolchainType, IFileTransferSettings transferSettings,
		BuildProjectContext buildContext, TestFrameworkInfo testFramework, RemoteHostSettings hostSettings)
	{
		if (m_Import != null)
		{
			// Import path: the build type and binary subfolder come from the debug or release
			// fields of the import, and source lists in CMakeLists.txt are left unchanged.
			var ret = new CMakeBuildSubsystemSettings() { ConfigurationType = isDebug ? m_Import.DebugBuildType : m_Import.ReleaseBuildType,
				BinaryDirectory = isDebug ? m_Import.DebugSubdir : m_Import.ReleaseSubdir,ToolchainID = Toolchain.Key,
				MakeCommandTemplate = CreateMakeCommand(Toolchain),MainCMakeTarget = m_Import.MainTargetName,
				UpdateSourcesInCMakeFile = false, ExportCompileCommands = m_Import.ExportCompileCommands, RelativeSourceDirectory = m_Import.RelativeSourceDir, CMakeMakefileType=CMakeMakefileType};
			// A failure while adding CMakeLists.txt to the project tree is swallowed, so the
			// settings are still returned.
			try
			{
				if (effectiveProjectEditContext != null)
				{
					var folder = effectiveProjectEditContext.RootFolder.AddFolder(CMakeFilesFolderName);
					folder.AddFileByFullPath(Path.Combine(m_ProjectDir,@"CMakeLists.txt"));

				}
			}
			catch { }
			// Toolchain file precedence: disabled first, then an existing file, then a newly
			// generated one.
			if (m_Import.DisableToolchainFile)
			{
				ret.DisableToolchainFile = true;
			}
			else if(!string.IsNullOrEmpty(m_Import.ExistingToolchainFile))
			{
				ret.ExistingToolchainFile = m_Import.ExistingToolchainFile;
			}
			else if (!m_IsSharedHLRCProject)
				UpdateFileAndToolchainPaths(effectiveProjectEditContext, cfg, Toolchain, targetToolchainType, hostSettings?.Transport ?? default(TransportType));

			// A toolchain parsed from the imported project overrides the ID taken from
			// Toolchain.Key above.
			if (m_Import.ParsedToolchain != null)
				ret.ToolchainID = m_Import.ParsedToolchain.Key;

			// The merged environment is also handed to the CMake command, so make and CMake run
			// with the same variables.
			ret.MakeCommandTemplate.Environment = ModifiedEnvirionment.Merge(ret.MakeCommandTemplate.Environment, m_Import.CMakeEnvironment, true);
			ret.CMakeCommand = new CommandLineAction() { Command = m_Import.CMakeCommand, Environment = ret.MakeCommandTemplate.Environment, RemoteHost = RemoteHostSettings.BuildMachineShortcut };
			return ret;
		}

		var cmake = (transferSettings as CMakeToolchainSettings);
		// Non-import path: an explicit CMake path from CMakeToolchainSettings wins; otherwise the
		// "$(ToolchainCMake)" variable is used.
		var cmakePath = string.IsNullOrEmpty(cmake?.CMakePath) ? "$(ToolchainCMake)" : cmake.CMakePath;
		if (cfg != null)
			UpdateFileAndToolchainPaths(effectiveProjectEditContext, cfg, Toolchain, targetToolchainType, hostSettings?.Transport ?? default(TransportType));
		var ret2 = new CMakeBuildSubsystemSettings()
		{
			ConfigurationType = isDebug ? CMakeBuildSubsystemSettings.CMakeBuildType.DEBUG : CMakeBuildSubsystemSettings.CMakeBuildType.RELEASE,
			BinaryDirectory = (cfg?.Name?.Replace(' ', '_') ?? ProjectBase.DefaultCMakeDebugSubdirectory),
			ToolchainID = Toolchain.Key,
			MakeCommandTemplate = CreateMakeCommand(Toolchain),
			CMakeMakefileType = CMakeMakefileType,
		};
		ret2.CMakeCommand = new CommandLineAction() { Command = cmakePath, Environment = ret2.MakeCommandTemplate.Environment, RemoteHost = RemoteHostSettings.BuildMachineShortcut };

		var cflags = GetStandardFlag(flags?.CFLAGS);
		var cxxflags = GetStandardFlag(flags?.CXXFLAGS);
		var cmakeFilePath = Path.Combine(m_ProjectDir, @"CMakeLists.txt");
		// Only a ProjectEditSession context gets its source list written into CMakeLists.txt.
		var solutionProject = effectiveProjectEditContext as ProjectEditSession;
		// CMakeLists.txt is opened and saved only when there is something to write: a -std flag, a
		// test framework or a solution session.
		if (cflags != null || cxxflags != null || (testFramework?.Definition != null) || solutionProject != null)
		{
			try
			{
				var doc = new BuildFlagTypes(cmakeFilePath, null);
				if (cfg != null)
				{
					var conf = isDebug ? "DEBUG" : "RELEASE";
					// The -std flags are stored as settings of the DEBUG or RELEASE build type
					// chosen by isDebug.
					doc.WriteSettings(null, conf, new BuildFlagTypes.CMakeArgumentList { CFlags = cflags, CXXFlags = cxxflags }, null, null);
				}

				if (solutionProject != null)
				{
					var buildTarget = doc.FindTarget(null);
					if (buildTarget != null)
					{
						// Keeps the files ProjectBase.IsSourceFile accepts, plus .ui files matched
						// case-insensitively.
						var filesToConvert = solutionProject.SourceFiles.Select(file => file.ExpandedFullPath).Where(z => ProjectBase.IsSourceFile(z) || Path.GetExtension(z).ToLower() == ".ui").ToList();
						doc.SetTargetSources(buildTarget, filesToConvert);
						doc.SetLanguageStandards(buildTarget, cflags, cxxflags);
					}
				}

				if (testFramework?.Definition != null)
				{
					// For a solution session, the test framework is removed from CMakeLists.txt
					// instead of being written.
					if (solutionProject != null)
					{
						doc.RemoveTestFramework();
					}
					else
					{
						doc.WriteTestFramework(testFramework, new ResultCallback<IEnumerable<string>, IEnumerable<string>, Dictionary<string, string>, TestFrameworkInfo>((cfls, map, framework) =>
						{
							// With a valid remote host, the framework folder is replaced by
							// "TestFramework" in each flag. For example, base "/opt/fw" and ID "x"
							// turn "-I/opt/fw/x/include" into "-ITestFramework/include".
							if (RemoteHostSettings.IsValid(hostSettings))
							{
								var newPath = map["SYS:TESTFW_BASE"] + "/" + framework.Definition.ID;
								cfls = cfls.Select(z => z.Replace(newPath, "TestFramework"));
							}

							return cfls;
						}));
					}
				}
				// Save runs after all edits; any exception in this block, Save included, is
				// swallowed and ret2 is still returned.
				doc.Save();
			}
			catch { }
		}

		return ret2;
	}

	/// <summary>
	/// A suggested make file is run in $(BuildDir) on the build machine with no arguments;
	/// otherwise the computed toolchain's make template is used.
	/// </summary>
	public CommandLineAction CreateMakeCommand(ManagedToolchain managed)
	{
		if (!string.IsNullOrEmpty(SuggestedMakeFileLocation))
			return new CommandLineAction
			{
				Command = SuggestedMakeFileLocation,
				WorkingDirectory = "$(BuildDir)",
				Arguments = "",
				RemoteHost = RemoteHostSettings.BuildMachineShortcut
			};

		return managed.ComputedToolchain.GenerateMakeTemplate();
	}

	/// <summary>
	/// Writes a toolchain file named after the configuration into the project folder and adds it to
	/// the tree. Nothing is written when the toolchain has its own toolchain file.
	/// </summary>
	private void UpdateFileAndToolchainPaths(IProjectEditContext effectiveProjectEditContext, IMakeConfiguration config, ManagedToolchain Toolchain,
		ToolchainType targetToolchainType,TransportType transportType)
	{
		if (CMakeBuildSystemDefinition.HasOwnToolchainFile(Toolchain.ComputedToolchain))
			return;

		var cmakePath = Path.Combine(m_ProjectDir, CMakeBuildSystemDefinition.GetToolchainFileName(config?.Name, false));
		CMakeBuildSystemDefinition.WriteToolchainFile(cmakePath, Toolchain, targetToolchainType, transportType, null, false, null);

		try
		{
			if (effectiveProjectEditContext != null)
			{
				var folder = effectiveProjectEditContext.RootFolder.AddFolder(CMakeFilesFolderName);
				folder.AddFileByFullPath(cmakePath);
			}
		}
		catch { }
	}

	public class CMakeProjectFactory : IProjectTargetResolver
	{
		public IToolchainValidator Configuration => new CMakeConfigurationStep(null, false);

		/// <summary>
		/// Delegates to the registered CMakeBuildSystemDefinition, using the suggested location's
		/// file name without extension as the project name.
		/// </summary>
		public IBuildSubsystemFactory ResolveTarget(IProjectEditContext effectiveProjectEditContext, string projectDir, string suggestedLocation, ProjectTargetType targetType)
		{
			return SettingsSerializers.FindSubsystem<CMakeBuildSystemDefinition>().CreateProject(effectiveProjectEditContext, projectDir, Path.GetFileNameWithoutExtension(suggestedLocation), targetType, null, null, CMakeBuildSystemDefinition.ProjectCreationMode.c);
		}

		public override string ToString()
		{
			return "CMake";
		}
	}

	public class CMakeConfigurationStep : IToolchainValidator, IToolFlagsResolver
	{
		/// <summary>
		/// Picks the build type flag that LocateCMake passes to AppDirectories.GetToolPath.
		/// </summary>
		private readonly bool m_AlternateBuildType;
		private CMakeToolchainSettings m_Settings = new CMakeToolchainSettings();

		public CMakeConfigurationStep(string cmakePath = null, bool alternateBuildType = false)
		{
			if (cmakePath != null)
				m_Settings.CMakePath = cmakePath;
			m_AlternateBuildType = alternateBuildType;
		}

		/// <summary>
		/// Cancelling the dialog returns false and keeps the stored path; OK stores the path from
		/// the form.
		/// </summary>
		public bool IsCompatible(TargetController buildHost, TargetController targetHost, ToolchainDefinition toolchain)
		{
			using (var form = new CMakeSettingsForm(buildHost?.RemoteSettings) { CMakePath = m_Settings.CMakePath })
			{
				if (form.ShowDialog() != DialogResult.OK)
					return false;
				m_Settings.CMakePath = form.CMakePath;
			}
			return true;
		}

		public string Name => "Click here to configure CMake settings";

		/// <summary>
		/// Returns the same settings instance each time, so path changes made later in ResolveFlags
		/// are seen by its holders.
		/// </summary>
		public IFileTransferSettings Create()
		{
			return m_Settings;
		}

		/// <summary>
		/// A remote build host first gets build-essential and cmake installed if they are missing.
		/// The path is then taken from the explicit setting if one exists. Otherwise it is probed
		/// on the remote host, or located through the GUI for a local non-Cygwin toolchain. Flags
		/// come back unchanged.
		/// </summary>
		public ToolFlags ResolveFlags(TargetController buildHost, TargetController targetHost, ManagedToolchain toolchain, ToolFlags flags, IGuiDispatcher dispatcher)
		{
			if (buildHost != null && !buildHost.IsLocal)
			{
				var packages = new TestableLinuxPackage[] { LinuxPackages.BuildEssential, new TestableLinuxPackage { UserFriendlyName = "CMake", DefaultPackageName = "cmake", BinaryToCheck = "cmake" } };
				var installer = new PackageInstaller(buildHost.RemoteSettings, HostHelpers.AppServices.HostConnectionFactory);
				installer.InstallMissingPackages(packages, dispatcher as IBuildTask);
			}

			string cmakePath = null;
			if (!string.IsNullOrEmpty(m_Settings.CMakePath))
			{
				cmakePath = m_Settings.CMakePath;
			}
			else if (buildHost != null && !buildHost.IsLocal)
			{
				// If "cmake --version" succeeds, the stored path is left empty.
				if (!buildHost.Succeeds("cmake", "--version", null, null, null, -1, CommandFlags.None))
				{
					var cmakeRoot = buildHost.ExecuteFirstLine("echo", "${CMAKE_ROOT}", null, null, -1, true);
					if (!string.IsNullOrEmpty(cmakeRoot))
					{
						// For example, CMAKE_ROOT "/opt/cm/share/cmake" gives
						// "/opt/cm/share/cmake/../../bin/cmake", which is /opt/cm/bin/cmake.
						var candidate = cmakeRoot + "/../../bin/cmake";
						if (buildHost.Succeeds(candidate, "--version", null, null, null, -1, CommandFlags.None))
							cmakePath = candidate;
					}
					if (string.IsNullOrEmpty(cmakePath))
						throw new Exception("Cannot detect CMake location. Please specify it via CMake settings.");
					m_Settings.CMakePath = cmakePath;
				}
			}
			else if (toolchain == null || !toolchain.ComputedToolchain.IsCygwin)
			{
				// LocateCMake runs as a GUI action through the dispatcher; the setting then stores
				// the variable reference rather than the located path.
				cmakePath = dispatcher.InvokeGUIAction<string>(new ValueFactory<string>(LocateCMake));
				m_Settings.CMakePath = "$(DRAVIDOR_CMAKE_PATH)";
			}
			return flags;
		}

		private string LocateCMake()
		{
			return AppDirectories.GetToolPath((AppDirectories.BuildTypeFlag)(m_AlternateBuildType ? 1 : 0), AppDirectories.ArduinoToolIds.MaySeekConfirmationFromUser);
		}
	}

	public class CMakeToolchainSettings : IFileTransferSettings
	{
		public string CMakePath;

		/// <summary>
		/// Adds CMakeLists.txt and *.cmake to the default source masks, so the CMake files travel
		/// with the sources.
		/// </summary>
		public string FileTransferMasks => HostHelpers.AppServices.AppSettings.Common.Files.SourceTransferDefaultFileMasks + ";CMakeLists.txt;*.cmake";
	}
}
