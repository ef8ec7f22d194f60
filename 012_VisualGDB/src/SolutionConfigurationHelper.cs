/*
 * Changes Visual Studio solution configurations for a project, through EnvDTE objects where that
 * works and otherwise by saving and closing the solution, editing its .sln file through
 * SolutionFile or line-by-line regexes, and opening it again. UpdateSolutionConfiguration finds or
 * adds a configuration, points the project's solution contexts at it, and falls back to
 * ModifySolutionConfiguration's file edit only when the automation assignment did not take.
 * RebuildSolutionSettings and RemovePlatformsFromSolutionFile work on the file alone. DTE
 * configuration objects taken before a close-and-reopen are looked up again afterwards, not
 * reused.
 */
using ObraVik.VSPackage;
using EnvDTE;
using EnvDTE80;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.IO;
using VisualGDB.VSPackage;

internal class SolutionConfigurationHelper
{
	/// <summary>
	/// Count of RebuildSolutionSettings calls currently inside Solution.Open; exposed through
	/// ReopenDepth so code reached during that open can see it is part of this reopen.
	/// </summary>
	private static int _reopenDepth;

	public static int ReopenDepth
	{
		get { return _reopenDepth; }
	}

	public static void UpdateSolutionConfiguration(Solution sln, ProjectHandle project, string name, string platform, bool switchConfig, out bool updated)
	{
		// With create set, a configuration with this name is reused if one exists on any platform,
		// else one is added, copied from the active configuration.
		SolutionConfiguration2 config = GetOrCreateSolutionConfiguration(sln, name, platform, true);
		if (config == null)
			throw new Exception("Cannot create a new configuration (" + name + ")");

		config.Activate();

		bool res = false;
		// res turns true only when a context would not accept the name, which is what triggers the
		// file rewrite below.
		UpdateProjectConfiguration(project, name, config, ref res);
		var matching = GetMatchingConfigurations(sln, name);
		// The name exists once per platform, so every same-named configuration gets the same
		// project mapping; config was done above and is skipped.
		if (matching.Count > 1)
		{
			foreach (SolutionConfiguration2 match in matching)
				if (match != config)
					UpdateProjectConfiguration(project, name, match, ref res);
		}

		if (res)
		{
			project.ProjectChanged();
			List<string> badProjects;
			// This closes and reopens the solution, which is why the configuration is fetched
			// again below instead of activating config.
			ModifySolutionConfiguration(sln, name, project.GetUniqueName(), out badProjects);
			if (badProjects != null && badProjects.Count > 0)
			{
				var sb = new StringBuilder();
				sb.Append("Warning: VisualKernel was unable to update solution configurations for the following projects:\r\n");
				foreach (var p in badProjects)
					sb.AppendFormat("\t{0}\r\n", Path.GetFileNameWithoutExtension(p));
				sb.Append("Please go to Configuration Manager and recheck configurations selected for those projects.");
				ErrorReporter2.ShowWarning(sb.ToString());
			}

			SolutionConfiguration2 switchTo = GetOrCreateSolutionConfiguration(sln, name,platform, false);
			if(switchTo != null)
				switchTo.Activate();
		}
		updated = res;
	}

	/// <summary>
	/// Returns false without touching anything when any configuration already uses this platform.
	/// </summary>
	public static bool TryAddPlatform(DTE dte, string platform, IEnumerable<string> configurations, bool clearExisting = false, Action saveAction = null)
	{
		var solutionBuild = dte.Solution.SolutionBuild as SolutionBuild2;
		if (solutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>().FirstOrDefault(c => c.PlatformName == platform) != null)
			return false;

		return RebuildSolutionSettings(dte, new[] { platform }, configurations, null, null, clearExisting, saveAction);
	}

	/// <summary>
	/// Always returns true when it completes; an exception after the solution is closed and before
	/// the final Open leaves it closed.
	/// </summary>
	public static bool RebuildSolutionSettings(DTE dte, IEnumerable<string> platforms, IEnumerable<string> configurations, IEnumerable<string> platformsToRemove, IEnumerable<string> configurationsToRemove, bool clearExisting = false, Action saveAction = null)
	{
		// Saving first makes the file on disk current before it is parsed; saveAction replaces the
		// default SaveAs to the same path.
		if (saveAction != null)
			saveAction();
		else
			dte.Solution.SaveAs(dte.Solution.FullName);

		foreach (Project project in new DebuggerToolHost.ProjectEnumerator(dte).AllProjects)
			project.Save("");

		string path = dte.Solution.FullName;
		dte.Solution.Close(false);

		var solutionFile = new SolutionFile(path);
		// Taken before clearExisting empties the tables, so names from removed platforms still
		// seed new ones: Debug and Release under Win32, plus platform ARM with clearExisting,
		// gives ARM with Debug and Release and no Win32.
		string[] existingConfigurations = solutionFile.Platforms.Values.SelectMany(p => p.Values).Select(c => c.Name).Distinct().ToArray();

		if (clearExisting)
		{
			solutionFile.Platforms.Clear();
			solutionFile.ConfigurationKeys.Clear();
		}

		foreach (string platform in platforms)
		{
			var entry = new SolutionFile.ProjectEntry { Name = platform };
			foreach (string configuration in existingConfigurations)
			{
				entry[configuration] = CreateConfigurationEntry(solutionFile, entry, configuration);
				solutionFile.ConfigurationKeys.Add(new SolutionFile.ConfigurationKey(configuration + "|" + platform));
			}
			solutionFile.Platforms[platform] = entry;
		}

		if (configurations != null)
		{
			// Snapshot of keys before this loop; with configurations {Debug, Test} on Win32 and
			// ARM, only those of Debug|Win32, Test|Win32, Debug|ARM, Test|ARM not already present
			// are added.
			var existingKeys = DataExtensions.ToHashSet(solutionFile.ConfigurationKeys.Select(k => k.Text), null);
			foreach (var platform in solutionFile.Platforms)
			{
				foreach (string configuration in configurations)
				{
					if (!platform.Value.ContainsKey(configuration))
						platform.Value[configuration] = CreateConfigurationEntry(solutionFile, platform.Value, configuration);

					string key = configuration + "|" + platform.Key;
					if (!existingKeys.Contains(key))
						solutionFile.ConfigurationKeys.Add(new SolutionFile.ConfigurationKey(key));
				}
			}
		}

		if (platformsToRemove != null)
		{
			foreach (string platform in platformsToRemove)
				solutionFile.Platforms.Remove(platform);
		}

		if (configurationsToRemove != null)
		{
			foreach (var entry in solutionFile.Platforms.Values)
				foreach (string configuration in configurationsToRemove)
					entry.Remove(configuration);
		}

		if (platformsToRemove != null || configurationsToRemove != null)
		{
			var removedPlatforms = DataExtensions.ToHashSet(DataExtensions.EnsureNotNull(platformsToRemove), null);
			var removedConfigurations = DataExtensions.ToHashSet(DataExtensions.EnsureNotNull(configurationsToRemove), null);
			// Walks backwards so RemoveAt does not shift entries not yet visited.
			for (int i = solutionFile.ConfigurationKeys.Count - 1; i >= 0; i--)
			{
				// Keys have the form configuration|platform; a key that does not split into two
				// parts is kept.
				var parts = AddressParser.SplitPair(solutionFile.ConfigurationKeys[i].Text, '|', null, null);
				if (parts.Key != null && parts.Value != null)
				{
					// A key goes if either half was removed, so removing platform ARM drops
					// Debug|ARM and Release|ARM.
					if (removedConfigurations.Contains(parts.Key) || removedPlatforms.Contains(parts.Value))
						solutionFile.ConfigurationKeys.RemoveAt(i);
				}
			}
		}

		solutionFile.Save();
		try
		{
			// The counter is raised only for the duration of Open and lowered in finally even if
			// Open throws.
			Interlocked.Increment(ref _reopenDepth);
			dte.Solution.Open(path);
		}
		finally
		{
			Interlocked.Decrement(ref _reopenDepth);
		}
		return true;
	}

	private static SolutionFile.ConfigurationEntry CreateConfigurationEntry(SolutionFile solutionFile, SolutionFile.ProjectEntry platform, string name)
	{
		var entry = new SolutionFile.ConfigurationEntry { Name = name, Parent = platform };
		foreach (SolutionFile.ProjectLink project in solutionFile.Projects)
		{
			// Only projects of this package's project type or AdvancedProjectFactory's type get
			// ActiveCfg and Build.0 settings; other projects get no entry in the new
			// configuration.
			if (project.TypeGuid == SolutionEventSink.ProjectTypeGuid || project.TypeGuid == typeof(AdvancedProjectFactory).GUID)
			{
				entry[project.ProjectGuid] = new SolutionFile.ProjectConfigurations
				{
					Settings = new Dictionary<string, SolutionFile.ConfigurationSetting>
					{
						{ "ActiveCfg", new SolutionFile.ConfigurationSetting(project, entry, "ActiveCfg") },
						{ "Build.0", new SolutionFile.ConfigurationSetting(project, entry, "Build.0") }
					}
				};
			}
		}
		return entry;
	}

	/// <summary>
	/// filter returns true for platforms to strip. Every exception is swallowed, so on failure the
	/// file may simply be left as it was.
	/// </summary>
	public static void RemovePlatformsFromSolutionFile(DTE sln, Predicate<string> filter)
	{
		try
		{
			var configurationsToRemove = new List<SolutionConfiguration2>();
			var platformsToRemove = new Dictionary<string, bool>();
			foreach (SolutionConfiguration2 config in SequenceHelper.Snapshot(SequenceHelper.Cast<SolutionConfiguration2>(sln.Solution.SolutionBuild.SolutionConfigurations)))
			{
				if (!filter(config.PlatformName))
					configurationsToRemove.Add(config);
				else
					platformsToRemove[config.PlatformName] = true;
			}


			// Edits only when at least two configurations stay and at least one platform matches,
			// e.g. Debug|Win32 and Release|Win32 kept with Debug|ARM matched.
			if (configurationsToRemove.Count < 2 || platformsToRemove.Count <= 0)
				return;

			string file = sln.Solution.FullName;
			// Close(true) saves first, so the lines read below are current.
			sln.Solution.Close(true);
			try
			{
				var lines = new List<string>();

				//Sample:
				//GlobalSection(SolutionConfigurationPlatforms) = preSolution
				//	Debug|Any CPU = Debug|Any CPU
				//	Debug|x86 = Debug|x86
				//  Debug|VisualGDB = Debug|VisualGDB
				//EndGlobalSection
				Regex globalSectionStart = new Regex(@"^[ \t]*GlobalSection\(SolutionConfigurationPlatforms\)[ \t]+=[ \t]+preSolution[ \t]*$");
				Regex globalSectionEnd = new Regex(@"^[ \t]*EndGlobalSection[ \t]*$");
				// Captures the four halves of "A|B = C|D"; a line is dropped only when both sides
				// are identical and the platform is one being removed.
				Regex readEntry = new Regex(@"^[ \t]*([^|]+)\|([^|]+)[ \t]+=[ \t]+([^|]+)\|([^|]+)[ \t]*$");

				bool inGlobalSection = false;
				bool globalSectionSeen = false;
				foreach (var line in File.ReadAllLines(file))
				{
					// Only the first SolutionConfigurationPlatforms section is filtered; later
					// sections and every other line are copied unchanged.
					if (!globalSectionSeen && globalSectionStart.IsMatch(line))
						inGlobalSection = globalSectionSeen = true;
					else if (inGlobalSection)
					{
						if (globalSectionEnd.IsMatch(line))
							inGlobalSection = false;
						else
						{
							var m = readEntry.Match(line);
							if (m.Success && m.Groups[1].Value == m.Groups[3].Value && m.Groups[2].Value == m.Groups[4].Value && platformsToRemove.ContainsKey(m.Groups[2].Value))
								continue;
                        }
					}
					lines.Add(line);
				}

				File.WriteAllLines(file, lines.ToArray());
			}
			finally
			{
				// The solution is reopened even if reading or writing the file failed.
				sln.Solution.Open(file);
			}
		}
		catch { }
	}

	private static void UpdateProjectConfiguration(ProjectHandle project, string name, SolutionConfiguration2 config, ref bool changed)
	{
		var contexts = config.SolutionContexts;
		// DTE collections are 1-based; an exception on one context is swallowed so the others are
		// still updated.
		for (int c = 1, count = contexts.Count; c <= count; ++c)
		{
			try
			{
				var item = contexts.Item(c);
				if (StringComparer.CurrentCultureIgnoreCase.Compare(item.ProjectName, project.GetUniqueName()) == 0)
				{
					item.ShouldBuild = true;
					item.ConfigurationName = name;
					// The name is read back: changed is set only when the assignment did not take,
					// and the current value is written back.
					if (item.ConfigurationName != name)
					{
						changed = true;
						item.ConfigurationName = item.ConfigurationName;
					}
				}
			}
			catch { }
		}
	}

	/// <summary>
	/// Sets whether the solution configuration name|platform builds the project; changed tells
	/// whether the flag was different before. A configuration or project the solution does not have
	/// throws.
	/// </summary>
	public static void SetProjectBuildFlag(Solution sln, ProjectHandle project, string name, string platform, bool shouldBuild, out bool changed)
	{
		SolutionConfiguration2 config = GetOrCreateSolutionConfiguration(sln, name, platform, false);
		// A non-null platform is checked again because the lookup can fall back to a same-named
		// configuration on another platform.
		if (config == null || (platform != null && config.PlatformName != platform))
			throw new Exception("The solution has no configuration " + name + "|" + platform);

		string uniqueName = project.GetUniqueName();
		var contexts = config.SolutionContexts;
		for (int c = 1, count = contexts.Count; c <= count; ++c)
		{
			var item = contexts.Item(c);
			if (StringComparer.CurrentCultureIgnoreCase.Compare(item.ProjectName, uniqueName) != 0)
				continue;
			// Only the first context whose project name matches, ignoring case, is checked and
			// updated.
			changed = item.ShouldBuild != shouldBuild;
			if (changed)
				item.ShouldBuild = shouldBuild;
			return;
		}
		throw new Exception("The configuration " + name + "|" + platform + " has no entry for " + uniqueName);
	}

	private static SolutionConfiguration2 GetOrCreateSolutionConfiguration(Solution sln, string name, string requestedPlatform, bool create)
	{
		string currentPlatform = null, currentName = null;
		if (sln.SolutionBuild.ActiveConfiguration != null)
		{
			currentName = sln.SolutionBuild.ActiveConfiguration.Name;
			currentPlatform = ((SolutionConfiguration2)sln.SolutionBuild.ActiveConfiguration).PlatformName;
		}

		SolutionConfiguration2 firstConfig = null;
		// Returns the configuration with this name on requestedPlatform, or on the active platform
		// when requestedPlatform is null; failing that, the last same-named one seen: for
		// Debug|Win32 and Debug|x64 with ARM requested, Debug|x64.
		foreach (SolutionConfiguration2 c in sln.SolutionBuild.SolutionConfigurations)
		{
			if (c.Name == name)
			{
				firstConfig = c;
				if (c.PlatformName == (requestedPlatform ?? currentPlatform))
					return c;
			}
		}

		if (firstConfig != null)
			return firstConfig;

		if (!create)
			return null;

		// Copies the active configuration's name; false asks for no new project-level
		// configurations.
		return (SolutionConfiguration2)sln.SolutionBuild.SolutionConfigurations.Add(name, currentName, false);
	}

	private static List<SolutionConfiguration2> GetMatchingConfigurations(Solution sln, string name)
	{
		var res = new List<SolutionConfiguration2>();

		foreach (SolutionConfiguration2 c in sln.SolutionBuild.SolutionConfigurations)
		{
			if (c.Name == name)
			{
				res.Add(c);
			}
		}

		return res;
	}

	private static void ModifySolutionConfiguration(Solution sln, string name, string guid, out List<string> badProjects)
	{
		// guid is handed to FindProject and its file name is reported; UpdateSolutionConfiguration
		// passes the project's unique name here. badProjects stays null on success.
		string slnFile = sln.FullName;
		if (!File.Exists(slnFile))
			throw new Exception("Solution file does not exist: " + slnFile);

		sln.Close(true);
		badProjects = null;
		try
		{
			var parser = new SolutionFile(slnFile);
			SolutionFile.ProjectLink project = parser.FindProject(guid);
			if (project == null)
			{
				badProjects = new List<string>();
				badProjects.Add(Path.GetFileName(guid));
				// Returning skips Save, but finally still reopens the solution.
				return;
			}

			int badProjectCount = 0;
			foreach (var configuration in parser.Platforms.Values)
			{
				SolutionFile.ConfigurationEntry c;
				// A platform without this configuration name counts as a failure and gets no
				// section.
				if (!configuration.TryGetValue(name, out c))
				{
					badProjectCount++;
					continue;
				}

				SolutionFile.ProjectConfigurations section;
				if (!c.TryGetValue(project.ProjectGuid, out section))
					section = new SolutionFile.ProjectConfigurations { Configuration = c, Project = project };

				section.SetActiveConfiguration(name);
			}

			if (badProjectCount > 0)
			{
				badProjects = new List<string>();
				badProjects.Add(Path.GetFileName(guid));
			}

			parser.Save();
		}
		finally
		{
			sln.Open(slnFile);
		}
	}

	public static void ApplyBuildFlags(Solution sln, Dictionary<string, bool> projectsToSolutionBuildEnabled, string configuration)
	{
		// platform null prefers the active platform, and a missing configuration is created.
		// Dictionary keys are compared with solution-context project names; projects absent from
		// it keep their flag.
		var cfg = GetOrCreateSolutionConfiguration(sln, configuration, null, true);
		var contexts = cfg.SolutionContexts;
		for (int c = 1, count = contexts.Count; c <= count; ++c)
		{
			try
			{
				var item = contexts.Item(c);
				bool val;
				if (projectsToSolutionBuildEnabled.TryGetValue(item.ProjectName, out val))
					item.ShouldBuild = val;
			}
			catch { /* Some items are inaccessible */ }
		}
	}
}
