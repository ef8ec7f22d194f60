using System.Diagnostics;

/// <summary>
/// Opens the help page of a topic in the default browser.
/// </summary>
public static class HelpLauncher
{
	public enum HelpTopic
	{
		ArduinoIntegration,
		BuildingCMakeForStepping,
		CMake2,
		DebuggingTimingTip,
		DirectSSHSetup,
		EnvironmentMismatch,
		Import3rdPartyProjectsHowTo,
		ImportToolchain,
		KB_NeedsProxy,
		LinkerErrors,
		MSBuildVsCMake,
		Overview,
		PathMapping,
		PathRepairWizard,
		PythonPackages,
		QemuAcceleration,
		ShowHardwareRegisters,
		SimulationDevices,
		SymbolLoadingSettings,
		UWPLinuxProfilingSessionWindowSeparateCallersHelp,
		UsingVisualGDB,
		VGDB_REFSCRIPT_README,
		VMDebugging,
		MEFCacheResetHelp,
		MissingVCPPTools,
		QuickDebug,
		VMWareHelp,
		MbedToolchainHelp,
	}

	const string HelpRoot = "http://help.example/support/";

	/// <summary>The page of a topic: the help root plus the topic's name in lower case.</summary>
	public static string GetHelpUrl(HelpTopic topic) => HelpRoot + topic.ToString().ToLowerInvariant();

	public static void OpenHelp(HelpTopic topic)
	{
		Process.Start(new ProcessStartInfo(GetHelpUrl(topic)) { UseShellExecute = true });
	}
}
