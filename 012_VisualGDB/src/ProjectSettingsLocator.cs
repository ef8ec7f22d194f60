/*
 * Finds Visual Studio projects through the DTE automation model and works out the launch settings
 * for a project and configuration. Searches descend recursively into projects whose Kind equals
 * one fixed GUID, looking through their items for nested projects. GetLaunchSettings takes the
 * configuration and platform from a "config|platform" string or from the active solution context.
 * It then computes the settings through ComputeLaunchSettings and GetProjectActiveConfiguration.
 * Two static caches are shared: the settings-or-error cache keyed by project file path, and a
 * single-entry cache of the last project found by unique name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using EnvDTE;
using System.Diagnostics.CodeAnalysis;
using Microsoft.VisualStudio.VCProjectEngine;
using GalleRio;
using Microsoft.VisualStudio.Shell;
using System.Windows.Forms;
using Microsoft.VisualStudio;

internal class ProjectSettingsLocator
{
	/// <summary>
	/// Keyed by project file path. Each entry holds either settings or the exception thrown while
	/// computing them, plus the file's last write time and the "config|platform" key it was built
	/// for.
	/// </summary>
	static Dictionary<string, SettingsCacheEntry> s_cachedProjectInfo = new Dictionary<string, SettingsCacheEntry>();

	class ProjectCacheEntry
	{
		public string lastUniqueName;
		public EnvDTE.Project project;
	}

	struct SettingsCacheEntry
	{
		public DateTime timestamp;
		public LaunchSettings settings;
		public Exception error;
		public string configKey;
	}

	/// <summary>
	/// Remembers only the last project found by FindProjectByName. Access is guarded by locking on
	/// this object.
	/// </summary>
	static ProjectCacheEntry cache = new ProjectCacheEntry();

	/// <summary>
	/// Searches depth-first: a nested project of the fixed container Kind is searched before its
	/// own unique name is compared. Returns null when nothing matches.
	/// </summary>
	static Project FindProjectByUniqueName(Project parent, string n)
	{
		foreach (EnvDTE.ProjectItem pi in parent.ProjectItems)
			if (pi.Object is Project)
			{
				Project p = (Project)pi.Object;
				if (p.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
				{
					Project ret = FindProjectByUniqueName(p, n);
					if (ret != null)
						return ret;
				}

				if (p.UniqueName == n)
					return p;
			}

		return null;
	}

	/// <summary>
	/// Tries the first active solution project, then the only project if the solution has exactly
	/// one, then the first startup project. Returns null if no solution is open or nothing is
	/// found.
	/// </summary>
	public static Project GetStartupProject(DTE d)
	{
		if (d.Solution == null || !d.Solution.IsOpen)
			return null;

		object[] projects = (object[])d.ActiveSolutionProjects;
		if (projects == null || projects.Length < 1)
		{
			if (d.Solution.Projects.Count == 1)	//Use the only project available 
				return d.Solution.Projects.Item(1);

			projects = (object[])d.Solution.SolutionBuild.StartupProjects;
			if (projects == null || projects.Length < 1)
				return null;
			// A startup entry that is not a Project is converted to a string and looked up by
			// unique name.
			return projects[0] as Project ?? FindProjectByName(d.Solution, projects[0]);
		}

		return projects[0] as Project;
	}

	static EnvDTE.Project FindProjectByName(Solution s, object name)
	{
        string name0 = name.ToString();

		lock (cache)
			if (cache.lastUniqueName == name0 && cache.project != null)
				try
				{
					// Reading FullName checks that the cached project object still responds. If
					// the read throws, the cache is cleared and a full search follows.
					string temp = cache.project.FullName;
					return cache.project;
				}
				catch
				{
					cache.project = null;
					cache.lastUniqueName = null;
				}

		// Top-level projects are matched by unique name. Containers of the fixed Kind are searched
		// through FindProjectByUniqueName, and a hit from either path is stored in the cache.
		foreach (Project p in GetAllProjects(s.DTE))
			if (p.UniqueName == name0)
			{
				lock (cache)
				{
					cache.lastUniqueName = name0;
					cache.project = p;
					return p;
				}
			}
			else if (p.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
			{
				Project ret = FindProjectByUniqueName(p, name0);
				if (ret != null)
				{
					cache.lastUniqueName = name0;
					cache.project = ret;
					return ret;
				}
			}

		return null;
	}

	public static Project GetRequiredStartupProject(DTE dte)
	{
		// Throws if the solution has no startup projects or if the first one cannot be found by
		// name.
		object[] activeConfiguration = (object[])dte.Solution.SolutionBuild.StartupProjects;
		if (activeConfiguration == null)
			throw new System.Exception("The current solution has no startup projects");
		if (activeConfiguration.Length < 1)
			throw new System.Exception("The current solution has no startup projects");

		Project currentProject = FindProjectByName(dte.Solution, activeConfiguration[0]);
		if (currentProject == null)
			throw new System.Exception("Cannot find a project for " + activeConfiguration[0]);
		return currentProject;
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We intentionally rethrow the exception if the caller requests")]
	public static LaunchSettings GetLaunchSettings(Project p, bool rethrow, string desiredConfig = null)
	{
		try
		{
			if (p == null)
			{
				if (rethrow)
					throw new System.Exception("Trying to get launch settings for an empty project");
				return new LaunchSettings();
			}

			// A ProjectAdapter whose Object is a ProjectHierarchy skips configuration lookup. Its
			// full name serves as both Manager and Config, and nothing is cached.
			ProjectAdapter vcp = p as ProjectAdapter;
			if (vcp != null)
			{
				ProjectHierarchy mp = vcp.Object as ProjectHierarchy;
				if (mp != null)
					return new LaunchSettings() { Manager = vcp.FullName, Config = vcp.FullName };
			}

			string path = p.FullName;
			string configName, platform;

			if (desiredConfig != null)
			{
				var tmp = AddressParser.SplitAroundFirstOccurence(desiredConfig, '|', null, null);
				configName = tmp.Key;
				platform = tmp.Value;
			}
			else
			{
				SolutionContext desired = GetActiveSolutionContext(p.DTE, p);

				if (desired == null)
				{
					if (rethrow)
						throw new System.Exception("Cannot determine the current configuration for " + p.FullName);
					return new LaunchSettings();
				}
				configName = desired.ConfigurationName;
				platform = desired.PlatformName;
			}

			// The cache key joins configuration and platform, so "Debug" and "Win32" give
			// "Debug|Win32".
			string activeKey = configName + "|" + platform;

			SettingsCacheEntry cached;
			bool valid;

			// An entry is reused only if it was built for the same key and the project file still
			// exists with an unchanged last write time. Editing the project file or switching
			// configuration forces recomputation.
			lock (s_cachedProjectInfo)
				valid = s_cachedProjectInfo.TryGetValue(path, out cached) &&
					cached.configKey == activeKey &&
					File.Exists(path) &&
					File.GetLastWriteTime(path) == cached.timestamp;

		    // A cached ObjectDisposedException is not reused, so that failure is retried on the
		    // next call.
		    if (valid && cached.error is ObjectDisposedException)
		        valid = false;

            if (!valid)
			{
				try
				{
					// Failures are cached like results. Until the file or key changes, later calls
					// rethrow the same exception or return empty settings without recomputing.
					cached = new SettingsCacheEntry() { settings = ComputeLaunchSettings(p, configName, platform) };
				}
				catch (Exception e)
				{
					cached = new SettingsCacheEntry() { error = e };
				}

				cached.timestamp = File.GetLastWriteTime(path);
				cached.configKey = activeKey;

				lock (s_cachedProjectInfo)
					s_cachedProjectInfo[path] = cached;
			}

			if (cached.error != null)
			{
				if (rethrow)
					throw cached.error;
				else
					return new LaunchSettings();
			}

			return cached.settings;
		}
		catch
		{
			// This also catches exceptions from the DTE calls outside the inner try. With rethrow
			// false, every failure ends in an empty LaunchSettings, never null.
			if (rethrow)
				throw;
			return new LaunchSettings();
		}
	}

	/// <summary>
	/// A .vgdbcmake project is its own settings file. Otherwise the path comes from
	/// GetProjectActiveConfiguration. If that is null or does not end in .vkrnlsettings, the path
	/// is rebuilt from the part of the project path before its last '.'. For example, C:\p\App with
	/// configuration Debug gives C:\p\App-Debug.vkrnlsettings, and the platform is not part of that
	/// path.
	/// </summary>
	private static LaunchSettings ComputeLaunchSettings(Project p, string targetCfg, string targetPlatform)
	{
		string cfg;
		if (p.FullName.EndsWith(".vgdbcmake", StringComparison.InvariantCultureIgnoreCase))
			cfg = p.FullName;
		else
		{
			cfg = GetProjectActiveConfiguration(p, targetCfg + "|" + targetPlatform);

			if (cfg == null || !cfg.EndsWith(".vkrnlsettings", StringComparison.InvariantCultureIgnoreCase))
			{
				Diagnostics2.Log.WriteLine("Project output is not a settings file (" + cfg + "). Guessing settings file path from project name.");

				string withoutExt = AddressParser.GetPrefixBeforeLast(p.FullName, '.', null);
				if (withoutExt == null)
					throw new Exception("Project full path (" + p.FullName + ") contains no extension");

				cfg = withoutExt + "-" + targetCfg + ".vkrnlsettings";
			}
		}

		return new LaunchSettings() { Manager = p.FullName, Config = cfg, ConfigName = targetCfg, Platform = targetPlatform };
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We assume that any exception and any default value means that there is no active context")]
	public static SolutionContext GetActiveSolutionContext(DTE dte, Project p)
	{
		// Any failure inside FindSolutionContext makes this return null rather than throw.
		return FindSolutionContext(dte.Solution.SolutionBuild.ActiveConfiguration, p);
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We assume that any exception and any default value means that there is no active context")]
	public static SolutionContext FindSolutionContext(SolutionConfiguration config, Project p)
	{
		ProgressNotifications.SearchTrace tracer = null;
		try
		{
			if (tracer != null) tracer.Log("Searching for active configuration for " + p.UniqueName + "...");
			if (config == null)
				return null;
			SolutionContexts ctx = config.SolutionContexts;

			try
			{
				if (tracer != null) tracer.Log("Trying fast lookup...");
				// First tries a direct lookup by the project's unique name. A null result or an
				// exception falls through to the linear scan.
				SolutionContext ret = ctx.Item(p.UniqueName);

				if (ret != null)
				{
					if (tracer != null) tracer.Log("Found! Configuration name = " + ret.ConfigurationName);
					return ret;
				}
			}
			catch (Exception e)
			{
				if (tracer != null) tracer.HandleException(e, "Fast lookup failed");
			}

			int pcount = ctx.Count;

			// The contexts collection is indexed from 1. Contexts with an empty configuration name
			// are skipped, names are compared ignoring case, and an item that throws is skipped.
			for (int i = 1; i <= pcount; i++)
				try
				{
					SolutionContext curContext = ctx.Item(i);
					if (tracer != null) tracer.Log("Trying " + curContext.ProjectName + "...");

					if (curContext.ConfigurationName == "")
						continue;

					if (string.Compare(curContext.ProjectName, p.UniqueName, StringComparison.CurrentCultureIgnoreCase) == 0)
					{
						if (tracer != null) tracer.Log("Match! Configuration name = " + curContext.ConfigurationName);
						return curContext;
					}
				}
				catch (Exception e)
				{
					if (tracer != null) tracer.HandleException(e, string.Format("Failed to query solution context #{0}", i));
					continue;
				}
		}
		catch (Exception e)
		{
			if (tracer != null) tracer.HandleException(e, "Failed to locate active configuration context");
		}

		if (tracer != null) tracer.Log("No matching configuration context found");
		return null;
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception disqualifies the project from matching")]
	public static Project FindProjectRecursive(DTE dte, Project cur, ProjectFilter<bool, Project> match)
	{
		try
		{
			if (match(cur))
				return cur;
		}
		catch
		{ }

		if (cur.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
			foreach (EnvDTE.ProjectItem pi in cur.ProjectItems)
				if (pi.Object is Project)
				{
					Project p = (Project)pi.Object;
					Project ret = FindProjectRecursive(dte, p, match);
					if (ret != null)
						return ret;
				}

		return null;
	}

	/// <summary>
	/// Yields top-level projects by 1-based index, skipping any index that throws or returns null.
	/// Evaluation is lazy, so each enumeration queries DTE again.
	/// </summary>
	private static IEnumerable<Project> GetAllProjects(DTE dte)
	{
		int count = dte.Solution.Projects.Count;
		for (int i = 0; i < count; i++)
		{
			Project project = null;

			try
			{
				project = dte.Solution.Projects.Item(i + 1);
			}
			catch
			{
				continue;
			}

			if (project == null)
				continue;

			yield return project;
		}
	}

	public struct ProjectConfigurationPair
	{
		public Project Project;
		public EnvDTE.Configuration Configuration;
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception disqualifies the project from matching")]
	public static ProjectConfigurationPair FindProjectByConfigSettingsFile(DTE dte, string path)
	{
		ProjectConfigurationPair ret = new ProjectConfigurationPair();

		// Every configuration of every project is tried, comparing the full path of its computed
		// settings file with path, ignoring case. The return of FindProjectRecursive is discarded,
		// so ret holds the last match stored, and an empty pair means none.
		foreach (Project p in GetAllProjects(dte))
			FindProjectRecursive(dte, p, proj =>
				{
					try
					{
						if (proj.ConfigurationManager == null)
							return false;

						for (int i = 0; i < proj.ConfigurationManager.Count; i++)
							try
							{
								// Configurations are indexed from 1 and requested with an empty
								// platform name.
								EnvDTE.Configuration conf = proj.ConfigurationManager.Item(i + 1, "");
								LaunchSettings pi = ComputeLaunchSettings(proj, conf.ConfigurationName, conf.PlatformName);
								if (string.IsNullOrEmpty(pi.Config))
									continue;

								if (string.Compare(Path.GetFullPath(pi.Config), Path.GetFullPath(path), StringComparison.InvariantCultureIgnoreCase) == 0)
								{
									ret.Project = proj;
									ret.Configuration = conf;
								    return true;
								}
							}
							catch (Exception e)
							{
								Diagnostics2.Log.Handle(e, "Failed to query settings file for a configuration");
							}
					}
					catch (Exception e)
					{
						Diagnostics2.Log.Handle(e, "Failed to query settings file for a project");
					}

					return false;
				});

		return ret;
	}

	public static Project FindProjectBySettingsName(DTE dte, string settingsFile)
	{
		foreach (Project p in GetAllProjects(dte))
		{
			Project ret = FindProjectRecursive(dte, p, proj =>
			{
				// Uses rethrow false, so a project whose settings fail yields empty settings
				// instead of stopping the search. The comparison ignores case.
				string pi = ProjectSettingsLocator.GetLaunchSettings(proj, false).Config;

				return string.Compare(pi, settingsFile, true) == 0;
			});

			if (ret != null)
				return ret;
		}

		return null;
	}

	public static Project FindProjectByFullPath(DTE dte, string fullPath)
	{
		if (fullPath == null)
			return null;

		foreach (Project p in GetAllProjects(dte))
		{
			// Full paths are compared ignoring case. The first depth-first match under any
			// top-level project wins.
			Project ret = FindProjectRecursive(dte, p, proj => StringComparer.InvariantCultureIgnoreCase.Compare(proj.FullName, fullPath) == 0);

			if (ret != null)
				return ret;
		}

		return null;
	}

	[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Any exception disqualifies the project from matching")]
	static string GetProjectActiveConfiguration(Project p, string desiredConfig)
	{
		try
		{
			ConfigurationSet configSet = ConfigurationResolver.WrapProject(p.DTE.Solution, p);

			var config = configSet.Configurations.First(c => c.NameIncludingPlatform == desiredConfig);

			if (config is IMakeConfiguration)
				return config.ExpandMacros((config as IMakeConfiguration).MainExecutable);

			string ret = config.ExpandMacros("$(VisualGDBSettingsFile)");
			if (!string.IsNullOrEmpty(ret))
			{
				if (!Path.IsPathRooted(ret))
					ret = Path.Combine(Path.GetDirectoryName(p.FullName), ret);

				return ret;
			}

			return null;
		}
		catch (Exception e)
		{
			Diagnostics2.Log.Handle(e, "Failed to determine project output");
			return null;
		}
	}
}
