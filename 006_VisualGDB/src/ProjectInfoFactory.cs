/*
 * Assembles IDE-level project information for debugging, property editing and unit-test
 * containers. The inputs are project configurations, the settings files of referenced projects and
 * the build and debug subsystem plugins. CreateDebuggingProjectInfo either hands off to the
 * configuration's ProjectBase report or collects data through a DebugInfoCollector that the
 * subsystems fill in, and it adds coverage directories through GetCodeCoverageFromInfo when
 * coverage is enabled. CreateProjectInfoFromReferences resolves settings files and passes them to
 * CreateDebuggingInfo, which merges them through a ProjectCollection and gathers deployable
 * artifacts. When given a generation context, CreateDebuggingInfo also writes a test container XML
 * file.
 */
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Interfaces;
using Generic = System.Collections.Generic;

public class ProjectInfoFactory
{
	/// <summary>
	/// Expands four macros in one call and splits the result on '|'. For example,
	/// "true|cov|obj\Debug|C:\proj" gives a report directory "cov" and a build directory
	/// "obj\Debug" resolved against "C:\proj". Returns null if the configuration is missing, there
	/// are fewer than four parts, or the first part is not exactly "true".
	/// </summary>
	private static CodeCoverageInfo GetCodeCoverageFromInfo(IProjectConfiguration cfg)
	{
		var procCfg = cfg.GetConfiguration(cfg.Kind, false);
		if (procCfg != null)
		{
			// The ?? "" keeps Split from running on null; an empty string splits into a single
			// part and fails the length check below.
			var parts = (procCfg.Settings.ExpandMacros("$(GenerateCoverageReports)|$(CoverageReportDirectory)|$(IntDir)|$(ProjectDir)") ?? "").Split('|');
			if (parts.Length >= 4 && parts[0] == "true")
			{
				var ret = new CodeCoverageInfo { BuildTimeDirectoryIsLocal = true, Directories = new CoverageDirectorySet { BaseDirectoryOnWindowsMachine = parts[3], BuildTimeDirectoryOnBuildMachine = parts[2], RunTimeDirectoryOnTarget = parts[1] } };
				// Makes the build-time directory absolute against the project directory and trims
				// trailing backslashes.
				ret.AdjustPaths();
				return ret;
			}
		}

		return null;
	}

	public static IDELevelProjectInfoForDebugging CreateDebuggingProjectInfo(IProjectConfiguration cfg, VisualGDBProjectSettings2 projectSettings)
	{
		// When the report is a ProjectBase, it supplies the whole result and none of the
		// collection below runs.
		if (cfg.GetReport() is ProjectBase ed)
			return ed.GetProjectInfoForDebuggingForIDEBackend();

		// The build subsystem takes part only if it also implements IProjectInfoApplier; otherwise
		// builder is null and that step is skipped.
		var builder = SettingsSerializers.GetSubsystem<IRequestHandler>(projectSettings.Build, false) as IProjectInfoApplier;
		// The collector is disposed only after the build applier, the debug sink and the
		// collector's own augmentation have all read from it.
		using (var project = new DebugInfoCollector(cfg))
		{
			IDELevelProjectInfoForDebugging ret = new IDELevelProjectInfoForDebugging();
			ret.SolutionFile = HostHelpers.AppServices.ProjectRegistry?.ProjectCollection?.SolutionPath;

			if (builder != null)
				builder.ApplyProjectInfo(project, ret);

			if (SettingsSerializers.GetSubsystem<IAddressResolver2>(projectSettings.Debug, false) is IDebugProjectSink db)
				db.ApplyProjectInfo(project, ret);

			project.AugmentIDEProjectInfo(ret);

			ret.AllNatvisFiles = cfg.GetPropertyValues(".natvis");
			// Coverage is gathered only when remote or embedded debug settings enable it;
			// otherwise CodeCoverage stays unset.
			if (((projectSettings.Debug as RemoteDebugSubsystemSettings)?.CodeCoverage?.Enabled == true) ||
				((projectSettings.Debug as EmbeddedDebugSubsystemSettings)?.CodeCoverage?.Enabled == true))
			{
				var coverage = new Generic.List<CodeCoverageInfo>();
				// The main project comes first, then each referenced project; null results for
				// projects without coverage are dropped by WhereNotNull.
				coverage.Add(GetCodeCoverageFromInfo(cfg));
				foreach (var p in project.AllReferencedProjects.EnsureNotNull())
					coverage.Add(GetCodeCoverageFromInfo(p));

				ret.CodeCoverage = coverage.WhereNotNull().ToArray();
				// The main-project flag is set only when the macro-based lookup found something;
				// otherwise coverage is requested from the subsystems of the referenced project
				// contexts instead.
				if (ret.CodeCoverage.Length != 0)
					ret.CodeCoverageForMainProjectQueried = true;
				else
				{
					coverage.Clear();
					foreach (var item in project.ReferencedProjectContexts)
					{
						var source = item.GetBuildSubsystemAs<ICodeCoverageSource>(false);
						if (source != null)
							coverage.Add(source.GetCoverage(item));
					}

					ret.CodeCoverage = coverage.WhereNotNull().ToArray();
				}
			}

			return ret;
		}
	}


	/// <summary>
	/// Builds the debugging information for a project from the settings files of the projects it references
	/// </summary>
	/// <param name="solutionFile">VS solution file path</param>
	/// <param name="projectFile">Project file path</param>
	/// <param name="configurationName">Configuration name</param>
	/// <param name="platformName">Platform name</param>
	/// <param name="targetPath">Path to the built target</param>
	/// <returns></returns>
	public static IDELevelProjectInfoForDebugging CreateProjectInfoFromReferences(string solutionFile, string projectFile, string configurationName, string platformName, string targetPath)
	{
		// For each referenced project, builds its settings file path for this configuration and
		// platform, expands macros relative to that project's directory, and keeps only paths that
		// exist on disk.
		var references = ProjectFileHelper.GetProjectReferences(solutionFile, projectFile).EnsureNotNull()
			.Select(r => ProjectPathResolver.ExpandMacros(ProjectFileHelper.GetSettingsFilePath(r, configurationName, platformName), Path.GetDirectoryName(r), configurationName, platformName))
			.Where(f => !string.IsNullOrEmpty(f) && File.Exists(f))
			.ToArray();
		// Passing a null configuration means CreateDebuggingInfo never writes a test container
		// from here.
		var info = CreateDebuggingInfo(null, targetPath, solutionFile, references.ArraySelect(r => new ReferencedProjectInformation { VGDBSettingsFile = r }), null);
		if (info != null)
		{
			// Case-insensitive suffix check. Only these two project kinds get the configuration
			// and platform names copied, and BuildContextDirectorySuffix turns those names into a
			// directory suffix.
			if (projectFile?.EndsWith(".vgdbcmake", true, null) == true ||
				projectFile?.EndsWith(".vgdbproj", true, null) == true)
			{
				info.ConfigurationNameOverride = configurationName;
				info.ExplicitPlatformName = platformName;
			}
		}

		return info;
	}

	/// <summary>
	/// Queries other project settings to build the final info struct
	/// </summary>
	public static IDELevelProjectInfoForPropertyEditing CreatePropertyEditingInfo(IProjectConfiguration cfg, bool includeContainingProject = false)
	{
		if (cfg == null)
			return null;

		var expectedName = cfg.Kind.NameIncludingPlatform;

		//For backward compatibility, try the MSBuild configuration
		var matchedConfig = cfg.NativeProject?.Configurations?.FirstOrDefault(c => c.NameIncludingPlatform == expectedName);

		// Only non-makefile configurations whose platform is "VisualGDB" are read here.
		if (matchedConfig != null && !matchedConfig.IsMakefileConfiguration && matchedConfig.PlatformName == "VisualGDB")
		{
			string target = matchedConfig.ExpandMacros("$(TargetPath)");

			string path2 = null;

			// Uses the Ld LinkerScript property, falling back to the DefaultLinkerScript macro,
			// and joins a relative result with the output directory. Any exception is swallowed,
			// leaving path2 at whatever value it had reached.
			try
			{
				path2 = matchedConfig.GetCustomPropertyValue("Ld", "LinkerScript", true);
				if (string.IsNullOrEmpty(path2))
					path2 = matchedConfig.ExpandMacros("$(DefaultLinkerScript)");
				if (!Path.IsPathRooted(path2))
					path2 = Path.Combine(Path.GetDirectoryName(cfg.OutputPath), path2);
			}
			catch { }

			return new IDELevelProjectInfoForPropertyEditing { TargetPath = target, SolutionFile = matchedConfig.ExpandMacros("$(SolutionPath)"), KnownLinkerScript = new LinkerScriptInfo(path2) };
		}

		// The containing ProjectBase is consulted only when the caller asks for it.
		if (includeContainingProject)
			return (cfg.GetReport() as ProjectBase)?.GetProjectInfoForPropertyEditing(null);

		return null;
	}

	/// <summary>
	/// Implements the final steps of querying the project settings for IDE purposes
	/// </summary>
	public static IDELevelProjectInfoForDebugging CreateDebuggingInfo(string configuration, string target, string solutionPath, ReferencedProjectInformation[] references, TestContainerGenerationContext generationContext)
	{
		// The ProjectCollection is disposed once it has augmented the result and its referenced
		// projects have been turned into artifacts.
		var project = new IDELevelProjectInfoForDebugging { TargetPath = target, SolutionFile = solutionPath };
		var artifacts = new Generic.List<DependentArtifact>();
		using (var projects = new ProjectCollection(references))
		{
			projects.AugmentIDEProjectInfo(project);
			// A reference whose artifact cannot be built is logged and skipped, so the remaining
			// references still contribute.
			foreach (var p in projects.AllReferencedProjects)
				try
				{
					var artifact = RemoteDebugPlugin.CreateDependentArtifact(p);
					if (artifact != null)
						artifacts.Add(artifact);
				}
				catch (System.Exception ex)
				{
					Logger.Instance.LogException(ex, $"failed to build deployable artifact for {target}");
				}
		}


		// A test container is written only when there is a context, an output file and a
		// configuration; the configuration is used as the settings file path.
		if (generationContext != null && !string.IsNullOrEmpty(generationContext.OutputFile) && !string.IsNullOrEmpty(configuration))
		{
			var testContainer = new VisualGDBTestContainer
			{
				SettingsFile = Path.GetFullPath(configuration),
				ExtendedInfo = new IDELevelProjectInfoForDebugging
				{
					TargetPath = project.TargetPath,
					SourceDirMappingsFromReferencedProjects = project.SourceDirMappingsFromReferencedProjects,
					AllNatvisFiles = new string[0],
					DependentArtifacts = artifacts,
				}
			};

			var coverage = new Generic.List<CodeCoverageInfo>();
			// Reuses coverage entries from test container files already written for referenced
			// projects; any file that fails to load is ignored.
			foreach (var p in references.EnsureNotNull())
			{
				if (!string.IsNullOrEmpty(p.TestContainerFile))
				{
					try
					{
						var container = XmlTools.LoadObject<VisualGDBTestContainer>(p.TestContainerFile, HostHelpers.HostTypes);
						if (container.ExtendedInfo?.CodeCoverage != null)
							coverage.AddRange(container.ExtendedInfo.CodeCoverage);
					}
					catch
					{
					}
				}
			}

			// The main project's own entry is inserted at index 0 so that it precedes the entries
			// from referenced projects.
			if (generationContext.GenerateCoverageReports)
			{
				var info = new CodeCoverageInfo { BuildTimeDirectoryIsLocal = true, Directories = new CoverageDirectorySet { BaseDirectoryOnWindowsMachine = generationContext.ProjectDir, BuildTimeDirectoryOnBuildMachine = generationContext.IntDir, RunTimeDirectoryOnTarget = generationContext.CoverageReportDirectory } };
				info.AdjustPaths();
				coverage.Insert(0, info);
			}


			// Marked as queried even when no coverage was found; in that case CodeCoverage stays
			// null.
			testContainer.ExtendedInfo.CodeCoverageForMainProjectQueried = true;
			if (coverage.Count > 0)
				testContainer.ExtendedInfo.CodeCoverage = coverage.ToArray();

			// Creates the output directory before saving, since it may not exist yet.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(generationContext.OutputFile)));
			XmlTools.SaveObject(testContainer, generationContext.OutputFile, HostHelpers.HostTypes);
		}

		return project;
	}
}
