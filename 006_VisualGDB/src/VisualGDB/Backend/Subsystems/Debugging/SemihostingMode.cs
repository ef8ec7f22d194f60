/*
 * Chooses whether semihosting is enabled, disabled or decided automatically; Enabled is the
 * default zero value.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum SemihostingMode
	{
		Enabled,
		Disabled,
		Auto,
	}
}
