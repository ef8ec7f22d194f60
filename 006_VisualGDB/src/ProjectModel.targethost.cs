internal partial class ProjectModel
{
	/// <summary>
	/// Base of what a project type keeps with a build target (its configuration, its state in the
	/// project), reachable from the target through BuildTarget.Host.
	/// </summary>
	public abstract class TargetHost
	{
	}
}
