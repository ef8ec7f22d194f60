using System;
using System.IO;
using GalleRio;

/// <summary>
/// New-project wizard for Windows projects: creates an MSBuild application project whose debug
/// configurations get the DEBUG macro and whose configurations are all set up by the base.
/// </summary>
public class WindowsProjectSettings : ProjectWizardBase
{
	/// <summary>
	/// Creates the project directory and an MSBuild project in it; returns the native project.
	/// </summary>
	public override IVCProject DoRunWizardOrThrowException(IProjectService projectService, string projectDirectory, string projectName)
	{
		Directory.CreateDirectory(projectDirectory);
		IProjectConfiguration project = projectService.Create(projectDirectory, projectName, new MSBuildSystemOptions()) ?? throw new Exception("Failed to create " + projectName);
		projectService.Open(null); // opens the new project, as the Linux wizard does
		// A plain Windows application has no settings file of its own: the MSBuild properties set
		// by the base are all it needs, so the callback creates no settings and none are saved.
		CreateMSBuildProject(project, null, (configuration, debug) => null, projectService, new BuildRequest { ConfigurationType = "" }, false, null);
		return project.NativeProject;
	}
}
