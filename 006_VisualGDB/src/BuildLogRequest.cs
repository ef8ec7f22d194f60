using System;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// What a build log sink is opened for: the kind of operation, the project and the log settings
/// the project chose. It is also sent to the host process to open an advanced output channel.
/// </summary>
[Serializable]
public struct BuildLogRequest
{
    /// <summary>
    /// The log mode set by the project; null leaves the choice to the global settings.
    /// </summary>
    public ProjectBuildLogMode? LogMode;
    public string ProjectFile;
    public AdvancedBuildLogSinkRequestType RequestType;
    /// <summary>
    /// File of build message patterns, relative to the project directory.
    /// </summary>
    public string MessageTemplateFile;
    public AccessFlags2 Flags;

    public BuildLogRequest(AdvancedBuildLogSinkRequestType requestType, VisualGDBProjectSettings2 settings, string projectFile)
    {
        RequestType = requestType;
        ProjectFile = projectFile;
        LogMode = settings?.Build?.BuildLogMode;
        MessageTemplateFile = settings?.BuildMessageTemplateFile;
        Flags = AccessFlags2.None;
    }
}
