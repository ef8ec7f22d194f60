using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// A solution (.sln) file opened for editing its configurations: the projects it lists, the
/// solution configurations ("Configuration|Platform" keys) and, per platform and configuration,
/// which project configuration each project builds. Save writes the two configuration sections
/// back and keeps every other line of the file as it was.
/// </summary>
internal class SolutionFile
{
	private const string SolutionConfigurationsSection = "SolutionConfigurationPlatforms";
	private const string ProjectConfigurationsSection = "ProjectConfigurationPlatforms";

	private static readonly Regex ProjectLine = new Regex("^Project\\(\"(?<type>[^\"]*)\"\\)\\s*=\\s*\"(?<name>[^\"]*)\"\\s*,\\s*\"(?<path>[^\"]*)\"\\s*,\\s*\"(?<guid>[^\"]*)\"", RegexOptions.Compiled);
	private static readonly Regex SectionStart = new Regex("^\\s*GlobalSection\\((?<name>[^)]*)\\)\\s*=\\s*(?<when>\\S+)", RegexOptions.Compiled);
	private static readonly Regex ProjectConfigLine = new Regex("^\\s*(?<guid>\\{[^}]*\\})\\.(?<cfg>[^|]*)\\|(?<platform>[^.=]*?)\\.(?<setting>[^=]*?)\\s*=\\s*(?<value>.*?)\\s*$", RegexOptions.Compiled);

	private readonly string _Path;
	private readonly List<string> _Lines;

	public readonly List<ProjectLink> Projects = new List<ProjectLink>();

	/// <summary>The solution configurations, "Configuration|Platform".</summary>
	public readonly List<ConfigurationKey> ConfigurationKeys = new List<ConfigurationKey>();

	/// <summary>Project configuration mappings by platform, then configuration, then project GUID.</summary>
	public readonly Dictionary<string, ProjectEntry> Platforms = new Dictionary<string, ProjectEntry>(StringComparer.OrdinalIgnoreCase);

	public SolutionFile(string path)
	{
		_Path = path;
		_Lines = File.ReadAllLines(path).ToList();
		Parse();
	}

	private void Parse()
	{
		string section = null;
		ProjectLink currentProject = null;
		bool inDependencies = false;
		foreach (string line in _Lines)
		{
			var m = ProjectLine.Match(line);
			if (m.Success)
			{
				Guid.TryParse(m.Groups["type"].Value, out var typeGuid);
				Projects.Add(currentProject = new ProjectLink { TypeGuid = typeGuid, Name = m.Groups["name"].Value, Path = m.Groups["path"].Value, ProjectGuid = m.Groups["guid"].Value.ToUpperInvariant() });
				continue;
			}

			// Inside a project block, "ProjectSection(ProjectDependencies)" lists the projects it
			// is built after, one "{GUID} = {GUID}" line each.
			if (currentProject != null)
			{
				string trimmed = line.Trim();
				if (trimmed == "EndProject")
				{
					currentProject = null;
					inDependencies = false;
				}
				else if (trimmed.StartsWith("ProjectSection(ProjectDependencies)", StringComparison.Ordinal))
					inDependencies = true;
				else if (trimmed == "EndProjectSection")
					inDependencies = false;
				else if (inDependencies)
				{
					int eq = trimmed.IndexOf('=');
					if (Guid.TryParse((eq < 0 ? trimmed : trimmed.Substring(0, eq)).Trim(), out var dependency))
						currentProject.Dependencies.Add(dependency);
				}
				continue;
			}

			var s = SectionStart.Match(line);
			if (s.Success)
			{
				section = s.Groups["name"].Value;
				continue;
			}
			if (line.Trim() == "EndGlobalSection")
			{
				section = null;
				continue;
			}

			if (section == SolutionConfigurationsSection)
			{
				int eq = line.IndexOf('=');
				string key = (eq < 0 ? line : line.Substring(0, eq)).Trim();
				if (key.Length > 0)
					ConfigurationKeys.Add(new ConfigurationKey(key));
			}
			else if (section == ProjectConfigurationsSection)
			{
				var c = ProjectConfigLine.Match(line);
				if (!c.Success)
					continue;
				string guid = c.Groups["guid"].Value.ToUpperInvariant();
				var project = FindProject(guid) ?? new ProjectLink { ProjectGuid = guid };
				string platformName = c.Groups["platform"].Value;
				string configurationName = c.Groups["cfg"].Value;

				if (!Platforms.TryGetValue(platformName, out var platform))
					Platforms[platformName] = platform = new ProjectEntry { Name = platformName };
				if (!platform.TryGetValue(configurationName, out var configuration))
					platform[configurationName] = configuration = new ConfigurationEntry { Name = configurationName, Parent = platform };
				if (!configuration.TryGetValue(guid, out var projectConfigurations))
					configuration[guid] = projectConfigurations = new ProjectConfigurations { Configuration = configuration, Project = project };

				string settingName = c.Groups["setting"].Value;
				projectConfigurations.Settings[settingName] = new ConfigurationSetting(project, configuration, settingName) { Value = c.Groups["value"].Value };
			}
		}
	}

	/// <summary>The project with the GUID (braces optional, any case), or null.</summary>
	public ProjectLink FindProject(string guid)
	{
		if (string.IsNullOrEmpty(guid))
			return null;
		string normalized = guid.Trim().ToUpperInvariant();
		if (!normalized.StartsWith("{"))
			normalized = "{" + normalized + "}";
		return Projects.FirstOrDefault(p => string.Equals(p.ProjectGuid, normalized, StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>The project with the GUID, or null.</summary>
	public ProjectLink FindProjectByGUID(Guid guid) => FindProject(guid.ToString("B"));

	/// <summary>The project whose file is at the full path (compared without regard to case), or null.</summary>
	public ProjectLink FindProjectByFullFilePath(string fullPath)
	{
		if (string.IsNullOrEmpty(fullPath))
			return null;
		string directory = System.IO.Path.GetDirectoryName(_Path);
		string wanted = System.IO.Path.GetFullPath(fullPath);
		foreach (var project in Projects)
		{
			if (string.IsNullOrEmpty(project.Path))
				continue;
			string candidate;
			try
			{
				candidate = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, project.Path));
			}
			catch (ArgumentException)
			{
				continue;
			}
			if (string.Equals(candidate, wanted, StringComparison.OrdinalIgnoreCase))
				return project;
		}
		return null;
	}

	/// <summary>
	/// Writes the configuration sections from the model; the sections are added to the Global block
	/// when the file has none.
	/// </summary>
	public void Save()
	{
		var output = new List<string>();
		bool wroteSolutionConfigs = false, wroteProjectConfigs = false;
		string skipping = null;
		int globalEnd = -1;

		foreach (string line in _Lines)
		{
			if (skipping != null)
			{
				if (line.Trim() == "EndGlobalSection")
					skipping = null;
				continue;
			}

			var s = SectionStart.Match(line);
			if (s.Success && s.Groups["name"].Value == SolutionConfigurationsSection)
			{
				WriteSolutionConfigurations(output);
				wroteSolutionConfigs = true;
				skipping = SolutionConfigurationsSection;
				continue;
			}
			if (s.Success && s.Groups["name"].Value == ProjectConfigurationsSection)
			{
				WriteProjectConfigurations(output);
				wroteProjectConfigs = true;
				skipping = ProjectConfigurationsSection;
				continue;
			}

			if (line.Trim() == "EndGlobal")
				globalEnd = output.Count;
			output.Add(line);
		}

		if (globalEnd >= 0 && (!wroteSolutionConfigs || !wroteProjectConfigs))
		{
			var missing = new List<string>();
			if (!wroteSolutionConfigs)
				WriteSolutionConfigurations(missing);
			if (!wroteProjectConfigs)
				WriteProjectConfigurations(missing);
			output.InsertRange(globalEnd, missing);
		}

		// Solution files are written with a byte order mark and CRLF line breaks.
		File.WriteAllText(_Path, string.Join("\r\n", output) + "\r\n", new UTF8Encoding(true));
		_Lines.Clear();
		_Lines.AddRange(output);
	}

	private void WriteSolutionConfigurations(List<string> output)
	{
		output.Add("\tGlobalSection(" + SolutionConfigurationsSection + ") = preSolution");
		foreach (var key in ConfigurationKeys)
			output.Add("\t\t" + key.Text + " = " + key.Text);
		output.Add("\tEndGlobalSection");
	}

	private void WriteProjectConfigurations(List<string> output)
	{
		output.Add("\tGlobalSection(" + ProjectConfigurationsSection + ") = postSolution");
		// Grouped by project in the order the projects are listed, as the IDE writes them.
		var entries = Platforms.Values.SelectMany(p => p.Values).SelectMany(c => c.Select(kv => new { Guid = kv.Key, Configuration = c, Section = kv.Value })).ToList();
		var order = Projects.Select((p, i) => new { p.ProjectGuid, i }).ToDictionary(x => x.ProjectGuid, x => x.i, StringComparer.OrdinalIgnoreCase);
		foreach (var e in entries.OrderBy(e => order.TryGetValue(e.Guid, out int i) ? i : int.MaxValue).ThenBy(e => e.Configuration.Name).ThenBy(e => e.Configuration.Parent?.Name))
		{
			foreach (var setting in e.Section.Settings.OrderBy(s => s.Key, StringComparer.Ordinal))
				output.Add(string.Format("\t\t{0}.{1}|{2}.{3} = {4}", e.Guid, e.Configuration.Name, e.Configuration.Parent?.Name, setting.Key, setting.Value.Value));
		}
		output.Add("\tEndGlobalSection");
	}

	/// <summary>A project listed in the solution.</summary>
	public class ProjectLink
	{
		public Guid TypeGuid;
		public string Name;
		public string Path;
		/// <summary>The project's GUID in braces, upper case, as the file lists it.</summary>
		public string ProjectGuid;
		/// <summary>The GUIDs of the projects this one depends on (its ProjectDependencies section).</summary>
		public readonly List<Guid> Dependencies = new List<Guid>();

		/// <summary>The project file's path as the solution lists it, relative to the solution's folder.</summary>
		public string PathRelativeToSolutionFile => Path;
	}

	/// <summary>A solution configuration as listed in the file, "Configuration|Platform".</summary>
	public class ConfigurationKey
	{
		public readonly string Text;

		public ConfigurationKey(string text)
		{
			Text = text;
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>The configurations of one solution platform, by configuration name.</summary>
	public class ProjectEntry : Dictionary<string, ConfigurationEntry>
	{
		public string Name;

		public ProjectEntry()
			: base(StringComparer.OrdinalIgnoreCase)
		{
		}
	}

	/// <summary>One solution configuration of a platform: the project mappings, by project GUID.</summary>
	public class ConfigurationEntry : Dictionary<string, ProjectConfigurations>
	{
		public string Name;
		public ProjectEntry Parent;

		public ConfigurationEntry()
			: base(StringComparer.OrdinalIgnoreCase)
		{
		}
	}

	/// <summary>
	/// How one project takes part in one solution configuration: its settings (ActiveCfg,
	/// Build.0, Deploy.0) by name.
	/// </summary>
	public class ProjectConfigurations
	{
		public ConfigurationEntry Configuration;
		public ProjectLink Project;
		public Dictionary<string, ConfigurationSetting> Settings = new Dictionary<string, ConfigurationSetting>();

		/// <summary>
		/// Makes the project build its configuration with the given name in this solution
		/// configuration (ActiveCfg and Build.0), keeping the project platform it already maps to.
		/// The mapping is added to the solution configuration if it was not there.
		/// </summary>
		public void SetActiveConfiguration(string name)
		{
			foreach (string settingName in new[] { "ActiveCfg", "Build.0" })
			{
				if (!Settings.TryGetValue(settingName, out var setting))
					Settings[settingName] = setting = new ConfigurationSetting(Project, Configuration, settingName);
				int bar = setting.Value?.IndexOf('|') ?? -1;
				string platform = bar >= 0 ? setting.Value.Substring(bar + 1) : Configuration?.Parent?.Name;
				setting.Value = name + "|" + platform;
			}
			if (Configuration != null && Project != null)
				Configuration[Project.ProjectGuid] = this;
		}
	}

	/// <summary>
	/// One setting of a project in a solution configuration; its value is the project configuration
	/// ("Configuration|Platform"), by default the solution configuration's own name and platform.
	/// </summary>
	public class ConfigurationSetting
	{
		public readonly ProjectLink Project;
		public readonly ConfigurationEntry Configuration;
		public readonly string Name;
		public string Value;

		public ConfigurationSetting(ProjectLink project, ConfigurationEntry configuration, string name)
		{
			Project = project;
			Configuration = configuration;
			Name = name;
			Value = configuration?.Name + "|" + configuration?.Parent?.Name;
		}
	}
}
