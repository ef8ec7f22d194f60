using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BSPEngine;
using GalleRio;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Wizard.Toolchains;

/// <summary>
/// Entry point of the CMake build subsystem: its settings type, the build step host of a project,
/// new CMake projects (CMakeLists.txt) and the toolchain file that tells CMake which compilers of
/// the selected toolchain to use.
/// </summary>
internal class CMakeBuildSystemDefinition : IRequestHandler
{
	public const string SubsystemId = "com.visualgdb.build.cmake";

	/// <summary>
	/// How a new CMake project is made: c writes a CMakeLists.txt for the target; a adds that the
	/// sources come from a qmake template, so moc, uic and rcc run on them automatically.
	/// </summary>
	[Flags]
	public enum ProjectCreationMode
	{
		c = 1,
		a = 2,
	}

	public string Name => SubsystemId;

	public Type[] SupportedTypes => new Type[] { typeof(CMakeBuildSubsystemSettings), typeof(ESPIDFCMakeBuildSubsystemSettingsExtension), typeof(NRFConnectCMakeBuildSubsystemSettingsExtension), typeof(MergeableCMakeBuildSubsystemSettingsExtension) };

	public Type TargetType => null;

	public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
	{
		CMakeBuildSubsystemSettings settings = project.ProjectConfiguration.Build as CMakeBuildSubsystemSettings;
		// A project whose build settings are of another type cannot be handled and stops here.
		if (settings == null)
			throw new Exception("Invalid project settings - expected " + typeof(CMakeBuildSubsystemSettings).Name);
		return new CMakeBuildSubsystem(project, settings, session);
	}

	/// <summary>The input value is ignored; every conversion yields fresh default settings.</summary>
	public object Convert(object value)
	{
		return new CMakeBuildSubsystemSettings();
	}

	/// <summary>
	/// True when the toolchain brings its own CMake toolchain file, so none is generated for it.
	/// A null toolchain has none.
	/// </summary>
	public static bool HasOwnToolchainFile(ToolchainDefinition toolchain)
	{
		return !string.IsNullOrEmpty(toolchain?.CMakeToolchainFile);
	}

	/// <summary>
	/// The name of the generated toolchain file, relative to the project directory: one file per
	/// configuration ("toolchain-Debug.cmake"), or a single "toolchain.cmake" when there is no
	/// configuration name or the configurations share it.
	/// </summary>
	public static string GetToolchainFileName(string configurationName, bool sharedByAllConfigurations)
	{
		if (sharedByAllConfigurations || string.IsNullOrEmpty(configurationName))
			return CMakeBuildSubsystem.ToolchainFileName;

		var name = new StringBuilder();
		foreach (char ch in configurationName)
			name.Append(Path.GetInvalidFileNameChars().Contains(ch) || ch == ' ' ? '_' : ch);
		return "toolchain-" + name + ".cmake";
	}

	/// <summary>
	/// Writes the toolchain file: the target system, the toolchain root and the compilers and
	/// tools of the toolchain (paths under the root are written relative to ${TOOLCHAIN_ROOT}).
	/// Embedded toolchains test the compilers by building a static library, since their programs
	/// need a linker script to link. The file is only rewritten when its text changes.
	/// </summary>
	public static void WriteToolchainFile(string path, ManagedToolchain toolchain, ToolchainType toolchainType, TransportType transport, string cmakeSystemName, bool isEmbedded, TestFrameworkInfo testFramework)
	{
		if (toolchain == null)
			throw new ArgumentNullException(nameof(toolchain));

		ToolchainDefinition definition = toolchain.ComputedToolchain;
		var sb = new StringBuilder();
		sb.AppendLine("# The toolchain CMake builds this project with. This file is generated from the project's toolchain settings; edits are overwritten.");

		string systemName = cmakeSystemName;
		if (string.IsNullOrEmpty(systemName))
			systemName = DefaultSystemName(toolchainType, isEmbedded);
		if (!string.IsNullOrEmpty(systemName))
			sb.AppendLine("set(CMAKE_SYSTEM_NAME " + systemName + ")");

		if (!string.IsNullOrEmpty(definition.Location))
			sb.AppendLine("set(TOOLCHAIN_ROOT \"" + definition.Location.Replace('\\', '/').TrimEnd('/') + "\")");

		AppendTool(sb, definition, "CMAKE_C_COMPILER", definition.GCC);
		AppendTool(sb, definition, "CMAKE_CXX_COMPILER", definition.GXX);
		AppendTool(sb, definition, "CMAKE_AR", definition.AR);
		AppendTool(sb, definition, "CMAKE_OBJCOPY", definition.OBJCOPY);

		if (isEmbedded || toolchainType == ToolchainType.Embedded)
			sb.AppendLine("set(CMAKE_TRY_COMPILE_TARGET_TYPE STATIC_LIBRARY)");

		// The test framework the project is built with, for the framework's own CMake scripts.
		string id = testFramework?.Definition?.ID;
		if (!string.IsNullOrEmpty(id))
			sb.AppendLine("set(TEST_FRAMEWORK_ID \"" + id + "\")");

		// Toolchains that run on a Unix system (or through a Linux subsystem) read the file there,
		// so it is written with Unix line endings.
		string text = sb.ToString();
		if (definition.UnixSystem || transport == TransportType.LinuxSubsystem)
			text = text.Replace("\r\n", "\n");

		string directory = Path.GetDirectoryName(path);
		if (!string.IsNullOrEmpty(directory))
			Directory.CreateDirectory(directory);

		if (File.Exists(path) && File.ReadAllText(path) == text)
			return;
		File.WriteAllText(path, text);
	}

	static string DefaultSystemName(ToolchainType toolchainType, bool isEmbedded)
	{
		if (isEmbedded)
			return "Generic";
		switch (toolchainType)
		{
			case ToolchainType.Embedded:
				return "Generic";
			case ToolchainType.Linux:
				return "Linux";
			case ToolchainType.Windows:
				return "Windows";
			case ToolchainType.AndroidApp:
			case ToolchainType.AndroidTool:
				return "Android";
			default:
				return null;
		}
	}

	static void AppendTool(StringBuilder sb, ToolchainDefinition definition, string variable, string toolPath)
	{
		if (string.IsNullOrEmpty(toolPath))
			return;
		sb.AppendLine("set(" + variable + " \"" + definition.FixSlashesAndSubstituteRoot(toolPath, true) + "\")");
	}

	/// <summary>
	/// Makes a new CMake project in projectDir: with mode c, a CMakeLists.txt that builds the
	/// target from the C/C++ sources already in the directory (with the extra preprocessor macros,
	/// include directories and libraries) is written and added to the project. Returns the
	/// factory that makes the CMake settings of each configuration.
	/// </summary>
	public IBuildSubsystemFactory CreateProject(IProjectEditContext context, string projectDir, string targetName, ProjectTargetType targetType, ToolFlags extraFlags, string ninjaPath, ProjectCreationMode mode)
	{
		if ((mode & ProjectCreationMode.c) != 0)
		{
			string listsFile = Path.Combine(projectDir, "CMakeLists.txt");
			if (!File.Exists(listsFile))
			{
				Directory.CreateDirectory(projectDir);
				File.WriteAllText(listsFile, CreateListsFile(projectDir, targetName, targetType, extraFlags, (mode & ProjectCreationMode.a) != 0));
			}
			context?.AddFile(listsFile);
		}

		return new CMakeProjectBuilder(projectDir, null, string.IsNullOrEmpty(ninjaPath) ? null : ninjaPath);
	}

	static string CreateListsFile(string projectDir, string targetName, ProjectTargetType targetType, ToolFlags extraFlags, bool qtSources)
	{
		string name = string.IsNullOrEmpty(targetName) ? "Project" : targetName.Replace(' ', '_');
		string[] sources = Directory.GetFiles(projectDir, "*", SearchOption.AllDirectories)
			.Where(f => ProjectBase.IsSourceFile(f) || (qtSources && Path.GetExtension(f).ToLower() == ".ui"))
			.Select(f => PathHelperRelative(projectDir, f))
			.Where(f => !f.StartsWith("build/"))
			.OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase)
			.ToArray();

		var sb = new StringBuilder();
		sb.AppendLine("cmake_minimum_required(VERSION 3.13)");
		sb.AppendLine();
		sb.AppendLine("project(" + name + " C CXX)");
		sb.AppendLine();
		if (qtSources)
		{
			sb.AppendLine("set(CMAKE_AUTOMOC ON)");
			sb.AppendLine("set(CMAKE_AUTOUIC ON)");
			sb.AppendLine("set(CMAKE_AUTORCC ON)");
			sb.AppendLine();
		}

		string sourceList = sources.Length == 0 ? "" : " " + string.Join(" ", sources);
		switch (targetType)
		{
			case ProjectTargetType.StaticLibrary:
				sb.AppendLine("add_library(" + name + " STATIC" + sourceList + ")");
				break;
			case ProjectTargetType.SharedLibrary:
				sb.AppendLine("add_library(" + name + " SHARED" + sourceList + ")");
				break;
			default:
				sb.AppendLine("add_executable(" + name + sourceList + ")");
				break;
		}

		if (extraFlags != null)
		{
			if (extraFlags.PreprocessorMacros != null && extraFlags.PreprocessorMacros.Length > 0)
				sb.AppendLine("target_compile_definitions(" + name + " PRIVATE " + string.Join(" ", extraFlags.PreprocessorMacros) + ")");
			if (extraFlags.IncludeDirectories != null && extraFlags.IncludeDirectories.Length > 0)
				sb.AppendLine("target_include_directories(" + name + " PRIVATE " + string.Join(" ", extraFlags.IncludeDirectories.Select(d => d.Replace('\\', '/'))) + ")");
			if (extraFlags.AdditionalLibraryDirectories != null && extraFlags.AdditionalLibraryDirectories.Length > 0)
				sb.AppendLine("target_link_directories(" + name + " PRIVATE " + string.Join(" ", extraFlags.AdditionalLibraryDirectories.Select(d => d.Replace('\\', '/'))) + ")");
			if (extraFlags.AdditionalLibraries != null && extraFlags.AdditionalLibraries.Length > 0)
				sb.AppendLine("target_link_libraries(" + name + " PRIVATE " + string.Join(" ", extraFlags.AdditionalLibraries) + ")");
		}

		return sb.ToString();
	}

	static string PathHelperRelative(string directory, string file)
	{
		string relative = file.Substring(directory.Length).TrimStart('\\', '/');
		return relative.Replace('\\', '/');
	}
}
