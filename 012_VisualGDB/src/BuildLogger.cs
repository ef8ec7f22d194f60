using VisualGDB.ProjectEngine;

/// <summary>
/// A build the add-in asked the IDE to run for a project: what kind of build it is, and whether the
/// project must be treated as out of date (a) so the IDE's up-to-date check does not skip it. The
/// project publishes it while the IDE starts the build, and the build job takes it over.
/// </summary>
public class BuildLogger
{
	public VirtualProjectBuildType BuildType;
	public bool a;

	public BuildLogger(VirtualProjectBuildType buildType, bool forceOutOfDate)
	{
		BuildType = buildType;
		a = forceOutOfDate;
	}
}
