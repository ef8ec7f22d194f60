using VisualGDB;

/// <summary>
/// The per-user preferences of the context's project as sessions reach them (the CMake session
/// stores its breakpoints there), and the reset of values cached from the project's settings.
/// </summary>
partial class ProjectContext4
{
	UserPreferencesAccess _userPreferences;

	/// <summary>The debug part of the project's per-user preferences.</summary>
	public UserPreferencesAccess UserPreferences => _userPreferences ?? (_userPreferences = new UserPreferencesAccess(this));

	/// <summary>Drops the build variables cached from the settings, so they are worked out again on next use.</summary>
	public void Invalidate() => (CommandTransformer as BuildVariableResolver)?.Invalidate();

	/// <summary>Reads and saves the debug preferences kept in the project's per-user settings.</summary>
	public class UserPreferencesAccess
	{
		readonly ProjectContext4 _context;

		internal UserPreferencesAccess(ProjectContext4 context)
		{
			_context = context;
		}

		/// <summary>The debug preferences; with create set they are made when there are none, else null then.</summary>
		public VisualGDBUserPreferences.DebugPreferencesBase Get(bool create) => _context.ProjectSettings2?.GetDebugPreferences(create);

		/// <summary>Writes the changed per-user settings to their file.</summary>
		public void MarkModified() => _context.ProjectSettings2?.SavePerUserSettings();
	}
}
