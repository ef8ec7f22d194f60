/*
 * Implements the Windows project subsystem as a session with no remote host and no connection.
 * Deploy, Sync and Connect do nothing, and Connect reports that no framework build is needed.
 * Resolve checks a feature flag and returns a source transfer that does nothing. Build registers a
 * Windows build target whose default settings come from the toolchain key. Query returns a build
 * processor that obtains GCC specs through GetToolchainInfo, either by parsing specs for one
 * language or by running the full toolchain probe.
 */
using BSPEngine;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Common_GUI.WPF.Property_pages.Project;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend;

class WindowsProjectSubsystem : IRemoteSession, IResourceHolder, IDisposable
{
    WindowsProjectSubsystemSettings _Settings;
    VisualGDB.VisualGDBProjectSettings2 _AddinSettings;

    public bool IsDisposed
    {
        get { return false; }
    }

    public WindowsProjectSubsystem(ProjectInfo2 lo, WindowsProjectSubsystemSettings settings)
    {
        _Settings = settings;
        _AddinSettings = lo.ProjectSettings2;
    }

    /// <summary>
    /// Reports the configured main source directory, which defaults to "$(ProjectDir)", as the
    /// project name.
    /// </summary>
    public string ProjectName { get { return _Settings.MainSourceDirectory; } }

    public string ProjectPath => null;

    public void Dispose()
    {
    }

    public RemoteHostSettings HostSettings => null;

    public RemoteHostSettings ActiveHostSettings => null;

    public ComponentBase Resolve(ProjectContext4 project)
    {
        // When the flag is disabled, an error dialog is shown and the caller is cancelled with
        // OperationCanceledException instead of receiving a transfer component.
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.None, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support Windows projects.", new object[0]);
            throw new System.OperationCanceledException();
        }

        return new NoOpSourceTransfer();
    }

    public void Deploy(RemoteHostSettings hostSettings, VariableManager variables, SourceDirMapping overrides, VisualGDBPropertySheet[] affectedSheets)
    {
    }

    public void Sync(TestFrameworkInfo testFramework, SourceDirMapping overrides)
    {
    }

    public void Connect(VariableManager variables, bool interactive, out bool requiresFrameworkBuild)
    {
        requiresFrameworkBuild = false;
    }

    public void Apply(IDataSink sink)
    {
        SubsystemRegistrar.RegisterPathMapping(sink);
        sink.Add(new WindowsProjectPropertyPage.Stub());
    }

    /// <summary>
    /// When Cache is not Auto, the full probe is skipped. Specs are parsed for "c++" when Cache is
    /// CPlusPlus and for "c" otherwise. The tester is disposed on both paths.
    /// </summary>
    internal static ToolchainTester2.ToolchainTestOutcome GetToolchainInfo(ToolchainContext context)
    {
        using (ToolchainTester2 tester = new ToolchainTester2(context.ManagedToolchain, context.ToolFlags, context.ProjectPath, context.Location, context.Options))
        {
            if (context.Cache != UpdateChannel.Auto)
                return new ToolchainTester2.ToolchainTestOutcome { Specs = tester.ParseSpecs(context.Cache == UpdateChannel.CPlusPlus ? "c++" : "c") };

            return ProbeBase.RunProbe<ToolchainTester2.ToolchainTestOutcome>(tester.TestToolchain, ToolchainTester2.StepNames);
        }
    }

    public void Build(ProjectContext4 project, ProjectContext3.IToolchainRegistrar registrar, ManagedToolchain toolchain)
    {
        // The target carries no remote host. A null toolchain falls back to the default key, so
        // registration still happens.
        var target = new BuildTarget(ToolchainType.Windows, (RemoteHostSettings)null);
        ToolchainKey key = toolchain == null ? default(ToolchainKey) : toolchain.Key;
        registrar.Register(target, DefaultSettings.FromKey(key));
    }

    public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 project)
    {
        return new ISettingsResolver[] { new LinuxToolDescriptor(), new WindowsConfigurationFactory() };
    }

    public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 project)
    {
        return new IProjectTargetResolver[] { new MakeProject.InstallGdbServerAction(), new ProjectFileContext.QMakeProjectFactory(), new CMakeProjectBuilder.CMakeProjectFactory() };
    }

    public bool IsConnected { get { return false; } }

    public IBuildContext2 Query(ProjectContext4 project, object state)
    {
        return new WindowsProjectBuildProcessor();
    }

    public bool IsBusy { get { return false; } }
}

/// <summary>
/// Reports success with no extra sync steps, so Windows builds go ahead without copying files.
/// Cleanup and path remapping leave everything unchanged.
/// </summary>
class NoOpSourceTransfer : ComponentBase, IDisposable
{
    public bool TransferSources(bool isFinalAttempt, out bool hasNotedAdditionalSyncSteps)
    {
        hasNotedAdditionalSyncSteps = false;
        return true;
    }

    public void Dispose()
    {
    }

    public void CleanUp()
    {
    }

    public void RemapRemotePath(string sourceDir, ref string path)
    {
    }
}

/// <summary>
/// Holds no state: GetState returns null, SetState ignores its input, and exporting a template
/// throws NotImplementedException.
/// </summary>
class WindowsProjectBuildProcessor : IBuildContext2, IStateHolder, IDisposable
{
    public RawGCCSpecs GetRawGccSpecs(ToolchainContext context)
    {
        return WindowsProjectSubsystem.GetToolchainInfo(context).Specs;
    }

    public object GetState()
    {
        return null;
    }

    public void SetState(IBuildContext context, object state)
    {
    }

    public void Dispose()
    {
    }

    public UserProjectTemplate ExportTemplate(FileFilterSet filters, IToolchainConfigurator configurator, ProjectSettingsContext settings)
    {
        throw new NotImplementedException("Windows projects cannot be exported to templates");
    }
}
