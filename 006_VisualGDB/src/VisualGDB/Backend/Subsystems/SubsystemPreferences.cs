namespace VisualGDB.Backend.Subsystems
{
	/// <summary>
	/// Base of the per-user preferences a subsystem keeps for a project (e.g. which hardware
	/// registers are favorites); they are stored apart from the project settings, which stay the
	/// same for every user.
	/// </summary>
	public abstract class SubsystemPreferences
	{
	}
}
