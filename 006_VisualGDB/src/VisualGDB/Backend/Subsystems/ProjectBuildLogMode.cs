/*
 * Chooses which output window gets the build log; each value carries the label the user sees, and
 * Both uses both windows.
 */
namespace VisualGDB.Backend.Subsystems
{
	public enum ProjectBuildLogMode
	{
		[DisplayLabel("Regular VS Build Output Window")]
		Regular,
		[DisplayLabel("Advanced VisualKernel Build Output Window")]
		Advanced,
		[DisplayLabel("Both Regular and Advanced Output Windows")]
		Both
	}
}
