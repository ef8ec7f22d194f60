/// <summary>
/// A page of settings shown in a property grid: its public properties are the settings. Edits
/// made through the grid are applied between BeginCommit and EndCommit, which writes them back.
/// </summary>
public interface SettingsPageBase
{
	void BeginCommit();
	void EndCommit();
}
