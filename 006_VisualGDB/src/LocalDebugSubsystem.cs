/*
 * Provides the debug subsystem for local projects. It keeps its settings and registers the GDB
 * property pages plus a direct-debug page stub into a sink. When a session is requested it checks
 * an edition feature gate first, shows an error and cancels if the gate is closed, and otherwise
 * counts the usage and returns a base debug session built from the stored settings. Source
 * mapping, the settings page and the info texts return null or do nothing.
 */
using System;
using VisualGDBExtensibility;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF.Property_pages.Debug;
using VisualGDB.Backend.Subsystems.Debugging;

class LocalDebugSubsystem : DebugSubsystem, IProjectDeployer, IResourceHolder, IDisposable
{
    LocalDebugSubsystemSettings _Settings;
    public void MapSourceDirectory(SourceDirMapping mapping)
    {
    }

    public LocalDebugSubsystem(ProjectInfo2 project, LocalDebugSubsystemSettings settings, IRemoteSession session, IBuildStepHost buildHost) : base(settings)
    {
        _Settings = settings;
    }

    public void Dispose()
    {
    }

    public SourcePathMapper CreateSourceMapper(VariableManager variables)
    {
        return null;
    }

    public ISessionController CreateDebugSession(ProjectContext4 session, GDBSessionLaunchOptions launchOptions)
    {
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.None, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Windows projects.");
            // OperationCanceledException aborts the launch after the dialog has already told the
            // user why.
            throw new OperationCanceledException();
        }

        VisualKernelConstants.IncrementUsageCounter("dbgLocal");
        return new DebugSubsystemBase(session, _Settings, launchOptions);
    }

    public string InfoText => null;

    public string ExtraInfo => null;

    public void Apply(IDataSink sink)
    {
        SubsystemRegistrar.RegisterGdbPages(sink);
        sink.Add(new DirectDebugPropertyPage.Stub());
    }

    public ProjectSettingsContext CreateSettingsPage(ProjectContext3 project, IBuildContext2 buildContext, IToolchainConfigurator toolchain, object element)
    {
        return null;
    }
}
