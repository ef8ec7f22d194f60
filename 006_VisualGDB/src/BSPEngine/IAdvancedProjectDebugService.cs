namespace BSPEngine
{
	/// <summary>
	/// What a project type adds to a running debug session; callers test for the derived
	/// interfaces.
	/// </summary>
	public interface IAdvancedProjectDebugService
	{
	}
}
