using VisualGDB.ProjectEngine;

/// <summary>
/// A build the add-in asked the IDE to run for a project: what kind of build it is, the project's
/// request (Request: the target, file or device programming the project's tree asked for, which
/// the project reads back when it gathers the build information), and whether the project must be
/// treated as out of date (ForceOutOfDate) so the IDE's up-to-date check does not skip it. The project
/// publishes it while the IDE starts the build, and the build job takes it over.
/// </summary>
public class BuildLogger
{
	public VirtualProjectBuildType BuildType;
	public bool ForceOutOfDate;
	public readonly BuildEventArgs Request;

	public BuildLogger(BuildEventArgs request, bool forceOutOfDate)
	{
		BuildType = request.BuildType;
		Request = request;
		ForceOutOfDate = forceOutOfDate;
	}
}
