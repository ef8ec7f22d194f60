/// <summary>
/// A page of the project settings window: it is given the project context, reads its values from
/// the settings objects, writes them back on export and reports each change.
/// </summary>
internal interface IPropertyPage
{
	System.Windows.Forms.Control Control
	{
		get;
	}
	AutoSizeKind AutoSizeMode
	{
		get;
	}
	event SettingsChangedHandler SettingsChanged;
	void ImportSettings(object settings, object context);
	void ExportSettings(object settings, IProjectServiceHost host);
	/// <summary>
	/// False when the page does not apply to this project.
	/// </summary>
	bool TryUpdateProjectContext(ProjectContext3 context, ComponentPair components);
}
