using System.IO;
using System.Linq;
using GalleRio;
using VisualGDB.Backend.ProjectLoadChecks;

/// <summary>
/// Load check of MSBuild projects: the linker script the configuration links with (the Ld
/// LinkerScript property, else $(DefaultLinkerScript); relative to the output directory) has to
/// exist, or the build fails at the link step; a missing one is reported when the project loads.
/// </summary>
internal class LinkerTool : IPathMapper2
{
	class MissingLinkerScriptRepair : IRepairable
	{
		readonly ProjectRepairPrompt prompt;
		public string Title => "Missing Linker Script";
		public ProjectRepairPrompt Prompt => prompt;

		public MissingLinkerScriptRepair(string path)
		{
			prompt = new ProjectRepairPrompt.Simple(ProjectRepairPromptIcon.Warning, "The linker script of this configuration (" + path + ") does not exist. Please select an existing linker script in the linker settings of the project.");
		}

		/// <summary>Only the user can pick another script, so the prompt is the whole repair.</summary>
		public void Repair(IDebugSessionCommands context, object property)
		{
		}
	}

	/// <summary>
	/// Gives build settings that carry an inline toolchain definition but no toolchain ID the ID
	/// the toolchain providers know that toolchain by (as the CMake projects do on load), so the
	/// property pages find the toolchain; settings with an ID, or without a toolchain, are left.
	/// </summary>
	public static void AssignInlineToolchainID(ProjectContext3 context, VisualGDB.Backend.Subsystems.BuildSubsystemSettingsWithToolchain settings)
	{
		if (context == null || settings?.Toolchain == null || settings.ToolchainID.ID != null)
			return;
		settings.ToolchainID = HostHelpers.BspManager.ToolchainProviders.GetKeyForInlineToolchain(context.DefaultRemoteHost, settings.Toolchain, context.ToolchainKind);
	}

	public JobState MapPath(IComponentHost context)
	{
		if (!HostHelpers.AppServices.AppSettings.Common.ProjectLoadChecks.CheckMSBuildToolchains)
			return JobState.Completed;

		var configuration = context.Owner;
		if (configuration?.NativeProject == null)
			return JobState.Completed;

		string configName = configuration.Kind.NameIncludingPlatform;
		IVCConfiguration cfg = configuration.NativeProject.Configurations.FirstOrDefault(o => o.NameIncludingPlatform == configName);
		if (cfg == null || cfg.IsMakefileConfiguration)
			return JobState.None;

		string script = cfg.GetCustomPropertyValue("Ld", "LinkerScript", true);
		if (string.IsNullOrEmpty(script))
			script = cfg.ExpandMacros("$(DefaultLinkerScript)");
		// Projects that link without a script (e.g. for Linux) have nothing to check.
		if (string.IsNullOrEmpty(script) || script.Contains("$("))
			return JobState.None;
		if (!Path.IsPathRooted(script) && !string.IsNullOrEmpty(configuration.OutputPath))
			script = Path.Combine(Path.GetDirectoryName(configuration.OutputPath), script);

		if (!File.Exists(script))
			context.Initialize(script, ErrorCode2.Value5, new MissingLinkerScriptRepair(script), ToggleState3.Off);
		return JobState.None;
	}
}
