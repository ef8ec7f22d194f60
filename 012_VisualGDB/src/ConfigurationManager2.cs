using System.Collections.Generic;

/// <summary>
/// The build configurations of a project, as its configuration provider lists them to the IDE. A
/// manager that can also add or remove configurations by name implements IConfigNameEditor, one
/// that reports name changes ObservableConfigurationManager.
/// </summary>
internal interface ConfigurationManager2
{
	/// <summary>All configurations of the project.</summary>
	IEnumerable<BuildConfiguration> c_4();
}
