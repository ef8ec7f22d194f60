using System;
using System.IO;
using GalleRio;

/// <summary>
/// New-project wizard for Android projects: creates a Makefile project in the project directory,
/// built and deployed by the Android build subsystem.
/// </summary>
public class AndroidProjectTemplate : ProjectWizardBase
{
	/// <summary>
	/// Creates the project directory and a Makefile project in it; returns the native project.
	/// </summary>
	public override IVCProject DoRunWizardOrThrowException(IProjectService projectService, string projectDirectory, string projectName)
	{
		Directory.CreateDirectory(projectDirectory);
		IProjectConfiguration project = projectService.Create(projectDirectory, projectName, null) ?? throw new Exception("Failed to create " + projectName);
		projectService.Open(null); // opens the new project, as the Linux wizard does
		return project.NativeProject;
	}
}
