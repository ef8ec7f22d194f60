using GalleRio;
using VisualGDB;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Toolchains;
using VisualGDBProjectHelpers;

/// <summary>
/// What the "New Windows Configuration" wizard collects page by page: the summary page's choices
/// (name, debug or release, project type), the toolchain with its test result and transfer
/// settings, and the project's folder. It turns them into the settings file of the new
/// configuration.
/// </summary>
internal class ConfigurationResult
{
	/// <summary>The summary page's choices: name, debug or release, and the project type or the existing build subsystem.</summary>
	public VisualGDB.WPF.Wizards.Common.NewConfigurationSummary Summary;
	public ManagedToolchain ToolchainInfo;
	public ToolchainTester2.ToolchainTestOutcome ToolchainTestResult;
	public IFileTransferSettings BuildSubsystemSettings;
	public string ProjectDirectory;

	/// <summary>
	/// The settings of a new Windows configuration: the build subsystem settings made for it, the
	/// selected toolchain's source path style and a local debugger that starts the built target.
	/// </summary>
	public VisualGDBProjectSettings2 CreateNewProjectSettingsStorage(IMakeConfiguration configuration, string configurationName, BuildSubsystemSettingsBase buildSettings)
	{
		ToolchainDefinition toolchain = ToolchainInfo.ComputedToolchain;
		WindowsProjectSubsystemSettings projectSettings = new WindowsProjectSubsystemSettings();
		// As in the new-project wizard, Cygwin toolchains that report Unix-style paths get
		// /cygdrive-style mapping for the source directories.
		if (toolchain.SourceDirMapping.PathStyle == GDBPathStyle.CygwinUnixSlash)
			projectSettings.CustomSourceDirectories.PathStyle = GDBPathStyle.CygwinCygdrive;

		LocalDebugSubsystemSettings debugSettings = new LocalDebugSubsystemSettings
		{
			GenerateCtrlBreakInsteadOfCtrlC = toolchain.RequireCtrlBreak,
			LaunchGDBSettings = toolchain.BuildGDBLaunchSettings("$(TargetPath)", null, null)
		};

		return new VisualGDBProjectSettings2
		{
			ConfigurationName = configurationName ?? configuration?.Name,
			Project = projectSettings,
			Build = buildSettings,
			Debug = debugSettings
		};
	}
}
