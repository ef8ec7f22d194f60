using Microsoft.Win32;

/// <summary>
/// The host of the add-in as the rest of the package reaches it through ServiceLocator.Instance:
/// the global settings, the add-in controller and its IDE services, the debug events, the IDE
/// version and the diagnostic and licence-agreement switches kept in the installation settings.
/// p1, o_2 and s_2 are the older names of GetSettings, GetVisualStudioMajorVersion and
/// GetDebugEvents.
/// </summary>
internal abstract class AddInBase
{
	/// <summary>Registry value that turns on the diagnostic mode (extra logging and checks).</summary>
	internal const string DiagnosticModeValueName = "DiagnosticMode";

	public abstract VisualGDB.VisualGDBSettings GetSettings();

	/// <summary>The controller of the add-in, created on first use; null while it cannot be created.</summary>
	public abstract AddInController GetAddIn();

	/// <summary>The IDE-side services of the controller (panes, tool windows), or null.</summary>
	public abstract AdvancedControlHostProvider GetIdeServices();

	public abstract DebugEventsBase GetDebugEvents();

	/// <summary>The IDE-side services as the debugger's code reaches them (the session host), or null.</summary>
	public IGdbSessionHost GetDebugInterface()
	{
		return GetIdeServices() as IGdbSessionHost;
	}

	public abstract int GetVisualStudioMajorVersion();

	static readonly Telemetry.FeatureCounter _WatchEditTracker = new Telemetry.FeatureCounter("Watch value edit");

	/// <summary>Counts the values the user changed in the debugger's watch and locals windows.</summary>
	public Telemetry.FeatureCounter GetWatchEditTracker()
	{
		return _WatchEditTracker;
	}

	/// <summary>The connections to the build and target machines that project contexts of debug sessions use.</summary>
	public ConnectionFactory GetStatusTracker()
	{
		return HostHelpers.AppServices.HostConnectionFactory;
	}

	/// <summary>The package that registers and hosts the language services (C/C++, makefiles).</summary>
	public abstract VisualGDB.VSPackage.VisualGDBPackageCommon GetLanguageServicePackage();

	/// <summary>The package as the code that needs the C/C++ language service reaches it.</summary>
	public VisualGDB.VSPackage.VisualGDBPackageCommon GetLanguageServiceProvider()
	{
		return GetLanguageServicePackage();
	}

	public VisualGDB.VisualGDBSettings GetOptions()
	{
		return GetSettings();
	}

	public VisualGDB.VisualGDBSettings p1()
	{
		return GetSettings();
	}

	public int o_2()
	{
		return GetVisualStudioMajorVersion();
	}

	/// <summary>The listener of debug session events (the older name of GetDebugEvents).</summary>
	public DebugEventsBase s_2()
	{
		return GetDebugEvents();
	}

	/// <summary>True when the installation settings turn the diagnostic mode on (a DWORD of 1).</summary>
	public bool IsDiagnosticModeEnabled()
	{
		using (RegistryKey key = ServiceLocator.GetRegistryKeyForInstallationSettings(false))
			return key?.GetValue(DiagnosticModeValueName) is int value && value == 1;
	}

	public bool IsDiagnosticsEnabled()
	{
		return IsDiagnosticModeEnabled();
	}

	/// <summary>
	/// True until the user has accepted the licence agreement (see ErrorReporter2.CheckEulaInteractive).
	/// </summary>
	public bool ShouldCheckEula()
	{
		using (RegistryKey key = ServiceLocator.GetRegistryKeyForInstallationSettings(false))
			return !(key?.GetValue(ErrorReporter2.EulaAcceptedValueName) is int value && value == 1);
	}
}
