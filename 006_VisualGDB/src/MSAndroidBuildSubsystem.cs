using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDBProjectHelpers;

/// <summary>
/// The build step host of Android projects that Visual Studio's own Android tools build (the
/// project file named in the settings): the build runner only supplies the IntelliSense
/// settings read from that project (MSAndroidJalsaVioProvider), there is no VisualGDB toolchain
/// or build step, and the built file is the project's $(TargetPath).
/// </summary>
internal class MSAndroidBuildSubsystem : IBuildStepHost, IResourceHolder, IDisposable
{
	readonly ProjectInfo2 _Project;
	readonly MSAndroidBuildSubsystemSettings _Settings;
	readonly IRemoteSession _Session;

	public MSAndroidBuildSubsystem(ProjectInfo2 project, MSAndroidBuildSubsystemSettings settings, IRemoteSession session)
	{
		_Project = project;
		_Settings = settings ?? throw new ArgumentNullException(nameof(settings));
		_Session = session;
	}

	public bool IsEnabled => true;

	public string OutputDirectory => _Project?.BuildDirectory;

	public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
	{
		return projectInfo?.TargetPath ?? _Project?.BuildInfo?.TargetPath;
	}

	/// <summary>Visual Studio's Android tools bring their own compilers, so no VisualGDB toolchain is named.</summary>
	public BSPEngine.ToolchainKey ToolchainKey => new BSPEngine.ToolchainKey();

	public BuildRunner GetEnvironment(ProjectContext4 context)
	{
		return new MSAndroidJalsaVioProvider(context, _Settings);
	}

	/// <summary>The flags are in the Visual Studio project, so no build step is made.</summary>
	public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
	{
		return null;
	}

	public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped)
	{
		skipped = false;
	}

	public void Register(BuildDirectoryOption option)
	{
		option.SetDirectoryOverride("$(BuildDir)", false);
	}

	/// <summary>Visual Studio reports the build itself, so nothing is left to do afterwards.</summary>
	public void Finish(IBuildMessageSource messages, ProjectContext4 context)
	{
	}

	/// <summary>The build settings of such a project are edited in Visual Studio's own pages, so none are added here.</summary>
	public void Apply(IDataSink sink)
	{
	}

	public void Dispose()
	{
	}
}
