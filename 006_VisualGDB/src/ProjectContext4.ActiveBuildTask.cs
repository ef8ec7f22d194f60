/// <summary>
/// The build or launch task that is running for the project, if any: progress reporters of the
/// debug session start attach to it (see GdbDebugSession.CreateProgressReporter).
/// </summary>
partial class ProjectContext4
{
	/// <summary>Set by the code that runs a build or launch step for the project while it runs; null otherwise.</summary>
	public IBuildTask ActiveBuildTask { get; set; }
}
