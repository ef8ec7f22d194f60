/*
 * Detects STM8 configurations using the cxstm8 toolchain subtype whose BSP device files are out of
 * date with the compiler, and offers to regenerate them. Freshness is tracked by a stamp file in
 * the BSP Devices folder holding the compiler path and its last write time; MapPath registers a
 * repair when that stamp is missing or differs, and Regenerate rewrites the device files and then
 * the stamp.
 */
using System;
using System.IO;
using System.Linq;
using GalleRio;
using VisualGDB.Backend.ProjectLoadChecks;

internal class Stm8BspCheck : IPathMapper2
{
	class Stm8BspRepair : IRepairable
	{
		readonly ProjectRepairPrompt prompt;
		/// <summary>
		/// Location, DefinitionsFile and ProfilePath hold the expanded toolchain directory,
		/// compiler binary name and BSP root, in that order.
		/// </summary>
		string Location, DefinitionsFile, ProfilePath;
		public string Title => "Incomplete STM8 BSP";
		public ProjectRepairPrompt Prompt => prompt;

		public Stm8BspRepair(string location, string definitionsFile, string profilePath)
		{
			prompt = new ProjectRepairPrompt.Alternative(ProjectRepairPromptIcon.Build,
					"Targeting STM8 devices requires importing linker scripts and vector files from the CXSTM8 compiler.",
					"Import", "Ignore");
			Location = location;
			DefinitionsFile = definitionsFile;
			ProfilePath = profilePath;
		}

		public void Repair(IDebugSessionCommands context, object property)
		{
			PromptAnswer choice = property as PromptAnswer;
			if (choice != null)
				if (!choice.IsChosen)
					return;
			Regenerate(Location, DefinitionsFile, ProfilePath);
		}
	}

	private struct Stm8Paths
	{
		public string ToolchainDir;
		public string BspRoot;
	}

	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.ProjectLoadChecks.CheckMSBuildToolchains)
			return JobState.Completed;

		var configuration = context.Owner;
		if (configuration == null)
			return JobState.Completed;

		string configName = configuration.Kind.NameIncludingPlatform;
		IVCConfiguration cfg = configuration.NativeProject.Configurations.FirstOrDefault(o => o.NameIncludingPlatform == configName);
		if (cfg != null)
		{
			var macros = (cfg.ExpandMacros("$(GNUToolchainSubtype)|$(ToolchainDir)|$(GCCBinaryName)|$(BSP_ID)|$(BSP_ROOT)") ?? "").Split('|');
			// Macro indexes follow the expansion order: 0 is the subtype, 1 the toolchain
			// directory, 2 the compiler binary name and 4 the BSP root.
			if (macros.Length == 5 && macros[0] == "cxstm8" && NeedsRegeneration(macros[1], macros[2], macros[4]))
			{
				var paths = new Stm8Paths { ToolchainDir = macros[1], BspRoot = macros[4] };
				context.Initialize(paths, ErrorCode2.Value8, new Stm8BspRepair(macros[1], macros[2], macros[4]), ToggleState3.On);
			}
		}
		return JobState.None;
	}

	/// <summary>
	/// Returns false, meaning nothing to do, when either directory is null, the BSP has no BSP.xml,
	/// or the compiler file does not exist.
	/// </summary>
	public static bool NeedsRegeneration(string toolchainDir, string binaryName, string bspRoot)
	{
		if (toolchainDir == null || bspRoot == null)
			return false;
		if (!Directory.Exists(bspRoot) || !File.Exists(Path.Combine(bspRoot, "BSP.xml")))
			return false;

		string compiler = Path.Combine(toolchainDir, binaryName);
		if (!File.Exists(compiler))
			return false;

		string stampFile = Path.Combine(bspRoot, "Devices\\STM8DeviceDefinitions.txt");
		// The stamp is the compiler path and its write time as a UTC file time joined by '|', so
		// replacing or updating the compiler makes it differ.
		string stamp = string.Format("{0}|{1}", compiler, File.GetLastWriteTime(compiler).ToFileTimeUtc());
		return !File.Exists(stampFile) || File.ReadAllText(stampFile) != stamp;
	}

	public static void Regenerate(string toolchainDir, string binaryName, string bspRoot)
	{
		// Rechecking here makes a repeated repair do nothing once the stamp has been written.
		if (!NeedsRegeneration(toolchainDir, binaryName, bspRoot))
			return;

		string devicesDir = Path.Combine(bspRoot, "Devices");
		foreach (BSPEngine.CXSTM8MCU mcu in BSPEngine.CXSTM8DefinitionParser.ParseMCUs(toolchainDir, Logger.Default.Trace))
			mcu.GenerateScriptsAndVectors(devicesDir);

		string compiler = Path.Combine(toolchainDir, binaryName);
		string stampFile = Path.Combine(bspRoot, "Devices\\STM8DeviceDefinitions.txt");
		// The stamp is written last, after scripts and vectors are generated for every parsed MCU.
		File.WriteAllText(stampFile, string.Format("{0}|{1}", compiler, File.GetLastWriteTime(compiler).ToFileTimeUtc()));
	}
}
