using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.MSBuild;

/// <summary>
/// The build back end of projects that MSBuild builds (the IDE's own build of the project file):
/// MSBuild works out the commands itself, so there is no build step to configure; the build output
/// is the target path that the IDE reports for the project, and a build runs through
/// MSBuildSubsystem.
/// </summary>
internal class EmbeddedTarget : IBuildStepHost, IResourceHolder
{
	readonly ProjectInfo2 _Project;
	readonly MSBuildSubsystemSettings _Settings;
	readonly IRemoteSession _Session;

	public EmbeddedTarget(ProjectInfo2 project, MSBuildSubsystemSettings settings, IRemoteSession session)
	{
		_Project = project;
		_Settings = settings;
		_Session = session;
	}

	public bool IsEnabled => true;

	/// <summary>
	/// The folder of the target that the IDE reports; the project's folder when it reports none.
	/// </summary>
	public string OutputDirectory
	{
		get
		{
			string target = _Project?.BuildInfo?.TargetPath;
			return string.IsNullOrEmpty(target) ? "$(ProjectDir)" : Path.GetDirectoryName(target);
		}
	}

	/// <summary>MSBuild names the output itself: it is the target path of the project.</summary>
	public string ComputeCommand(IRemoteSession session, VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo)
	{
		return (projectInfo ?? _Project?.BuildInfo)?.TargetPath;
	}

	public BSPEngine.ToolchainKey ToolchainKey => _Settings.ToolchainID;

	public BuildRunner GetEnvironment(ProjectContext4 context)
	{
		return new MSBuildSubsystem(context, _Settings);
	}

	/// <summary>MSBuild configures its own build steps.</summary>
	public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
	{
		return null;
	}

	/// <summary>The command needs no preparation: MSBuild runs the project file as it is.</summary>
	public void Prepare(VariableManager variables, VisualGDBProjectHelpers.SourceDirMapping mapping, IDELevelProjectInfoForBuilding projectInfo, ref string command, out bool skipped)
	{
		skipped = false;
	}

	/// <summary>MSBuild chooses its own output folders, so no directory is overridden.</summary>
	public void Register(BuildDirectoryOption option)
	{
	}

	/// <summary>MSBuild reports the build's messages itself.</summary>
	public void Finish(IBuildMessageSource messages, ProjectContext4 context)
	{
	}

	/// <summary>The MSBuild settings are edited on the project's own property pages.</summary>
	public void Apply(IDataSink sink)
	{
	}

	public void Dispose()
	{
	}
}
