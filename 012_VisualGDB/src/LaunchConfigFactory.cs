using System;
using System.IO;
using System.Linq;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// Builds what the backend needs to know about a project from the IDE (its output, solution and
/// linker script, for the active configuration) for editing its settings and for debugging it.
/// </summary>
internal static class LaunchConfigFactory
{
	/// <summary>The project's configuration that is active in the solution; null when the project has none.</summary>
	static IVCConfiguration GetActiveConfiguration(ProjectHandle handle)
	{
		var dteProject = handle.GetDteProject();
		var active = dteProject?.ConfigurationManager?.ActiveConfiguration;
		var configurations = handle.GetVcProject()?.Configurations;
		if (active == null || configurations == null)
			return null;
		string name = active.ConfigurationName, platform = active.PlatformName;
		return configurations.FirstOrDefault(c => c.Name == name && c.PlatformName == platform)
			?? configurations.FirstOrDefault(c => c.NameIncludingPlatform == name + "|" + platform);
	}

	static void Fill(IDELevelProjectInfoForBuilding info, IVCConfiguration cfg)
	{
		info.TargetPath = cfg.ExpandMacros("$(TargetPath)");
		info.SolutionFile = cfg.ExpandMacros("$(SolutionPath)");
		info.ConfigurationNameOverride = cfg.Name;
		info.ExplicitPlatformName = cfg.PlatformName;

		string script = null;
		try
		{
			script = cfg.GetCustomPropertyValue("Ld", "LinkerScript", true);
			if (string.IsNullOrEmpty(script))
				script = cfg.ExpandMacros("$(DefaultLinkerScript)");
			// A relative script is relative to the output file.
			if (!string.IsNullOrEmpty(script) && !Path.IsPathRooted(script) && !string.IsNullOrEmpty(info.TargetPath))
				script = Path.Combine(Path.GetDirectoryName(info.TargetPath), script);
		}
		catch
		{
		}
		info.KnownLinkerScript = new LinkerScriptInfo(script);
	}

	/// <summary>
	/// The information for editing the project's settings, from its active configuration; null
	/// when it has none (and includeContainingProject does not change that: the project handle is
	/// already the containing project).
	/// </summary>
	public static IDELevelProjectInfoForPropertyEditing CreatePropertyEditingInfo(ProjectHandle handle, bool includeContainingProject)
	{
		if (handle == null)
			return null;
		var cfg = GetActiveConfiguration(handle);
		if (cfg == null)
			return null;
		var info = new IDELevelProjectInfoForPropertyEditing();
		Fill(info, cfg);
		return info;
	}

	/// <summary>The same as CreatePropertyEditingInfo.</summary>
	public static IDELevelProjectInfoForPropertyEditing CreateProjectInfo(ProjectHandle handle, bool includeContainingProject)
	{
		return CreatePropertyEditingInfo(handle, includeContainingProject);
	}

	/// <summary>
	/// The information for debugging the project with the given settings: its output and solution
	/// from the active configuration and the .natvis files of the project.
	/// </summary>
	public static IDELevelProjectInfoForDebugging Create(ProjectHandle handle, VisualGDBProjectSettings2 settings)
	{
		if (handle == null)
			throw new ArgumentNullException(nameof(handle));
		var info = new IDELevelProjectInfoForDebugging();
		var cfg = GetActiveConfiguration(handle);
		if (cfg != null)
			Fill(info, cfg);

		string projectDir = Path.GetDirectoryName(handle.ProjectFullName ?? "");
		if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
			info.AllNatvisFiles = Directory.GetFiles(projectDir, "*.natvis", SearchOption.TopDirectoryOnly);
		return info;
	}

	/// <summary>The same as Create, for the startup project.</summary>
	public static IDELevelProjectInfoForDebugging h(ProjectHandle handle, VisualGDBProjectSettings2 settings)
	{
		return Create(handle, settings);
	}
}
