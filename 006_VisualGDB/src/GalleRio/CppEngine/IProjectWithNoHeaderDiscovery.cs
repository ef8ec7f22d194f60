namespace GalleRio.CppEngine
{
	/// <summary>
	/// Marks a project whose include directories come from its own package logic, so the
	/// automatic search for missing header directories does not apply to it.
	/// </summary>
	public interface IProjectWithNoHeaderDiscovery
	{
	}
}
