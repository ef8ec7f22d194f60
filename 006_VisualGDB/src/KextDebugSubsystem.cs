/*
 * Stores the KEXT debug settings and remote session it is given, and uses them to create a
 * KextDebugSession when a debug session is requested, after checking a feature flag and
 * incrementing a usage counter. InfoText reports the target KEXT location from the settings. Apply
 * registers GDB pages into the sink it receives. The source-mapping, settings-page and dispose
 * members return null or do nothing.
 */
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDBProjectHelpers;

internal class KextDebugSubsystem : IProjectDeployer, IResourceHolder, System.IDisposable
{
    public void Dispose()
    {}

    public void MapSourceDirectory(SourceDirMapping sourceDirMapping)
    {}

    public SourcePathMapper CreateSourceMapper(VariableManager variables)
    {
        return null;
    }

    KEXTDebugSubsystemSettings _Settings;
    IRemoteSession _Toolchain;

    public KextDebugSubsystem(ProjectInfo2 lo, KEXTDebugSubsystemSettings settings, IRemoteSession toolchain, IBuildStepHost environment)
    {
        _Settings = settings;
        _Toolchain = toolchain;
    }

    public ISessionController CreateDebugSession(ProjectContext4 chain, VisualGDB.GDBSessionLaunchOptions launchOptions)
    {
        // When the feature flag is off, an error dialog is shown and OperationCanceledException is
        // thrown, so no session object reaches the caller.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Writer, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Linux projects.", new object[0]);
            throw new System.OperationCanceledException();
        }

        VisualKernelConstants.IncrementUsageCounter("dbgRemote");
        return new KextDebugSession(chain, _Settings, launchOptions, _Toolchain);
    }

    public string InfoText
    {
        get { return _Settings.TargetKEXTLocation; }
    }

    public string ExtraInfo
    {
        get { return null; }
    }

    public ProjectSettingsContext CreateSettingsPage(ProjectContext3 context, IBuildContext2 buildContext, IToolchainConfigurator configurator, object state)
    {
        return null;
    }

    public void Apply(IDataSink sink)
    {
        SubsystemRegistrar.RegisterGdbPages(sink);
    }
}
