using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using GalleRio;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// Turns a project imported from another IDE into what a new embedded project keeps: the
/// profile entry that remembers the import, and the include directories, macros and linker
/// script of its configurations ($$NAME$$ variables expanded).
/// </summary>
internal static class ImportedProjectHelper
{
	/// <summary>
	/// The profile entry of an imported project: the importer, the original project file and its
	/// folder tree relative to the new project's directory, and the configurations as imported.
	/// </summary>
	public static ImportedProjectProfile ConvertImportedProject(string projectDir, ImportedExternalProject project)
	{
		return new ImportedProjectProfile
		{
			ImporterID = project.ImporterID,
			RelativeProjectPath = string.IsNullOrEmpty(project.OriginalProjectFile) ? null : PathUtils.GetRelativePath(projectDir, project.OriginalProjectFile, false),
			RootDirectory = project.RootDirectory == null ? default(VirtualDirectorySnapshot) : project.RootDirectory.ToSnapshot(projectDir),
			Configurations = project.Configurations,
		};
	}

	/// <summary>
	/// The flags of an imported configuration. With makeRelative, include directories and the
	/// linker script that lie under projectDir are given relative to it.
	/// </summary>
	public static ToolFlags CreateToolFlags(ImportedExternalProject.InvariantProjectBuildSettings settings, Dictionary<string, string> variables, string projectDir, bool makeRelative)
	{
		string Path(string p)
		{
			string expanded = VariableHelper.ExpandVariables(p, variables, null);
			if (makeRelative && !string.IsNullOrEmpty(expanded) && System.IO.Path.IsPathRooted(expanded) && projectDir != null && PathUtils.IsPathInside(expanded, projectDir))
				return PathUtils.GetRelativePath(projectDir, expanded, false);
			return expanded;
		}

		return new ToolFlags
		{
			IncludeDirectories = settings?.IncludeDirectories?.Where(d => !string.IsNullOrEmpty(d)).Select(Path).ToArray(),
			PreprocessorMacros = VariableHelper.ExpandVariables(settings?.PreprocessorMacros, variables, null),
			LinkerScript = string.IsNullOrEmpty(settings?.LinkerScript) ? null : Path(settings.LinkerScript),
		};
	}

	/// <summary>The settings of an imported configuration, ready to be written into a configuration of the new project.</summary>
	public static ToolchainSettings CreateToolchainSettings(ImportedExternalProject.InvariantProjectBuildSettings settings, Dictionary<string, string> variables, string projectDir)
	{
		return new ToolchainSettings(CreateToolFlags(settings, variables, projectDir, true));
	}

	/// <summary>
	/// Include directories, macros and the linker script of an imported configuration. They are
	/// put before what the configuration inherits.
	/// </summary>
	public class ToolchainSettings
	{
		public readonly ToolFlags Flags;

		public ToolchainSettings(ToolFlags flags)
		{
			Flags = flags ?? new ToolFlags();
		}

		public void ApplyTo(IVCConfiguration configuration)
		{
			var msbuild = configuration as IMSBuildConfiguration ?? configuration?.ConvertToMSBuildConfiguration();
			if (msbuild == null)
				return;
			if (Flags.IncludeDirectories?.Length > 0)
				msbuild.IncludeDirectories = string.Join(";", Flags.IncludeDirectories.Concat(new[] { "%(ClCompile.AdditionalIncludeDirectories)" }));
			if (Flags.PreprocessorMacros?.Length > 0)
				msbuild.PreprocessorMacros = string.Join(";", Flags.PreprocessorMacros.Concat(new[] { "%(ClCompile.PreprocessorDefinitions)" }));
			if (!string.IsNullOrEmpty(Flags.LinkerScript))
				msbuild.SetCustomPropertyValue("Link", "LinkerScript", Flags.LinkerScript);
		}
	}
}
