using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// The option values of a KConfig-configured project (e.g. an ESP-IDF "sdkconfig"): read from the
/// defaults files and then from the configuration file, changed with SetValue and written back
/// to the configuration file by CommitChanges, which keeps the lines it did not change.
/// </summary>
public class KConfigWithValues
{
	public const string OptionPrefix = "CONFIG_";
	const string NotSetSuffix = " is not set";

	/// <summary>The option definitions parsed from the Kconfig files.</summary>
	public readonly IEnumerable Definitions;
	public readonly KConfigSemantics Semantics;
	public readonly string ConfigFile;

	readonly List<string> _Lines = new List<string>();
	readonly Dictionary<string, int> _LineOfOption = new Dictionary<string, int>();
	readonly Dictionary<string, KConfigValue> _Values = new Dictionary<string, KConfigValue>();
	readonly Dictionary<string, KConfigValue> _BuiltInValues = new Dictionary<string, KConfigValue>();
	readonly HashSet<string> _Changed = new HashSet<string>();

	/// <summary>
	/// Reads the defaults files (those that exist, in order), then the configuration file, whose
	/// values override the defaults.
	/// </summary>
	public KConfigWithValues(IEnumerable definitions, KConfigSemantics semantics, string configFile, params string[] defaultsFiles)
	{
		Definitions = definitions;
		Semantics = semantics;
		ConfigFile = configFile;

		foreach (var file in (defaultsFiles ?? new string[0]).Where(f => !string.IsNullOrEmpty(f) && File.Exists(f)))
			foreach (var line in File.ReadAllLines(file))
				ParseLine(line, -1);

		if (!string.IsNullOrEmpty(configFile) && File.Exists(configFile))
			foreach (var line in File.ReadAllLines(configFile))
			{
				_Lines.Add(line);
				ParseLine(line, _Lines.Count - 1);
			}
	}

	void ParseLine(string line, int lineIndex)
	{
		string text = line.Trim();
		string name;
		KConfigValue value;
		if (text.StartsWith("# " + OptionPrefix) && text.EndsWith(NotSetSuffix))
		{
			name = text.Substring(2 + OptionPrefix.Length, text.Length - 2 - OptionPrefix.Length - NotSetSuffix.Length).Trim();
			value = KConfigValue.Create(false);
		}
		else if (text.StartsWith(OptionPrefix))
		{
			int idx = text.IndexOf('=');
			if (idx == -1)
				return;
			name = text.Substring(OptionPrefix.Length, idx - OptionPrefix.Length).Trim();
			value = new KConfigValue(text.Substring(idx + 1).Trim());
		}
		else
			return;

		if (name == "")
			return;
		_Values[name] = value;
		if (lineIndex >= 0)
			_LineOfOption[name] = lineIndex;
	}

	/// <summary>The value of an option (without the CONFIG_ prefix), or null if it has none.</summary>
	public KConfigValue TryGetValue(string name)
	{
		KConfigValue value;
		if (_Values.TryGetValue(name, out value))
			return value;
		if (_BuiltInValues.TryGetValue(name, out value))
			return value;
		return null;
	}

	/// <summary>Sets an option; the file is written by CommitChanges.</summary>
	public void SetValue(string name, KConfigValue value)
	{
		if (string.IsNullOrEmpty(name))
			throw new ArgumentException("Missing option name");
		_Values[name] = value ?? KConfigValue.Create(false);
		_Changed.Add(name);
	}

	/// <summary>
	/// A value the build system defines by itself (e.g. IDF_CMAKE). It can be read, but is never
	/// written to the configuration file.
	/// </summary>
	public void AddBuiltInValue(string name, string rawValue)
	{
		_BuiltInValues[name] = new KConfigValue(rawValue);
	}

	static string FormatLine(string name, KConfigValue value)
	{
		if (value.RawValue == "n")
			return "# " + OptionPrefix + name + NotSetSuffix;
		return OptionPrefix + name + "=" + value.RawValue;
	}

	/// <summary>
	/// Writes the changed options into the configuration file: a line that held the option is
	/// replaced, a new option is appended. Nothing is written when nothing changed.
	/// </summary>
	public void CommitChanges()
	{
		if (_Changed.Count == 0)
			return;
		if (string.IsNullOrEmpty(ConfigFile))
			throw new InvalidOperationException("The configuration has no file to save to");

		foreach (var name in _Changed.OrderBy(n => n, StringComparer.Ordinal))
		{
			string line = FormatLine(name, _Values[name]);
			int index;
			if (_LineOfOption.TryGetValue(name, out index))
				_Lines[index] = line;
			else
			{
				_Lines.Add(line);
				_LineOfOption[name] = _Lines.Count - 1;
			}
		}

		File.WriteAllLines(ConfigFile, _Lines);
		_Changed.Clear();
	}
}
