using System.IO;
using System.Linq;
using BSPEngine;
using GalleRio;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using ZalmeZa.Commands;

/// <summary>
/// A project built by QMake: its .pro file (ProFileName, relative to ProjectDirectory). Each
/// build configuration gets a flags file of its own beside it ("debug.pro" for "Debug"), which
/// sets the output directory and the configuration's compiler and linker flags; this class
/// writes those files and the build settings that point at them.
/// </summary>
internal partial class ProjectFileContext : IBuildSubsystemFactory
{
	const string QMakeFilesFolderName = "QMake Project files";

	public readonly string ProjectDirectory;
	public readonly string ProFileName;

	public ProjectFileContext(string projectDirectory, string proFileName)
	{
		ProjectDirectory = projectDirectory;
		ProFileName = string.IsNullOrEmpty(proFileName) ? "project.pro" : proFileName;
	}

	/// <summary>QMake needs no settings page of its own.</summary>
	public IToolchainValidator SettingsPage => null;

	/// <summary>The full path of the .pro file.</summary>
	public string ProFilePath => Path.Combine(ProjectDirectory, ProFileName);

	/// <summary>
	/// Writes the configuration's flags file, lists it in the project and returns build settings
	/// that run qmake and make for that configuration.
	/// </summary>
	public BuildSubsystemSettingsBase CreateSubsystemSettings(IProjectEditContext editContext, IMakeConfiguration configuration, bool isNew, ManagedToolchain toolchain, ToolFlags flags, ProbeBase.CompilerFlagsInfo compilerFlags, ToolchainType toolchainType, IFileTransferSettings transferSettings, BuildProjectContext buildContext, TestFrameworkInfo testFramework, RemoteHostSettings remoteHost)
	{
		string configurationName = PathUtils.SanitizeName(configuration.Name, PathUtils.NameKind.Identifier);
		string flagsFile = QMakeBuildContext.GetFlagsFilePath(ProjectDirectory, configurationName);
		Directory.CreateDirectory(Path.GetDirectoryName(flagsFile));

		using (var writer = new StreamWriter(flagsFile, false))
		{
			writer.WriteLine(BuildEnvironmentNames.DestDirVariable + " = " + configurationName);
			if (flags != null)
			{
				WriteList(writer, "DEFINES", flags.PreprocessorMacros);
				WriteList(writer, "INCLUDEPATH", flags.IncludeDirectories);
				WriteFlags(writer, "QMAKE_CFLAGS", flags.GetEffectiveCFLAGS(false));
				WriteFlags(writer, "QMAKE_CXXFLAGS", flags.GetEffectiveCFLAGS(true));
				WriteFlags(writer, "QMAKE_LFLAGS", flags.LDFLAGS);
				WriteList(writer, "LIBS", flags.AdditionalLibraryDirectories?.Select(d => "-L" + d).ToArray());
				WriteList(writer, "LIBS", flags.AdditionalLibraries?.Select(l => "-l" + l).ToArray());
			}
		}

		if (editContext != null && !editContext.ContainsFileWithName(Path.GetFileName(flagsFile)))
			editContext.RootFolder.AddFolder(QMakeFilesFolderName, null).AddFileByFullPath(flagsFile, null);

		return new QMakeBuildSubsystemSettings
		{
			MakeConfigurationName = configurationName,
			MakeFilePathRelativeToSourceDir = ProFileName,
			MakeCommandTemplate = toolchain?.ComputedToolchain.GenerateMakeTemplate(),
		};
	}

	static void WriteList(StreamWriter writer, string variable, string[] values)
	{
		if (values == null || values.Length == 0)
			return;
		// Values with spaces are quoted, as qmake splits lists at whitespace.
		writer.WriteLine(variable + " += " + string.Join(" ", values.Select(v => v.Contains(" ") ? "\"" + v + "\"" : v)));
	}

	static void WriteFlags(StreamWriter writer, string variable, string flags)
	{
		if (!string.IsNullOrWhiteSpace(flags))
			writer.WriteLine(variable + " += " + flags.Trim());
	}

	public override string ToString() => ProFilePath;

	/// <summary>
	/// Offers QMake projects to the new-configuration wizard: resolving a target writes a .pro
	/// file from the template and returns the project built by it.
	/// </summary>
	public class QMakeProjectFactory : IProjectTargetResolver
	{
		/// <summary>QMake needs no settings page of its own.</summary>
		public IToolchainValidator Configuration => null;

		public IBuildSubsystemFactory ResolveTarget(IProjectEditContext context, string projectDir, string targetName, ProjectTargetType targetType)
		{
			return SettingsSerializers.FindSubsystem<QMakeBuildSubsystem>().CreateProject(context, projectDir, targetName, targetType);
		}

		public override string ToString()
		{
			return "QMake";
		}
	}
}
