using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Collects what the build and debug subsystems need to know about a project and the projects it
/// references while the IDE-level debugging info is put together.
/// </summary>
public class DebugInfoCollector : IDisposable
{
	public readonly IProjectConfiguration Project;
	private IProjectConfiguration[] _ReferencedProjects;

	public DebugInfoCollector(IProjectConfiguration project)
	{
		Project = project ?? throw new ArgumentNullException(nameof(project));
	}

	/// <summary>
	/// The projects below this one (each listed once), loaded on first use.
	/// </summary>
	public IEnumerable<IProjectConfiguration> AllReferencedProjects
	{
		get
		{
			if (_ReferencedProjects == null)
				_ReferencedProjects = Project.GetChildren(true).EnsureNotNull()
					.Where(p => p != null && !ReferenceEquals(p, Project))
					.Distinct()
					.ToArray();
			return _ReferencedProjects;
		}
	}

	/// <summary>
	/// Adds what the referenced projects contribute: the directories of the shared libraries
	/// they build go on the library search path of the debugged program.
	/// </summary>
	public void AugmentIDEProjectInfo(IDELevelProjectInfoForDebugging info)
	{
		var dirs = new List<string>(info.ExtraLibrariesForLDLibraryPath.EnsureNotNull());
		foreach (var project in AllReferencedProjects)
		{
			string output = project.OutputPath;
			if (string.IsNullOrEmpty(output) || !output.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
				continue;
			string dir = Path.GetDirectoryName(output);
			if (!string.IsNullOrEmpty(dir) && !dirs.Contains(dir, StringComparer.OrdinalIgnoreCase))
				dirs.Add(dir);
		}
		info.ExtraLibrariesForLDLibraryPath = dirs.Count > 0 ? dirs.ToArray() : info.ExtraLibrariesForLDLibraryPath;
	}

	List<ProjectContext4> _ReferencedContexts;

	/// <summary>
	/// The contexts of the referenced projects that have settings files (the projects this tool
	/// builds), made on first use and disposed with the collector. A project whose settings
	/// cannot be loaded is logged and left out.
	/// </summary>
	internal IEnumerable<ProjectContext4> ReferencedProjectContexts
	{
		get
		{
			if (_ReferencedContexts == null)
			{
				_ReferencedContexts = new List<ProjectContext4>();
				foreach (var project in AllReferencedProjects)
				{
					if (!project.GetSettingsFile(null).SettingsFileExists)
						continue;
					try
					{
						_ReferencedContexts.Add(ProjectContext4.CreateForProject(project));
					}
					catch (Exception ex)
					{
						Logger.Instance.WriteException(ex, "failed to load the settings of " + project.OutputPath);
					}
				}
			}
			return _ReferencedContexts;
		}
	}

	public void Dispose()
	{
		_ReferencedProjects = null;
		if (_ReferencedContexts != null)
		{
			foreach (var context in _ReferencedContexts)
				context.Dispose();
			_ReferencedContexts = null;
		}
	}
}
