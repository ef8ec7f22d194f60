/// <summary>
/// A project that writes its own settings (item and per-target settings) into its settings file
/// when the host saves the project.
/// </summary>
public interface IProjectFeature
{
	/// <summary>
	/// Copies the settings kept in memory into the settings object and saves it to path; the flag
	/// is passed on to the project's save.
	/// </summary>
	void SaveProjectSettings(string path, bool flag);
}
