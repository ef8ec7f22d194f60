/*
 * Names the three driver commands: load, unload and reload.
 */
namespace  VisualGDB.Backend
{
	public enum DriverCommand
	{
		Load,
		Unload,
		Reload,
	}
}
