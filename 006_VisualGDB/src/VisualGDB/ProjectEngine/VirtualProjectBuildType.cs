/*
 * Build, rebuild and clean, with explicit values 0, 1 and 2.
 */
namespace VisualGDB.ProjectEngine
{
	public enum VirtualProjectBuildType
	{
		Build = 0,
		Rebuild = 1,
		Clean = 2,
	}
}
