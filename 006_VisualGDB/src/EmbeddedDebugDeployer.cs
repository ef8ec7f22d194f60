using System;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.Settings;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDBProjectHelpers;

/// <summary>
/// Debug subsystem of embedded projects: a session runs the debug method that the settings
/// select for the project's device (its gdb stub, then gdb connected to it) through
/// EspIdfDebugSettings. It has no source mapping or settings page of its own.
/// </summary>
internal class EmbeddedDebugDeployer : DebugSubsystem, IProjectDeployer, IResourceHolder, IDisposable
{
	readonly EmbeddedDebugSubsystemSettings _Settings;

	public EmbeddedDebugDeployer(EmbeddedDebugSubsystemSettings settings) : base(settings)
	{
		_Settings = settings;
	}

	public ISessionController CreateDebugSession(ProjectContext4 context, GDBSessionLaunchOptions options)
	{
		// Shows an error and cancels when the feature is not enabled, before the usage counter is
		// incremented.
		if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Reader, false))
		{
			MessageDialogs.ShowError("Your edition of VisualGDB does not support embedded projects.");
			throw new OperationCanceledException();
		}

		VisualKernelConstants.IncrementUsageCounter("dbgEmbedded");
		return CreateController(context);
	}

	/// <summary>
	/// The session controller for the project's device (the MCU that its project subsystem
	/// configures), with the BSP's variables and the debug method that the settings select.
	/// </summary>
	internal EspIdfDebugSettings CreateController(ProjectContext4 context)
	{
		var bspContext = context.GetBackendAs<IBspBuildContext>();
		if (bspContext == null)
			throw new Exception("Embedded debugging needs an embedded project: the project subsystem names no device");
		var mcu = bspContext.GetConfiguredMcu(context);
		if (mcu == null)
			throw new Exception("The project names no device to debug");
		var method = new DebugSubsystemHandle().TryGetActiveDebugMethod(context, mcu);
		if (method == null)
			throw new Exception($"The debug method '{_Settings.DebugMethod.ID}' is not available for {mcu.ExpandedMCU?.ID}. Select a debug method in the project's debug settings.");

		var variables = mcu.BuildSystemDictionary(HostHelpers.BspManager.Directories);
		return new EspIdfDebugSettings(context, _Settings, _Settings, mcu, variables, method, SemihostingMode.Auto, null, null);
	}

	public SourcePathMapper CreateSourceMapper(VariableManager variables) => null;

	public void MapSourceDirectory(SourceDirMapping mapping)
	{
	}

	public ProjectSettingsContext CreateSettingsPage(ProjectContext3 project, IBuildContext2 buildContext, IToolchainConfigurator configurator, object state) => null;

	public string InfoText => null;

	public string ExtraInfo => null;

	public void Apply(IDataSink sink)
	{
		SubsystemRegistrar.RegisterGdbPages(sink);
		sink.Add(new EmbeddedTracingPropertyPage.Stub());
		sink.Add(new DynamicAnalysisSettingsPageController.Stub());
	}

	public void Dispose()
	{
	}
}
