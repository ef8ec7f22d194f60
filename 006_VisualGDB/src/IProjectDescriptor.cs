using System;
using System.Collections.Generic;

/// <summary>
/// The solution as the session host offers it (IGdbSessionHost.ProjectCollection): its projects,
/// its configurations and platforms, and its build.
/// </summary>
public interface IProjectDescriptor
{
	/// <summary>
	/// skipExcluded leaves out the projects that the active solution configuration does not build.
	/// </summary>
	IEnumerable<IProjectConfiguration> GetProjects(bool skipExcluded = false);
	string SolutionDirectory { get; }
	/// <summary>
	/// A default id (no name, no platform) finds the active solution configuration; a null platform
	/// matches any platform.
	/// </summary>
	IProjectNode FindConfiguration(ConfigurationId id);
	/// <summary>
	/// changed reports whether the update altered anything; shouldBuild is whether the solution
	/// configuration builds the project.
	/// </summary>
	void SetProjectBuildFlag(ConfigurationId id, IProjectConfiguration project, bool shouldBuild, out bool changed);
	/// <summary>
	/// Adds the platform to the projects of the solution, for the given configuration names; with
	/// activate the solution switches to it.
	/// </summary>
	void AddPlatform(string platform, IEnumerable<string> configurations, bool activate);
	/// <summary>
	/// The project of the project file, added to the solution when it is not there yet.
	/// </summary>
	IAsyncLifecycle GetOrAddProject(string projectFile);
	/// <summary>
	/// Builds the solution; onDone runs when the build has finished.
	/// </summary>
	void BuildSolution(Action onDone);
	/// <summary>
	/// Brings the solution's configurations and platforms in line with the given ones, removing the
	/// listed ones; any array may be null.
	/// </summary>
	bool RebuildSettings(string[] platforms, string[] configurations, string[] removedPlatforms, string[] removedConfigurations);
	ConfigurationId[] Configurations { get; }
	/// <summary>
	/// The full path of the solution file.
	/// </summary>
	string SolutionPath { get; }
}
