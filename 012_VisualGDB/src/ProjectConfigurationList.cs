using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The configurations a project offers (ProjectBase.Configurations), as the hierarchy's
/// configuration provider lists them. Each configuration keeps the one object it is listed as,
/// so the provider finds it again by reference.
/// </summary>
internal class ProjectConfigurationList : ConfigurationManager2
{
	readonly ProjectBase _Project;
	readonly Dictionary<IFileSource, BuildConfiguration> _Listed = new Dictionary<IFileSource, BuildConfiguration>();

	public ProjectConfigurationList(ProjectBase project)
	{
		_Project = project;
	}

	public IEnumerable<BuildConfiguration> c_4()
	{
		IFileSource[] configurations = _Project.Configurations?.Items ?? new IFileSource[0];
		lock (_Listed)
		{
			return configurations.Select(c =>
			{
				if (!_Listed.TryGetValue(c, out var listed))
					_Listed[c] = listed = c as BuildConfiguration ?? new BuildConfiguration(_Project, c.Title, c.Description);
				return listed;
			}).ToArray();
		}
	}

	/// <summary>The project's configuration that is listed as <paramref name="listed"/>.</summary>
	public IFileSource GetSource(BuildConfiguration listed)
	{
		lock (_Listed)
			return _Listed.FirstOrDefault(p => p.Value == listed).Key ?? throw new ArgumentException(listed + " is not a configuration of " + _Project.ProjectFilePath);
	}
}
