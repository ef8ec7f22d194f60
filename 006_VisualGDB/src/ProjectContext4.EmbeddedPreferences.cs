using VisualGDB.Backend.Subsystems.Debugging;

/// <summary>
/// The project's embedded debugging preferences, kept with its other per-user settings.
/// </summary>
partial class ProjectContext4
{
	LazyInstance _EmbeddedPreferences;

	/// <summary>
	/// The embedded debug preferences from the per-user settings file; when there are none yet,
	/// GetOrCreate(true) makes them (DebugSession.SavePreferences stores them back).
	/// </summary>
	public LazyInstance EmbeddedPreferences
	{
		get
		{
			if (_EmbeddedPreferences == null)
				_EmbeddedPreferences = new LazyInstance(ProjectSettings2?.GetDebugPreferences(false)?.EmbeddedPreferences, typeof(EmbeddedDebugSubsystemPreferences));
			return _EmbeddedPreferences;
		}
	}
}
