using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using GalleRio;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Wizard.Toolchains;

/// <summary>
/// IntelliSense set-up of a Makefile project: include directories, forced includes and macros that
/// the wizards gather and that are stored in the project configuration.
/// </summary>
public class BuildProjectContext
{
	public readonly List<string> IncludeDirectories = new List<string>();
	public readonly List<string> ForcedIncludes = new List<string>();
	public readonly List<PreprocessorMacro> PreprocessorMacros = new List<PreprocessorMacro>();
	/// <summary>
	/// Extra files (e.g. a BSP's IntelliSense set-up file) that the code model loads as well.
	/// </summary>
	public readonly List<string> AdditionalFiles = new List<string>();
	/// <summary>
	/// Set only for embedded projects; the wizard adds its relative include directories and macros here.
	/// </summary>
	public RawGCCSpecs EmbeddedProfile;
	public string ProjectDirectory;

	public BuildProjectContext()
	{
	}

	public BuildProjectContext(IEnumerable<string> includeDirectories, IEnumerable<string> forcedIncludes, RawGCCSpecs specs)
	{
		if (includeDirectories != null)
			IncludeDirectories.AddRange(includeDirectories);
		if (forcedIncludes != null)
			ForcedIncludes.AddRange(forcedIncludes);
		ImportSpecs(specs);
	}

	public BuildProjectContext(ToolchainDefinition toolchain, RawGCCSpecs specs, string projectDirectory)
		: this(null, null, specs)
	{
		ProjectDirectory = projectDirectory;
	}

	/// <summary>
	/// Embedded projects get their own macros and include directories (relative to the project)
	/// that the wizard fills.
	/// </summary>
	public BuildProjectContext(LoadedToolchain toolchain, string gccDumpMachineOutput, string projectDirectory)
	{
		ProjectDirectory = projectDirectory;
		EmbeddedProfile = new RawGCCSpecs();
	}

	internal void ImportSpecs(RawGCCSpecs specs)
	{
		if (specs == null)
			return;
		foreach (var dir in specs.RawIncludeDirs)
			if (!IncludeDirectories.Contains(dir))
				IncludeDirectories.Add(dir);
		foreach (var file in specs.ForcedIncludeFiles)
			if (!ForcedIncludes.Contains(file))
				ForcedIncludes.Add(file);
		PreprocessorMacros.AddRange(specs.PreprocessorMacros);
	}

	/// <summary>
	/// The per-project IntelliSense settings file lies beside the project file.
	/// </summary>
	public static string GetIntelliSenseSettingsFileName(string projectName) => projectName + ".IntelliSense.txt";

	static string[] Split(string list) => (list ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "").ToArray();

	/// <summary>
	/// Reads the set-up stored in the configuration; settingsFile is the per-project settings file
	/// whose AdditionalFiles lines are read when it exists.
	/// </summary>
	public static BuildProjectContext Create(IProjectConfiguration project, IMakeConfiguration configuration, out string settingsFile)
	{
		var result = new BuildProjectContext(Split(configuration.IncludePaths), Split(configuration.ForcedIncludes), null);
		result.PreprocessorMacros.AddRange(Split(configuration.PreprocessorDefinitions).Select(m => PreprocessorMacro.FromAEqualsBForm(m, false)));
		result.ProjectDirectory = Path.GetDirectoryName(project.FullPath);
		settingsFile = Path.Combine(result.ProjectDirectory, GetIntelliSenseSettingsFileName(Path.GetFileNameWithoutExtension(project.FullPath)));
		if (File.Exists(settingsFile))
			result.AdditionalFiles.AddRange(File.ReadAllLines(settingsFile).Where(l => l.Trim() != ""));
		return result;
	}

	public void Save(IProjectConfiguration project, IMakeConfiguration configuration)
	{
		SaveRaw(configuration);
		string settingsFile = Path.Combine(Path.GetDirectoryName(project.FullPath), GetIntelliSenseSettingsFileName(Path.GetFileNameWithoutExtension(project.FullPath)));
		if (AdditionalFiles.Count > 0)
			File.WriteAllLines(settingsFile, AdditionalFiles);
		else if (File.Exists(settingsFile))
			File.Delete(settingsFile);
	}

	void SaveRaw(IMakeConfiguration configuration)
	{
		configuration.IncludePaths = string.Join(";", IncludeDirectories);
		configuration.ForcedIncludes = string.Join(";", ForcedIncludes);
		configuration.PreprocessorDefinitions = string.Join(";", PreprocessorMacros.Select(m => m.ToString()));
	}

	/// <summary>
	/// Writes the lists into a configuration view; the caller saves it. Only Makefile
	/// configurations carry IntelliSense settings.
	/// </summary>
	public void SaveRawToConfiguration(IProjectConfigurationView configuration)
	{
		if (configuration?.Settings is IMakeConfiguration make)
			SaveRaw(make);
	}
}
