using System.Threading;
using VisualGDB.ProjectEngine;

/// <summary>
/// The project's build backend as the IDE build jobs drive it: q3 opens a build session that
/// reports its output to the job, b3 gives the mutex that serializes builds, i1_2 runs the build
/// of a configuration in a session and a_4 tells whether a configuration is up to date (the flag
/// asks for a check without output).
/// </summary>
internal interface BuildService
{
	BuildSession q3(VisualGDB.Builder.IFormattedBuildLogLineSink output, VirtualProjectBuildType buildType, ManualResetEvent cancelEvent);

	Mutex b3();

	void i1_2(VirtualProjectBuildType buildType, BuildConfiguration configuration, BuildSession session, ManualResetEvent cancelEvent, BuildLogger logger);

	bool a_4(bool silent, BuildConfiguration configuration);
}
