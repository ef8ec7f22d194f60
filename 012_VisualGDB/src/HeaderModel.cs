using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BSPEngine;

/// <summary>
/// A configuration header of a framework (for example a HAL configuration file) read through its
/// configuration file template: the values of the properties it defines (Values; a property that
/// the file disables has no entry). Save writes changed values back into the file, keeping every
/// other line as it was.
/// </summary>
internal class HeaderModel
{
	readonly string _FilePath;
	readonly ConfigurationFileTemplate _Template;
	readonly List<string> _Lines;
	readonly Dictionary<string, PropertyLine> _LinesByName = new Dictionary<string, PropertyLine>();
	readonly Dictionary<string, string> _LoadedValues = new Dictionary<string, string>();

	/// <summary>The values of the properties, by name; set an entry to change or enable a property.</summary>
	public readonly Dictionary<string, string> Values = new Dictionary<string, string>();

	/// <summary>Where a property stands in the file and with which property class it was matched.</summary>
	class PropertyLine
	{
		public int Index;
		public ConfigurationFilePropertyClass Class;
		public bool Defined;
		public Match Match;
	}

	public HeaderModel(string filePath, ConfigurationFileTemplate template)
	{
		_FilePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
		_Template = template;
		_Lines = new List<string>(File.ReadAllLines(filePath));

		for (int i = 0; i < _Lines.Count; i++)
		{
			foreach (var cls in _Template.PropertyClasses ?? new ConfigurationFilePropertyClass[0])
			{
				var m = cls.NormalRegex?.Regex?.Match(_Lines[i]);
				bool defined = m != null && m.Success;
				if (!defined)
				{
					m = cls.UndefRegex?.Regex?.Match(_Lines[i]);
					if (m == null || !m.Success)
						continue;
				}

				string name = m.Groups[cls.NameIndex].Value;
				// A property defined further down overrides an earlier disabled one, as the
				// preprocessor would see it.
				if (!_LinesByName.TryGetValue(name, out var existing) || !existing.Defined || defined)
					_LinesByName[name] = new PropertyLine { Index = i, Class = cls, Defined = defined, Match = m };
				break;
			}
		}

		foreach (var kv in _LinesByName)
			if (kv.Value.Defined)
			{
				string value = kv.Value.Match.Groups[kv.Value.Class.ValueIndex].Value;
				Values[kv.Key] = value;
				_LoadedValues[kv.Key] = value;
			}
	}

	/// <summary>
	/// Writes the changed values into the file: a defined property gets its value replaced in
	/// place; a disabled or missing one gets a line made from its property class's template (at the
	/// disabled line, or after the template's insertion point, or at the end of the file).
	/// </summary>
	public void Save()
	{
		var inserted = new List<string>();
		foreach (var kv in Values)
		{
			if (_LoadedValues.TryGetValue(kv.Key, out var old) && old == kv.Value)
				continue;

			if (_LinesByName.TryGetValue(kv.Key, out var line) && line.Defined)
			{
				var g = line.Match.Groups[line.Class.ValueIndex];
				string text = _Lines[line.Index];
				_Lines[line.Index] = text.Substring(0, g.Index) + kv.Value + text.Substring(g.Index + g.Length);
				continue;
			}

			if (line != null)
			{
				string indent = line.Class.IndentIndex > 0 ? line.Match.Groups[line.Class.IndentIndex].Value : "";
				_Lines[line.Index] = indent + MakeLine(line.Class, kv.Key, kv.Value);
			}
			else
				inserted.Add(MakeLine(FindClassFor(kv.Key), kv.Key, kv.Value));
		}

		if (inserted.Count > 0)
		{
			int at = _Lines.Count;
			var insertionPoint = _Template.InsertionPointRegex?.Regex;
			if (insertionPoint != null)
				for (int i = 0; i < _Lines.Count; i++)
					if (insertionPoint.IsMatch(_Lines[i]))
					{
						at = i + 1;
						break;
					}
			_Lines.InsertRange(at, inserted);
		}

		File.WriteAllLines(_FilePath, _Lines);
		_LoadedValues.Clear();
		foreach (var kv in Values)
			_LoadedValues[kv.Key] = kv.Value;
	}

	/// <summary>The property class that lists the property, else the first one of the template.</summary>
	ConfigurationFilePropertyClass FindClassFor(string name)
	{
		var classes = _Template.PropertyClasses ?? new ConfigurationFilePropertyClass[0];
		foreach (var cls in classes)
			if (cls.Properties != null && Array.IndexOf(cls.Properties, name) >= 0)
				return cls;
		if (classes.Length == 0)
			throw new Exception("The configuration file template for " + Path.GetFileName(_FilePath) + " has no property classes");
		return classes[0];
	}

	/// <summary>
	/// The line that defines the property. The template's line form is taken as a format string
	/// with {0} for the name and {1} for the value (assumed: no template in the tree shows the form).
	/// </summary>
	string MakeLine(ConfigurationFilePropertyClass cls, string name, string value)
	{
		if (string.IsNullOrEmpty(cls.Template))
			throw new Exception("The configuration file template for " + Path.GetFileName(_FilePath) + " cannot define " + name + ": its property class has no line template");
		return string.Format(cls.Template, name, value);
	}
}
