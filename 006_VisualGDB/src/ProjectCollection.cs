using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Interfaces;

/// <summary>
/// The projects a debugged program references when they are given by their settings files
/// (no IDE project to ask): each settings file that exists is loaded into a project context when
/// the collection is made; the contexts are disposed with it.
/// </summary>
internal class ProjectCollection : IDisposable
{
	readonly List<ProjectContext4> _Projects = new List<ProjectContext4>();

	public ProjectCollection(ReferencedProjectInformation[] references)
	{
		foreach (var reference in references.EnsureNotNull())
		{
			if (string.IsNullOrEmpty(reference.VGDBSettingsFile) || !File.Exists(reference.VGDBSettingsFile))
				continue;
			try
			{
				var settings = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(reference.VGDBSettingsFile));
				_Projects.Add(new ProjectContext4(settings, HostHelpers.AppServices.HostConnectionFactory, null, ProjectContext4.ConstructionFlags.None, DeploymentStage.c, null));
			}
			catch (Exception ex)
			{
				// A project whose settings cannot be loaded is logged and left out.
				Logger.Instance.WriteException(ex, "failed to load the settings of " + reference.VGDBSettingsFile);
			}
		}
	}

	/// <summary>The contexts of the referenced projects whose settings could be loaded.</summary>
	public IEnumerable<ProjectContext4> AllReferencedProjects => _Projects;

	/// <summary>
	/// Adds what the referenced projects contribute: the folders their shared libraries are
	/// deployed to go on the library search path of the debugged program.
	/// </summary>
	public void AugmentIDEProjectInfo(IDELevelProjectInfoForDebugging info)
	{
		var dirs = new List<string>(info.ExtraLibrariesForLDLibraryPath.EnsureNotNull());
		foreach (var project in _Projects)
		{
			string output = project.TargetOutputPath;
			if (string.IsNullOrEmpty(output) || !output.EndsWith(".so", StringComparison.OrdinalIgnoreCase))
				continue;
			int slash = output.LastIndexOf('/');
			string dir = slash > 0 ? output.Substring(0, slash) : null;
			if (!string.IsNullOrEmpty(dir) && !dirs.Contains(dir))
				dirs.Add(dir);
		}
		info.ExtraLibrariesForLDLibraryPath = dirs.Count > 0 ? dirs.ToArray() : info.ExtraLibrariesForLDLibraryPath;
	}

	public void Dispose()
	{
		foreach (var project in _Projects)
			project.Dispose();
		_Projects.Clear();
	}
}
