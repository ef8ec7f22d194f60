/*
 * Registers the Arduino project subsystem under an id equal to the XmlType of
 * ArduinoProjectSubsystemSettings. It creates one ArduinoProjectSubsystem session per project and
 * deployment stage, supplies a single ArduinoPageProvider settings page and declines remote
 * builds.
 */
using System;
using VisualGDB;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;

class ArduinoExternalProjectSubsystemFactory : IBackendFactory, IValueConverter2, IProjectSettingsProvider
{
    public const string SubsystemId = "com.visualgdb.project.external.arduino";

    public string Name
    {
        get { return SubsystemId; }
    }

    public Type[] SupportedTypes
    {
        get { return new[] { typeof(ArduinoProjectSubsystemSettings) }; }
    }

    public Type TargetType
    {
        get { return null; }
    }

    public object Convert(object settings)
    {
        // Ignores the incoming settings and returns a fresh default settings object.
        return new ArduinoProjectSubsystemSettings();
    }

    public IRemoteSession CreateSession(ProjectInfo2 project, DeploymentStage stage)
    {
        return new ArduinoProjectSubsystem(project, stage);
    }

    public IPathMapper2[] GetSettings(VisualGDBProjectSettings2 settings)
    {
        return new IPathMapper2[] { new ArduinoPageProvider() };
    }

    public bool CanHandleRemoteBuilds(object currentSettings)
    {
        return false;
    }
}
