using System;
using System.IO;
using GalleRio;

namespace VisualGDB.Wizard.Custom
{
	/// <summary>
	/// New-project wizard for custom projects: creates a plain Makefile project whose build and
	/// debug steps the user sets up afterwards.
	/// </summary>
	public class CustomProjectWizardImpl : ProjectWizardBase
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
}
