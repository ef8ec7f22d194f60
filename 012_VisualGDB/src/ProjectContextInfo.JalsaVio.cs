using System;
using System.Collections.Generic;
using System.Linq;
using GalleRio;
using GalleRio.CppEngine;
using VisualGDB.Backend.Subsystems.Build.Make;
using ZalmeZa.Commands;

/// <summary>
/// What the Clang IntelliSense (JalsaVio) side of the package asks of a project context: the
/// profile of a configuration, the project's macros expanded in it, where a discovered header
/// directory is for the build, and adding such directories to the project.
/// </summary>
internal partial class ProjectContextInfo
{
	/// <summary>
	/// The IntelliSense profile of the configuration. A configuration of the add-in's MSBuild
	/// platform (msbuildPlatform) gets its flags from a design-time build; a makefile
	/// configuration from its IntelliSense include paths, defines and forced includes.
	/// Null when no profile can be made.
	/// </summary>
	public JalsaVioProfile BuildJalsaVioProfile(IProjectConfigurationView configuration, ICppLanguageService loader, bool msbuildPlatform)
	{
		if (configuration == null)
			throw new ArgumentNullException(nameof(configuration));
		if (msbuildPlatform)
			return IntelliSenseProfileBuilder.CreateJalsaVioProfile(configuration, this, loader);

		if (!(configuration.Settings is IMakeConfiguration make))
		{
			loader?.ReportLogLine(true, "The configuration " + configuration.Name + " is not a makefile configuration; no IntelliSense profile is made for it.");
			return null;
		}

		var flags = new List<string>();
		foreach (var dir in SplitList(make.IncludePaths))
			flags.Add("-I" + make.ExpandMacros(dir));
		foreach (var def in SplitList(make.PreprocessorDefinitions))
			flags.Add("-D" + make.ExpandMacros(def));
		foreach (var file in SplitList(make.ForcedIncludes))
		{
			flags.Add("-include");
			flags.Add(make.ExpandMacros(file));
		}

		var chunk = new CompilerFlagChunkForJalsaVio(flags);
		return new JalsaVioProfile
		{
			ProjectPath = configuration.Item.FullPath,
			ConfigurationAndPlatform = configuration.Project.NameIncludingPlatform,
			Timestamp = DateTime.Now,
			ProviderSpecificTag = ProjectSettings2?.SavedFileName,
			DefaultCFLAGS = chunk,
			DefaultCXXFLAGS = chunk,
		};
	}

	static IEnumerable<string> SplitList(string list)
	{
		return (list ?? "").Split(';').Select(s => s.Trim()).Where(s => s.Length > 0);
	}

	/// <summary>
	/// Expands the project's variables ($(Name)) in every flag of the profile: the default C and
	/// C++ flags and the per-file overrides.
	/// </summary>
	public void UpdateJalsaVioProfileMacros(JalsaVioProfile profile)
	{
		if (profile == null)
			return;
		var transformer = CommandTransformer;
		if (transformer == null)
			return;

		CompilerFlagChunkForJalsaVio Expand(CompilerFlagChunkForJalsaVio chunk) =>
			chunk == null ? null : new CompilerFlagChunkForJalsaVio(chunk.Flags.Select(f => f == null ? null : transformer.Transform(f)));

		profile.DefaultCFLAGS = Expand(profile.DefaultCFLAGS);
		profile.DefaultCXXFLAGS = Expand(profile.DefaultCXXFLAGS);
		foreach (var fc in profile.PerFileConfigurations ?? new JalsaVioProfile.PerFileConfiguration[0])
			if (fc.CompilerArgumentsOverride != null)
				fc.CompilerArgumentsOverride = new CompilerFlagsForJalsaVio(fc.CompilerArgumentsOverride.Sets.Select(Expand).ToArray());
	}

	/// <summary>
	/// A discovered header directory as the build sees it: a copy of a remote directory in the
	/// build machine's cache maps back to the remote path; any other directory is used as it is.
	/// </summary>
	public AutoDiscoveredDirectory MapDirectoryPath(string location)
	{
		string buildPath = null;
		var host = DefaultRemoteHost;
		if (location != null && RemoteHostSettings.IsValid(host))
			buildPath = BuildHelpers.Open(host, false)?.ResolveRemotePath(location, out _, out _);
		return new AutoDiscoveredDirectory { OriginalDirectory = location, BuildPath = buildPath ?? location };
	}

	/// <summary>
	/// True when the project is built by a makefile of the user's own (no make configuration of
	/// the add-in's generated makefiles is named), so that include directories can only be added
	/// for IntelliSense, not for the build.
	/// </summary>
	public bool IsUsingStandaloneMakefile()
	{
		return ProjectSettings2?.Build is MakeBuildSubsystemSettings make && string.IsNullOrEmpty(make.MakeConfigurationName);
	}

	/// <summary>
	/// Adds the directories to the configuration's IntelliSense include paths (their local
	/// form); with forBuild they are also added to the build's compiler flags (their build form)
	/// as a pending change, which FinishPendingChanges applies.
	/// </summary>
	public void AddIncludeDirectories(IEnumerable<AutoDiscoveredDirectory> directories, IProjectConfigurationView configuration, bool forBuild)
	{
		var dirs = (directories ?? Enumerable.Empty<AutoDiscoveredDirectory>()).Where(d => d != null).ToArray();
		if (dirs.Length == 0)
			return;

		if (configuration?.Settings is IMakeConfiguration make)
		{
			var paths = SplitList(make.IncludePaths).ToList();
			foreach (var d in dirs)
				if (d.OriginalDirectory != null && !paths.Contains(d.OriginalDirectory, StringComparer.InvariantCultureIgnoreCase))
					paths.Add(d.OriginalDirectory);
			make.IncludePaths = string.Join(";", paths);
			configuration.Save();
		}

		if (forBuild)
		{
			string includeFlags = string.Join(" ", dirs.Select(d => d.BuildPath ?? d.OriginalDirectory).Where(p => p != null).Select(p => p.Contains(" ") ? "\"-I" + p + "\"" : "-I" + p));
			var settings = new LinkerSettings
			{
				CompilerOptions = new TargetCompilerOptions { CommonFlags = includeFlags },
				Items = new ProjectRecord[0]
			};
			UpdateRecords(settings, configuration?.Name);
		}
	}

	/// <summary>Applies the pending changes (AddIncludeDirectories and others) to the project files.</summary>
	public void FinishPendingChanges(IProjectConfiguration project, IProjectConfigurationView configuration)
	{
		ApplyPendingChanges(project, configuration);
	}
}
