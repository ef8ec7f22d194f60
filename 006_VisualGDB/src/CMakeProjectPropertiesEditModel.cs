/*
 * Adapts the general project property editor to CMake projects. Settings are read from and saved
 * through the CMakeProject behind the configuration. The stored configuration name is cleared, and
 * subsystem changes are turned off.
 */
using System;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.Configuration_editors;

internal class CMakeProjectPropertiesEditModel : VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel
{
	public CMakeProjectPropertiesEditModel(IProjectConfigurationView configuration, bool isClone, IWindowCloseRequest closeRequest) : base(configuration, isClone, closeRequest, null, null) { supportsSubsystemChange = false; }
	protected override void UpdateStoredConfigurationName(VisualGDB.VisualGDBProjectSettings2 settings) => settings.ConfigurationName = null;
	protected override VisualGDB.Common_GUI.Configuration_editors.ProjectPropertiesEditModel CreateModelForClonedConfiguration(IProjectConfigurationView configuration) => new CMakeProjectPropertiesEditModel(configuration, true, windowCloseRequest);
	/// <summary>
	/// Throws when the configuration's item is not a CMakeProject, because the as-cast gives null
	/// and the ?? reaches the throw. Every override below goes through this property.
	/// </summary>
	ProjectBase TargetProject => ((ProjectBase)(Configuration.Item as CMakeProject) ?? throw new Exception("Cannot create CMake property edit model for a non-CMake project"));
	protected override EditContext LookupSettingsFile(IProjectConfigurationView configuration) { var project = TargetProject; return new EditContext { savedNameFallback = project.ProjectFilePath, projectSettings = project.ProjectSettings2 }; }
	/// <summary>
	/// The fileName argument is ignored; the project is asked to update its configuration file
	/// instead.
	/// </summary>
	protected override void SaveSettingsFile(string fileName) => TargetProject.RequestConfigurationFileUpdate();
	protected override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing CollectIDELevelInfo() => TargetProject.GetProjectInfoForPropertyEditing(Configuration?.Toolchain as IFileSource);
}
