using GalleRio;
using System;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Backend.Subsystems.Build
{
    [XmlType("com.visualgdb.build.dummy")]
    public class DummyBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        public string MainBuildDirectory;
        public string AbsoluteTargetPath;
    }
}

/// <summary>
/// Hands out the dummy build back end for projects whose settings are DummyBuildSubsystemSettings;
/// any other settings type is rejected in Resolve.
/// </summary>
class DummyBuildSubsystemDescriptor : IRequestHandler, IValueConverter2
{
    public const string DummySubsystemId = "com.visualgdb.build.dummy";

    public IBuildStepHost Resolve(ProjectInfo2 context, IRemoteSession session)
    {
        DummyBuildSubsystemSettings settings = context.ProjectConfiguration.Build as DummyBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(DummyBuildSubsystemSettings).Name);

        return new DummyBuildSubsystem(context, settings, session);
    }

    public string Name => DummySubsystemId;

    public Type[] SupportedTypes => new Type[] { typeof(DummyBuildSubsystemSettings) };

    public Type TargetType => null;
    /// <summary>
    /// The incoming settings are ignored, so a conversion always yields fresh default settings with
    /// no directories or target path.
    /// </summary>
    public object Convert(object settings)
    {
        return new DummyBuildSubsystemSettings();
    }
}

/// <summary>
/// Build runner that never does any work: it always reports ready, always continues and never asks
/// for a rebuild.
/// </summary>
class DummyBuildSession : BuildInstanceBase, BuildRunner, IDisposable
{
    DummyBuildSubsystemSettings BuildSettings;

    public DummyBuildSession(ProjectContext4 context, DummyBuildSubsystemSettings settings)
        : base(context)
    {
        BuildSettings = settings;
    }

    public bool Build(bool forceRebuild, EventWaitHandle stopEvent)
    {
        return true;
    }

    public bool Clean(EventWaitHandle stopEvent)
    {
        return true;
    }

    public void Dispose()
    {
    }

    public bool RequiresRebuild => false;

    public IMakeFileUpdater GetMakeFileUpdater(string makeFile)
    {
        // Null means no makefile updater is offered, so makefiles are left untouched.
        return null;
    }
}

/// <summary>
/// The build back end of projects that are not built by VisualGDB (e.g. debugging a program that
/// is built elsewhere): building and cleaning do nothing, the build output is the target path given
/// in the settings, and the build directory is the one the settings name.
/// </summary>
class DummyBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable
{
    readonly ProjectInfo2 _Context;
    readonly DummyBuildSubsystemSettings _Settings;
    readonly IRemoteSession _Session;

    public DummyBuildSubsystem(ProjectInfo2 context, DummyBuildSubsystemSettings settings, IRemoteSession session)
    {
        _Context = context;
        _Settings = settings;
        _Session = session;
    }

    public bool IsEnabled => true;

    /// <summary>
    /// The build directory from the settings; $(SourceDir) when none is given.
    /// </summary>
    public string OutputDirectory => string.IsNullOrEmpty(_Settings.MainBuildDirectory) ? "$(SourceDir)" : _Settings.MainBuildDirectory;

    /// <summary>
    /// Nothing is built, so the output is the target named in the settings.
    /// </summary>
    public string ComputeCommand(IRemoteSession session, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
    {
        return _Settings.AbsoluteTargetPath;
    }

    public BSPEngine.ToolchainKey ToolchainKey => _Settings.ToolchainID;

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        return new DummyBuildSession(context, _Settings);
    }

    /// <summary>
    /// There is no build step to configure.
    /// </summary>
    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
    {
        return null;
    }

    public void Prepare(VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped)
    {
        skipped = false;
    }

    /// <summary>
    /// A build directory given in the settings is where the build runs.
    /// </summary>
    public void Register(BuildDirectoryOption option)
    {
        if (!string.IsNullOrEmpty(_Settings.MainBuildDirectory))
            option.SetDirectoryOverride(_Settings.MainBuildDirectory, false);
    }

    public void Finish(IBuildMessageSource messages, ProjectContext4 context)
    {
    }

    /// <summary>
    /// A build that does nothing has no settings pages.
    /// </summary>
    public void Apply(IDataSink sink)
    {
    }

    public void Dispose()
    {
    }
}
