/*
 * Generates the configuration makefile for an embedded MCU project, then registers it with the
 * project. It writes tool flags, optional compiler info, the MCU's generated makefile as an
 * additional make file, and 0/1 switches for bin and Intel HEX output. It returns embedded build
 * settings that carry the configuration name, makefile path and make command template. The reader
 * subclass sources its settings clones from the embedded settings object it was given.
 */
using System.IO;
using BSPEngine;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.Make;

internal class EmbeddedMakeFileWriter : MakeProject
{
	private LoadedBSP.ConfiguredMCU MCU;
	private bool GenerateBinFile;
	private bool GenerateIHexFile;
	private bool UseMultiThreadedBuild;

	public EmbeddedMakeFileWriter(string projectDirectory, string relativeMakefilePath, LoadedBSP.ConfiguredMCU mcu, bool generateBinFile, bool generateIHexFile, bool useMultiThreadedBuild)
		: base(projectDirectory, relativeMakefilePath)
	{
		MCU = mcu;
		GenerateBinFile = generateBinFile;
		GenerateIHexFile = generateIHexFile;
		UseMultiThreadedBuild = useMultiThreadedBuild;
	}

	public override BuildSubsystemSettingsBase CreateSubsystemSettings(IProjectEditContext editContext, IMakeConfiguration configuration, bool isNewProject, ManagedToolchain toolchain, ToolFlags flags, ProbeBase.CompilerFlagsInfo flagsInfo, ToolchainType toolchainType, IFileTransferSettings transferSettings, BuildProjectContext buildContext, TestFrameworkInfo testFramework, RemoteHostSettings hostSettings)
	{
		string configurationFile, configurationName;
		// The writer is disposed before AddFileToProject runs, so the file is complete when it is
		// added.
		using (StreamWriter writer = CreateConfigurationFile(configuration, out configurationFile, out configurationName))
		{
			flags.WriteToMakeFile(writer, false);
			if (flagsInfo != null)
				flagsInfo.WriteToMakeFile(writer);

			writer.WriteLine("");
			writer.WriteLine("ADDITIONAL_MAKE_FILES := " + MCU.GeneratedMakFileName);
			if (GenerateBinFile)
				writer.WriteLine("GENERATE_BIN_FILE := 1");
			else
				writer.WriteLine("GENERATE_BIN_FILE := 0");

			if (GenerateIHexFile)
				writer.WriteLine("GENERATE_IHEX_FILE := 1");
			else
				writer.WriteLine("GENERATE_IHEX_FILE := 0");
		}

		AddFileToProject(editContext, configurationFile);
		// The BSP's IntelliSense setup file is added at most once, and only when a build context
		// exists.
		if (buildContext != null && !string.IsNullOrEmpty(MCU.BSP.BSP.IntelliSenseSetupFile))
		{
			string setupFile = Path.Combine(MCU.BSP.Directory, MCU.BSP.BSP.IntelliSenseSetupFile);
			if (!buildContext.AdditionalFiles.Contains(setupFile))
				buildContext.AdditionalFiles.Add(setupFile);
		}

		CommandLineAction makeTemplate = toolchain.ComputedToolchain.GenerateMakeTemplate();
		// The multi-threaded option passes a variable reference as the make argument text rather
		// than a resolved value.
		return new EmbeddedBuildSubsystemSettings
		{
			MakeConfigurationName = configurationName,
			MakeFilePathRelativeToSourceDir = RelativeMakefilePath,
			MakeCommandTemplate = makeTemplate,
			AdditionalMakeArguments = UseMultiThreadedBuild ? "$(LocalMultiThreadedBuildFlags)" : null
		};
	}
}

internal class EmbeddedMakeSettingsWrapper : MakeConfigurationReader
{
	private EmbeddedBuildSubsystemSettings Settings;

	public EmbeddedMakeSettingsWrapper(EmbeddedMakeFileWriter writer, EmbeddedBuildSubsystemSettings settings, string configurationName)
		: base(writer, settings, configurationName)
	{
		Settings = settings;
	}

	/// <summary>
	/// Clones come from the embedded settings object given to the constructor rather than from the
	/// base class.
	/// </summary>
	protected override MakeBuildSubsystemSettings CloneMakeSettings()
	{
		return Settings.Clone();
	}
}
