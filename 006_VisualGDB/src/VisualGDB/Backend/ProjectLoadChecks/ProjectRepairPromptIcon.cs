/*
 * Selects the icon for a project repair prompt, with None as the default.
 */
namespace VisualGDB.Backend.ProjectLoadChecks
{
	public enum ProjectRepairPromptIcon
	{
		None,
		Build,
		Chip,
		Debug,
		Warning,
		Package,
		Upgrade,
		Linux,
		Test,
		Sync,
		CMake
	}
}
