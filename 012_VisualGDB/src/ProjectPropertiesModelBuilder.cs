using System;
using VisualGDB.Common_GUI.Configuration_editors;

/// <summary>
/// Builds the edit model that the project settings designer shows for a project whose settings
/// document the add-in hosts: the settings of the project's active configuration.
/// </summary>
internal class ProjectPropertiesModelBuilder
{
	readonly ProjectDocumentHost _Project;
	readonly IWindowCloseRequest _CloseRequest;

	public ProjectPropertiesModelBuilder(ProjectDocumentHost project, IWindowCloseRequest closeRequest)
	{
		_Project = project ?? throw new ArgumentNullException(nameof(project));
		_CloseRequest = closeRequest;
	}

	/// <summary>The edit model of the active configuration's settings.</summary>
	public ProjectPropertiesEditModel GetViewModel()
	{
		var handle = _Project.GetProjectHandle() ?? throw new Exception("No project object for " + _Project.GetProjectFile());
		var configuration = handle.GetConfigOptions(handle.GetActiveConfigurationName(), true) ?? throw new Exception("Could not find the active configuration of " + _Project.GetProjectFile());
		return new ProjectPropertiesEditModel(configuration, false, _CloseRequest, null, null);
	}
}
