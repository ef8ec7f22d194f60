using System.IO;
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio;
using MeldeTia.Tools;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;

/// <summary>
/// A project built by a GNU makefile (RelativeMakefilePath, relative to ProjectDirectory). Each
/// build configuration gets its own "&lt;configuration&gt;.mak" beside the makefile holding its
/// flags; this class writes those files and the build settings that point at them.
/// </summary>
internal class MakeProject : IBuildSubsystemFactory
{
	/// <summary>
	/// Offers GNU Make projects to the new-configuration wizard: resolving a target writes a
	/// makefile from the template and returns the project built by it.
	/// </summary>
	public class InstallGdbServerAction : IProjectTargetResolver
	{
		/// <summary>Make needs no settings page of its own.</summary>
		public IToolchainValidator Configuration => null;

		public IBuildSubsystemFactory ResolveTarget(IProjectEditContext context, string projectDir, string targetName, ProjectTargetType targetType)
		{
			return SettingsSerializers.FindSubsystem<MakeBuildSubsystem>().CreateMakefileProject(context, projectDir, targetName, targetType, "Makefile");
		}

		public override string ToString()
		{
			return "GNU Make";
		}
	}

	public readonly string ProjectDirectory;
	public readonly string RelativeMakefilePath;

	public MakeProject(string projectDirectory, string relativeMakefilePath)
	{
		ProjectDirectory = projectDirectory;
		RelativeMakefilePath = string.IsNullOrEmpty(relativeMakefilePath) ? "Makefile" : relativeMakefilePath;
	}

	/// <summary>Make needs no settings page of its own.</summary>
	public IToolchainValidator SettingsPage => null;

	/// <summary>The full path of the main makefile.</summary>
	public string MakefilePath => Path.Combine(ProjectDirectory, RelativeMakefilePath);

	/// <summary>
	/// Writes the configuration's .mak file with the compiler and linker flags, adds it to the
	/// project and returns build settings that run make with that configuration.
	/// </summary>
	public virtual BuildSubsystemSettingsBase CreateSubsystemSettings(IProjectEditContext editContext, IMakeConfiguration configuration, bool isNewProject, ManagedToolchain toolchain, ToolFlags flags, ProbeBase.CompilerFlagsInfo flagsInfo, ToolchainType toolchainType, IFileTransferSettings transferSettings, BuildProjectContext buildContext, TestFrameworkInfo testFramework, RemoteHostSettings hostSettings)
	{
		string configurationFile, configurationName;
		using (StreamWriter writer = CreateConfigurationFile(configuration, out configurationFile, out configurationName))
		{
			if (flags != null)
				flags.WriteToMakeFile(writer, false);
			if (flagsInfo != null)
				flagsInfo.WriteToMakeFile(writer);
		}

		AddFileToProject(editContext, configurationFile);

		return new MakeBuildSubsystemSettings
		{
			MakeConfigurationName = configurationName,
			MakeFilePathRelativeToSourceDir = RelativeMakefilePath,
			MakeCommandTemplate = toolchain?.ComputedToolchain.GenerateMakeTemplate(),
		};
	}

	/// <summary>
	/// Creates (overwriting) the .mak file of a configuration. Its name is the configuration name
	/// made into an identifier, lower-cased for the file (e.g. "Debug" gives "debug.mak"); the
	/// file starts by setting the output directory to that name.
	/// </summary>
	protected StreamWriter CreateConfigurationFile(IMakeConfiguration configuration, out string configurationFile, out string configurationName)
	{
		configurationName = PathUtils.SanitizeName(configuration.Name, PathUtils.NameKind.Identifier);
		configurationFile = MakeBuildSubsystem2.CombineMakefilePath(MakefilePath, configurationName);
		string dir = Path.GetDirectoryName(configurationFile);
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);
		StreamWriter writer = new StreamWriter(configurationFile, false);
		writer.WriteLine(ProjectVariableNames.BinaryDir + " := " + configurationName);
		writer.WriteLine("");
		return writer;
	}

	/// <summary>
	/// Lists a generated file under the "Makefiles" folder of the project. A file already listed
	/// is not added again.
	/// </summary>
	protected void AddFileToProject(IProjectEditContext editContext, string file)
	{
		if (editContext == null)
			return;
		if (editContext.ContainsFileWithName(Path.GetFileName(file)))
			return;
		IProjectFolderEditContext folder = editContext.RootFolder.AddFolder(MakefilesFolderName, null);
		folder.AddFileByFullPath(file, null);
	}

	public const string MakefilesFolderName = "Makefiles";

	public override string ToString() => MakefilePath;
}
