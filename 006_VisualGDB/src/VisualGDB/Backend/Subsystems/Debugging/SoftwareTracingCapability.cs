/*
 * Flags that combine bitwise: Full (3) is WhileDebugging (1) OR Separate (2), and None is 0.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	[System.Flags]
	public enum SoftwareTracingCapability
	{
		None,
		WhileDebugging = 1,
		Separate = 2,
		Full = 3,
	}
}
