using System.Collections.Generic;

/// <summary>
/// The project creator is the project service the wizards create their projects through
/// (ProjectWizardBase.DoRunWizardOrThrowException): its members under the service's names.
/// </summary>
public partial class ProjectCreatorBase
{
	/// <summary>Creates the project in the directory under the name; null options make a makefile project.</summary>
	IProjectConfiguration IProjectService.Create(string path, string name, MSBuildSystemOptions options)
	{
		return CreateProject(path, name, options);
	}

	/// <summary>Adds the project saved in the file to the solution.</summary>
	IProjectConfiguration IProjectService.Find(string path)
	{
		return AddProjectFromFile(path);
	}

	/// <summary>Adds the solution configuration; the flags say which projects it builds.</summary>
	void IProjectService.SetProperties(string path, Dictionary<string, bool> properties)
	{
		AddSolutionConfiguration(path, properties);
	}

	/// <summary>Adds the platform to the solution's configurations, copying the given files.</summary>
	bool IProjectService.IsValid(string path, IEnumerable<string> items)
	{
		return CopyFilesToProject(path, items);
	}

	/// <summary>Saves the solution; a new solution is saved under the given directory.</summary>
	void IProjectService.Open(string path)
	{
		SaveSolution(path);
	}
}
