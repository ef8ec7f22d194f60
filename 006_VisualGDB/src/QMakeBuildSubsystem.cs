/*
 * Turns a project's QMake build settings into a build step host, and writes the starting .pro file
 * for new projects. Resolve requires the project's Build configuration to be a
 * QMakeBuildSubsystemSettings; it then wraps the project, those settings and the session in a
 * QMakeBuildSubsystem2. CreateProject delegates to WriteProFile, which expands the "qmake.pro"
 * template into the project directory and registers the result with the edit context. Convert
 * ignores its input and hands back default settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GalleRio;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;

internal class QMakeBuildSubsystem : IRequestHandler, IValueConverter2
{
    public const string SubsystemId = "com.visualgdb.build.qmake";

    public const string TargetTypeApp = "APP";
    public const string TargetTypeStatic = "STATIC";
    public const string TargetTypeShared = "SHARED";

    public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession session)
    {
        // The "as" cast yields null both for another settings type and for a missing Build object,
        // and both cases end in the exception below.
        QMakeBuildSubsystemSettings settings = project.ProjectConfiguration.Build as QMakeBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(QMakeBuildSubsystemSettings).Name);
        return new QMakeBuildSubsystem2(project, settings, session);
    }

    public string Name
    {
        get { return SubsystemId; }
    }

    public Type[] SupportedTypes
    {
        get { return new Type[] { typeof(QMakeBuildSubsystemSettings) }; }
    }

    public Type TargetType
    {
        get { return null; }
    }

    public object Convert(object value)
    {
        // The incoming value is discarded, so the result always carries the field defaults, such
        // as Makefile as the makefile path and UpdateSourcesInQmakeFile on.
        return new QMakeBuildSubsystemSettings();
    }

    public ProjectFileContext CreateProject(IProjectEditContext context, string projectDir, string targetName, ProjectTargetType targetType, string proFileName = "project.pro")
    {
        WriteProFile(context, projectDir, targetName, targetType, proFileName);
        // The returned context points at the file just written, which is "project.pro" unless the
        // caller names another.
        return new ProjectFileContext(projectDir, proFileName);
    }

    internal static void WriteProFile(IProjectEditContext context, string projectDir, string targetName, ProjectTargetType targetType, string proFileName)
    {
        string proFilePath = Path.Combine(projectDir, proFileName);
        Dictionary<string, string> variables = new Dictionary<string, string>();
        variables["TARGET"] = targetName;
        // Each handled type maps to one constant: Executable gives TARGETTYPE=APP. Any other
        // target type leaves TARGETTYPE unset, so the template receives only TARGET.
        switch (targetType)
        {
            case ProjectTargetType.Executable:
                variables["TARGETTYPE"] = TargetTypeApp;
                break;
            case ProjectTargetType.StaticLibrary:
                variables["TARGETTYPE"] = TargetTypeStatic;
                break;
            case ProjectTargetType.SharedLibrary:
                variables["TARGETTYPE"] = TargetTypeShared;
                break;
        }
        ProjectWizardBase.ExpandTemplate("qmake.pro", proFilePath, variables, null, "=");
        // The file is added to the context only after the template has been expanded to that path.
        context.AddFile(proFilePath);
    }

    public override string ToString()
    {
        return "Qmake";
    }
}
