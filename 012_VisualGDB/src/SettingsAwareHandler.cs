/// <summary>
/// Is told the settings of the startup project whenever the command watcher applies them (null
/// when the startup project has none).
/// </summary>
internal interface SettingsAwareHandler
{
	void a(VisualGDB.VisualGDBProjectSettings2 settings);
}
