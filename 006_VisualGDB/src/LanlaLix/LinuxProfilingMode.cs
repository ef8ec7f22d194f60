/*
 * Three profiling modes; ProfileWithoutDebugging is value 0 and so the default.
 */
namespace LanlaLix
{
	public enum LinuxProfilingMode
	{
		ProfileWithoutDebugging,
		DebugAndProfile,
		DebugAndPrepareProfiling,
	}
}
