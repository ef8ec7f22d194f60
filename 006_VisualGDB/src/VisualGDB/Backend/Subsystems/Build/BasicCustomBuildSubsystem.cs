/*
 * Provides the custom build subsystem, in which user-specified commands build and clean the
 * project. The factory checks that the configuration carries BasicCustomBuildSubsystemSettings and
 * wraps them in BasicCustomBuildSubsystem. The subsystem passes the same settings object on to
 * BasicCustomBuildProcess for build and clean and to CustomBuildStep. In Prepare, it asks the user
 * once for the executable to debug and stores the chosen path in that settings object, so the path
 * is seen wherever that object is used.
 */
using System;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems;
using GalleRio;
using VisualGDBProjectHelpers;
using System.Windows.Forms;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using BSPEngine;

class BasicCustomBuildSubsystemFactory : IRequestHandler, IValueConverter2, IBuildSettingsProvider
{
    /// <summary>
    /// Also returned as Name.
    /// </summary>
    public const string SubsystemId = "com.visualgdb.build.custom";

    /// <summary>
    /// Throws when the configuration's build settings are of another type, rather than returning
    /// null.
    /// </summary>
    public IBuildStepHost Resolve(ProjectInfo2 project, IRemoteSession projectReferencesSubsystem)
    {
        BasicCustomBuildSubsystemSettings settings = project.ProjectConfiguration.Build as BasicCustomBuildSubsystemSettings;
        if (settings == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(BasicCustomBuildSubsystemSettings).Name);
        return new BasicCustomBuildSubsystem(project, settings, projectReferencesSubsystem);
    }

    public string Name
    {
        get
        {
            return SubsystemId;
        }
    }

    public Type[] SupportedTypes
    {
        get
        {
            return new Type[] { typeof(BasicCustomBuildSubsystemSettings) };
        }
    }

    public System.Type TargetType
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// Ignores its argument and always returns default settings.
    /// </summary>
    public object Convert(object phase)
    {
        return new BasicCustomBuildSubsystemSettings();
    }

    /// <summary>
    /// The toolchain is taken from the location's Toolchain2 key, or left at the default key when
    /// there is none.
    /// </summary>
    public BuildSubsystemSettingsBase CreateSettings(ProjectContext3 location, IProjectConfiguration configurationInfo, IMakeConfiguration configuration)
    {
        return new BasicCustomBuildSubsystemSettings()
        {
            ToolchainID = location.Toolchain2?.Key ?? default(ToolchainKey)
        };
    }

    public string Key
    {
        get
        {
            return "VisualKernel will run the specified commands to build or clean your project. The details of your build setup will be opaque to VisualKernel. You will need to manually configure IntelliSense and select the executable to debug.";
        }
    }

    public override string ToString()
    {
        return "Custom build";
    }
}

class BasicCustomBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable
{
    protected BasicCustomBuildSubsystemSettings settings;
    protected ProjectInfo2 project;
    protected IRemoteSession projectInfo;

    public bool IsEnabled { get { return true; } }
    /// <summary>
    /// Returned as stored, without macro expansion.
    /// </summary>
    public string OutputDirectory { get { return settings.MainBuildDirectory; } }

    public BasicCustomBuildSubsystem(ProjectInfo2 project, BasicCustomBuildSubsystemSettings settings, IRemoteSession projectInfo)
    {
        this.settings = settings;
        this.project = project;
        this.projectInfo = projectInfo;
    }

    public void Dispose()
    {
    }

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        return new BasicCustomBuildProcess(context, settings);
    }

    /// <summary>
    /// The stored target path is returned whatever the session, variables or mapping are.
    /// </summary>
    public string ComputeCommand(IRemoteSession session, VariableManager world, SourceDirMapping sourceMapping, IDELevelProjectInfoForBuilding projectProperties)
    {
        return settings.AbsoluteTargetPath;
    }

    public void Apply(IDataSink collection)
    {
        collection.Add(new BasicCustomBuildPropertyPage.Stub());
        // The test framework page is added only when the Admin feature is enabled, the project is
        // not embedded, and its subsystem is supported.
        if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && !(projectInfo is EmbeddedProjectSubsystem) && !TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(projectInfo))
            collection.Add(new TestFrameworkPropertyPage.Stub());
    }

    /// <summary>
    /// Does nothing when the settings are null or a target path is already set. Otherwise it shows
    /// the path dialog with the expanded build directory. Cancelling throws
    /// OperationCanceledException. On OK, it stores the chosen executable (with the configuration
    /// name replaced by a macro) and the arguments passed back in projectPath.
    /// </summary>
    public void Prepare(VariableManager world, SourceDirMapping sourceMapping, IDELevelProjectInfoForBuilding projectProperties, ref string projectPath, out bool createdNewLocation)
    {
        if (settings == null || !string.IsNullOrEmpty(settings.AbsoluteTargetPath))
        {
            createdNewLocation = false;
            return;
        }

        RemoteHostSettings remoteSettings = world.ExpandVariables(projectInfo.HostSettings);

        string dir = world.ExpandVariables(settings.MainBuildDirectory);
        ProjectPathDialog frm = new ProjectPathDialog(remoteSettings, projectPath != null, world, dir);
        if (projectPath != null)
            frm.Arguments = projectPath;

        if (frm.ShowDialog() != DialogResult.OK)
            throw new OperationCanceledException();

        string expectedConfigName = project.ProjectSettings2.ConfigurationName;
        projectPath = frm.Arguments;
        string absolutePath = frm.Executable;

        if (!string.IsNullOrEmpty(expectedConfigName))
        {
            // Only the first path component is checked against the configuration name. Example:
            // with "Debug", /build/Debug/app has separators at 0 and 6; 6 = 0 + 5 + 1 and the text
            // between them is "Debug", so the path becomes /$(ConfigurationName)/app. A path like
            // /Debug/app keeps its literal name.
            int configTokenIndex = absolutePath.IndexOfAny(new char[] { '/', '\\' } );
            if (configTokenIndex != -1)
            {
                int configTokenEndIndex = absolutePath.IndexOfAny(new char[] { '/', '\\' }, configTokenIndex + 1);
                if (configTokenEndIndex == configTokenIndex + expectedConfigName.Length + 1 && 
                    absolutePath.Substring(configTokenIndex + 1, configTokenEndIndex - configTokenIndex - 1) == expectedConfigName)
                    absolutePath = absolutePath.Substring(0, configTokenIndex + 1) + "$(ConfigurationName)" + absolutePath.Substring(configTokenEndIndex);
            }
        }

        settings.AbsoluteTargetPath = absolutePath;
        createdNewLocation = true;
    }

    public void Register(BuildDirectoryOption option)
    {
        option.SetDirectoryOverride("$(BuildDir)", false);
    }

    public void Finish(IBuildMessageSource messages, ProjectContext4 context)
    {
    }

    /// <summary>
    /// An embedded project's current toolchain takes precedence over the one stored in the
    /// settings.
    /// </summary>
    public virtual BSPEngine.ToolchainKey ToolchainKey
    {
        get
        {
            EmbeddedProjectSubsystem embeddedProject = projectInfo as EmbeddedProjectSubsystem;
            if (embeddedProject != null)
                return embeddedProject.CurrentToolchainKey;
            return settings.ToolchainID;
        }
    }

    public ConfigurationSettings GetProjectFiles(ProjectContext4 context)
    {
        return null;
    }

    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
    {
        // Each call creates a new step over the shared settings object.
        return new CustomBuildStep(settings);
    }
}

/// <summary>
/// Runs the build and clean commands of a custom build: building runs the build command (after
/// the clean command when everything is to be built again), cleaning runs the clean command. A
/// missing clean command means there is nothing to clean.
/// </summary>
class BasicCustomBuildProcess : BuildInstanceBase, BuildRunner, IDisposable
{
    readonly BasicCustomBuildSubsystemSettings _Settings;

    public BasicCustomBuildProcess(ProjectContext4 context, BasicCustomBuildSubsystemSettings settings)
        : base(context)
    {
        _Settings = settings;
    }

    /// <summary>
    /// A null build command throws instead of returning false, so the caller sees an error.
    /// </summary>
    public bool Build(bool rebuildAll, System.Threading.EventWaitHandle cancelRequested)
    {
        if (_Settings.BuildCommand == null)
            throw new Exception("No build command is specified for this configuration");
        if (rebuildAll && !Clean(cancelRequested))
            return false;
        // Cancellation is checked once, without waiting, between the clean and the build command;
        // during either command it is not checked here.
        if (cancelRequested != null && cancelRequested.WaitOne(0))
            return false;
        return Services.ExecuteCommand(_Settings.BuildCommand, BuildCommandKind.Build, VisualGDBExtensibility.CommandFlags.None, true);
    }

    public bool Clean(System.Threading.EventWaitHandle cancelRequested)
    {
        if (_Settings.CleanCommand == null)
        {
            Services.WriteLine("No clean command is specified for this configuration.", VisualGDB.Backend.OutputLineType.Info);
            return true;
        }
        return Services.ExecuteCommand(_Settings.CleanCommand, BuildCommandKind.Clean, VisualGDBExtensibility.CommandFlags.None, true);
    }

    public void Dispose()
    {
    }
}
