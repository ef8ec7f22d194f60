/*
 * Chooses how a clean is done: remove the build directory (0) or run make clean (1).
 */
namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public enum CMakeCleanMode
	{
		RemoveBuildDirectory = 0,
		MakeClean = 1,
	}
}
