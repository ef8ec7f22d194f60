/*
 * Builds a case-insensitive table of build variables from project settings and derived paths, then
 * replaces "$(Name)" references in text with their values, falling back to process environment
 * variables for names not in the table. The constructor fills the table in dependency order,
 * because later entries such as BuildDir and TargetPath are expanded from earlier ones.
 * ToMacroPath works the other way, rewriting a path so that it starts with the variable whose
 * value is its longest prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDBProjectHelpers;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using ZalmeZa.Commands;
using VelmeNex.WPF.FilesAndLists;
using System.Collections;
using System.Runtime.Remoting.Messaging;
using MeldeTia.Tools;

internal class BuildVariableExpander : VariableManager, IVariableExpander2
{
	public const string TargetPathToken = "$(TargetPath)";

	/// <summary>
	/// For a normalized "C:\Work\Proj" this gives "c/Work/Proj", and a UNC path such as
	/// "\\host\share" gives "host/share".
	/// </summary>
	public static string ToUnixPath(string path)
	{
		path = PathUtils.NormalizePath(path);
		if (path == null)
			return null;
		if (path.Length > 2 && path[1] == ':')
			return char.ToLower(path[0]).ToString() + path.Substring(2).Replace('\\', '/');
		if (path.StartsWith("\\\\"))
			return path.Substring(2).Replace('\\', '/');
		return path.Replace('\\', '/').TrimStart('/');
	}

	/// <summary>
	/// Keys match regardless of case, and a later write to the same name replaces the earlier
	/// value.
	/// </summary>
	Dictionary<string, string> m_Dict = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

	public BuildVariableExpander() { }
	public BuildVariableExpander(VisualGDBProjectSettings project, string baseDir = null)
	{
		if (project != null && project.Settings != null && project.Settings.AdditionalBuildVariables != null)
			foreach (var v in project.Settings.AdditionalBuildVariables)
			{
				m_Dict[v.Name] = v.EffectiveValue;
				if (v.PromoteToEnvironment)
					(PromotedVariables ?? (PromotedVariables = new List<BuildVariable>())).Add(v);
			}

		m_Dict["VISUALKERNEL_DIR"] = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		if (baseDir == null && project != null && project.SavedFileName != null)
			baseDir = Path.GetDirectoryName(project.SavedFileName);
		// With no base directory, only the additional variables and VISUALKERNEL_DIR are defined.
		if (baseDir == null)
			return;
		m_Dict["ProjectDir"] = baseDir;
		m_Dict["ProjectDirUnixStyle"] = ToUnixPath(baseDir);
		m_Dict["ProjectDirUnixStyleLower"] = ToUnixPath(baseDir).ToLower();

		if (project == null)
			return;
		if (project.ConfigurationName != null)
			m_Dict["ConfigurationName"] = project.ConfigurationName;

		if (project.Settings != null)
			project.Settings.RegisterVariables(this);

		string localSourceDir;
		// Settings registered just above may already supply LocalSourceDir; otherwise the project
		// directory is used.
		if (!m_Dict.TryGetValue("LocalSourceDir", out localSourceDir))
			m_Dict["LocalSourceDir"] = baseDir;
		var buildDir = project.MainBuildDirectory;
		if (string.IsNullOrEmpty(buildDir))
			buildDir = "$(LocalSourceDir)";
		m_Dict["BuildDir"] = ExpandVariables(buildDir);

		try
		{
			var path = project.PathOfMainBinary;
			if (!string.IsNullOrEmpty(path))
			{
				path = ExpandMacros(path);
				string mainBinaryPath;
				if (Path.IsPathRooted(path))
					mainBinaryPath = path;
				else
					mainBinaryPath = ExpandVariables(buildDir) + "/" + path;

				m_Dict["TargetPath"] = mainBinaryPath;
				m_Dict["TargetDir"] = Path.GetDirectoryName(mainBinaryPath);
				m_Dict["TargetFileName"] = Path.GetFileName(mainBinaryPath);
				m_Dict["TargetExtension"] = Path.GetExtension(mainBinaryPath);
				m_Dict["TargetFileNameWithoutExtension"] = Path.GetFileNameWithoutExtension(mainBinaryPath);
			}
		}
		catch
		{
		}

		try
		{
			var remoteSettings = project.Settings as RemoteBuildSettings;
			if (remoteSettings != null)
			{
				if (remoteSettings.DeploymentTargetPath != null)
				{
					var deployPath = ExpandVariables(remoteSettings.DeploymentTargetPath);
					m_Dict["DeployPath"] = deployPath;
					m_Dict["DeployDir"] = PathHelper.GetDirectoryName(deployPath);
				}
				if (remoteSettings.DeploymentHost != null)
					m_Dict["DeployHost"] = remoteSettings.DeploymentHost.HostName;
			}
		}
		catch
		{
		}
	}

	bool TryGetValue(string variableName, out string valueToReplaceWith)
	{
		// Table entries win over environment variables of the same name.
		if (m_Dict.TryGetValue(variableName, out valueToReplaceWith))
			return true;
		valueToReplaceWith = Environment.GetEnvironmentVariable(variableName);
		return valueToReplaceWith != null;
	}

	/// <summary>
	/// Callers expand through all passes, so a variable whose value names another is resolved too.
	/// </summary>
	public override string Transform(string s) => ExpandVariables(s);

	string ExpandVariables(string s)
	{
		if (s == null)
			return null;

		//We need to perform multiple passes in case we have a variable inside a variable:
		string lastExpanded = null;
		for (; ; )
		{
			// The loop ends once no reference remains or a pass changes nothing, so unknown names
			// stay in the text as written.
			if (s.IndexOf("$(") == -1)
				return s;

			if (s == lastExpanded)
				return s;    //No more transformation happening
			lastExpanded = s;
			s = ExpandMacros(s);
		}
	}

	public override string ExpandMacros(string s)
	{
		if (string.IsNullOrEmpty(s) || s.IndexOf('$') == -1)
			return s;

		int lastEnd = 0;
		var sb = new StringBuilder();
		foreach (Match m in s_VarRegex.Matches(s))
		{
			var name = m.Groups[1].ToString();
			string transformation = null;
			// A suffix after the last dot selects a transformation: "$(ProjectDir.UnixStyle)"
			// looks up ProjectDir and converts it with ToUnixPath; other suffixes are dropped and
			// the value is inserted as is.
			var lastDot = name.LastIndexOf('.');
			if (lastDot != -1)
			{
				transformation = name.Substring(lastDot + 1).ToLower();
				name = name.Substring(0, lastDot);
			}

			// An unresolved match is not copied here; because lastEnd stays put, it is copied
			// verbatim with the next gap.
			if (TryGetValue(name, out string replacement))
			{
				if (transformation == "unixstyle")
					replacement = ToUnixPath(replacement);
				int sPos = m.Groups[0].Index;
				sb.Append(s.Substring(lastEnd, sPos - lastEnd));
				sb.Append(replacement);
				lastEnd = sPos + m.Groups[0].Length;
			}
		}
		if (lastEnd < s.Length)
			sb.Append(s.Substring(lastEnd));
		return sb.ToString();
	}

	public override void SetVariable(string name, string value)
	{
		if (value == null || name == null)
			return;
		// The value is expanded when stored, so a later change to a variable it references does
		// not update it.
		m_Dict[name] = ExpandVariables(value);
	}

	public IEnumerable<KeyValuePair<string, string>> Variables { get { return m_Dict; } }
	public override string ToMacroPath(string text, params string[] ignoredVariables)
	{
		try
		{
			int longestMatchLength = 0;
			string longestMatchVariable = null;
			foreach (var kv in m_Dict)
			{
				var val = kv.Value;
				if (val == null)
					continue;
				if (ignoredVariables != null && ignoredVariables.Contains(kv.Key, StringComparer.CurrentCultureIgnoreCase))
					continue;
				// Prefixes are compared ignoring case; an empty value never wins because its
				// length is not above zero.
				if (text.StartsWith(val, StringComparison.InvariantCultureIgnoreCase))
					if (val.Length > longestMatchLength)
					{
						longestMatchVariable = kv.Key;
						longestMatchLength = val.Length;
					}
			}

			if (longestMatchLength == 0 || longestMatchVariable == null)
				return text;

			// With ProjectDir "C:\P" and BuildDir "C:\P\build", "C:\P\build\a.o" becomes
			// "$(BuildDir)\a.o".
			return string.Format("$({0}){1}", longestMatchVariable, text.Substring(longestMatchLength));
		}
		catch { return text; }
	}

	public void AddVariable(string name, string value) { SetVariable(name, value); }

	public override IEnumerable<KeyValuePair<string, string>> GetAllVariables() { return Variables; }

	/// <summary>
	/// Names may contain letters, digits, underscores, hyphens and dots.
	/// </summary>
	static Regex s_VarRegex = new Regex(@"\$\(([a-zA-Z0-9_\-\.]+)\)");
}
