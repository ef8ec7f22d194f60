using GalleRio;
using System;
using System.Threading;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBExtensibility;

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

    public bool ShouldContinue(bool forceRebuild, EventWaitHandle stopEvent)
    {
        return true;
    }

    public bool IsReady(EventWaitHandle stopEvent)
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
