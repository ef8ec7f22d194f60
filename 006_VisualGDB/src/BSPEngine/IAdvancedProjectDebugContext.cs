namespace BSPEngine
{
	/// <summary>
	/// What a project type adds to the debug settings page (e.g. an external FLASH programming
	/// option); callers test for the derived interfaces.
	/// </summary>
	public interface IAdvancedProjectDebugContext
	{
	}
}
