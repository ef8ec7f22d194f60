using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.MSBuild;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDBProjectHelpers;

/// <summary>
/// The build step host of MSBuild projects: MSBuild builds the project itself (the build runner
/// is an MSBuildSubsystem), the flags live in the project file, so there is no separate build
/// step, and the file the build makes is the project's $(TargetPath).
/// </summary>
internal class EmbeddedTarget : IBuildStepHost, IResourceHolder, IDisposable
{
	readonly ProjectInfo2 _Project;
	readonly MSBuildSubsystemSettings _Settings;
	readonly IRemoteSession _Session;

	public EmbeddedTarget(ProjectInfo2 project, MSBuildSubsystemSettings settings, IRemoteSession session)
	{
		_Project = project;
		_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_Session = session;
	}

	public bool IsEnabled => true;

	public string OutputDirectory => _Project?.BuildDirectory;

	/// <summary>The file the build makes, as MSBuild evaluated $(TargetPath) for the configuration.</summary>
	public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
	{
		return projectInfo?.TargetPath ?? _Project?.BuildInfo?.TargetPath;
	}

	public BSPEngine.ToolchainKey ToolchainKey => _Settings.ToolchainID;

	public BuildRunner GetEnvironment(ProjectContext4 context)
	{
		return new MSBuildSubsystem(context, _Settings);
	}

	/// <summary>MSBuild keeps the compiler and linker flags in the project file, so no build step is made.</summary>
	public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
	{
		return null;
	}

	/// <summary>The target path comes from MSBuild, so the command is kept and the step is never skipped.</summary>
	public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped)
	{
		skipped = false;
	}

	public void Register(BuildDirectoryOption option)
	{
		// MSBuild builds in the project's build directory.
		option.SetDirectoryOverride("$(BuildDir)", false);
	}

	/// <summary>MSBuild reports its own results, so nothing is left to do after the build.</summary>
	public void Finish(IBuildMessageSource messages, ProjectContext4 context)
	{
	}

	public void Apply(IDataSink sink)
	{
		sink.Add(new MSBuildIntelliSenseSettingsPage.Stub());
		if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && !(_Session is EmbeddedProjectSubsystem) && !TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(_Session))
			sink.Add(new TestFrameworkPropertyPage.Stub());
	}

	public void Dispose()
	{
	}
}
