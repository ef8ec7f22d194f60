/*
 * Acts as the build subsystem for a quick debug configuration that only names a kernel version. It
 * builds nothing and answers release and source questions by looking that version up in a
 * KernelReleaseStore. Most build hooks return null, empty values or fixed paths. Asking for a
 * build command throws NotSupportedException.
 */
using BSPEngine;
using System;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core.Packaging;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB.Utils;

internal class QuickDebugKernelBuildSubsystem : EmbeddedReleaseInfo, IStepHost, IBuildStepHost, IResourceHolder, IDisposable
{
    private KernelProjectConfig config;

    public string ResolveStep(ProjectContext4 context, bool flag, out string error)
    {
        error = null;
        return null;
    }

    public QuickDebugKernelBuildSubsystem(KernelProjectConfig config)
    {
        this.config = config;
    }

    /// <summary>
    /// The embedded distribution that the bound kernel release came with, from the local release
    /// store; null when the release is not there or names none.
    /// </summary>
    public string EmbeddedDistroId
    {
        get
        {
            try
            {
                // Uses a short-lived store of its own on a new TargetController rather than a
                // caller's store; any exception during the lookup also yields null.
                using (var store = new KernelReleaseStore(TargetController.Create()))
                    return store.FindRelease(this.config.Settings.KernelVersion, false)?.RelatedEmbeddedDistroID;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The result may be null, and KernelBuildInfo.CreateDebugSession then falls back to the module
    /// file for the platform.
    /// </summary>
    public KernelRelease GetKernelRelease(KernelReleaseStore store, ProjectContext4 context, string gdbCommand)
    {
        return store.FindRelease(this.config.Settings.KernelVersion, true);
    }

    public string FormattedKernelVersion
    {
        get { return LinuxKernelModuleBuilder.GetKernelBuildPath(this.config.Settings.KernelVersion); }
    }

    /// <summary>
    /// ConnectionInfo carries the source locations. Host holds the build source directory, UserName
    /// the local source directory, UseTls whether releases are packed, and Port the packed release
    /// path, set only in packed mode. KernelBuildInfo.CreateSourceMapper reads the fields back in
    /// these roles. A missing release throws KernelReleaseNotFoundException instead of returning
    /// null.
    /// </summary>
    public ConnectionInfo GetKernelSourceInfo(KernelReleaseStore store)
    {
        var release = store.FindRelease(this.config.Settings.KernelVersion, false);
        if (release == null)
            throw new KernelReleaseNotFoundException();
        ConnectionInfo info = new ConnectionInfo() { Host = release.BuildSourceDirectory, UserName = release.LocalSourceDirectory, UseTls = store.UsesPackedReleases };
        if (store.UsesPackedReleases)
            info.Port = KernelBinaryInspector.GetPackedReleasePath(release);
        return info;
    }

    public LinuxKernelCrossCompilationSettings CrossCompilation
    {
        get { return this.config.Settings.CrossCompilationSettings; }
    }

    public bool IsEnabled
    {
        get { return true; }
    }

    public string OutputDirectory
    {
        get { return "/"; }
    }

    public string ComputeCommand(IRemoteSession session, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding info)
    {
        return "/tmp";
    }

    public BSPEngine.ToolchainKey ToolchainKey
    {
        get { return new BSPEngine.ToolchainKey(); }
    }

    public string OutputDirectory4
    {
        get { return null; }
    }

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        return null;
    }

    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object data)
    {
        return null;
    }

    public void Register(BuildDirectoryOption option)
    {
        option.SetDirectoryOverride("$(BuildDir)", false);
    }

    public void Finish(IBuildMessageSource messages, ProjectContext4 context)
    {
    }

    public void Prepare(VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding info, ref string command, out bool handled)
    {
        handled = false;
    }

    public void Apply(IDataSink sink)
    {
    }

    public void Dispose()
    {
    }

    public ZalmeZa.Commands.CommandLineAction CreateBuildCommand(KernelBuildCommandArguments context)
    {
        throw new NotSupportedException("Quick Debug Configurations do not support building");
    }
}
