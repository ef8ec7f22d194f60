/*
 * Reads MSBuild rule XML files into a table from command-line switches to property names, then
 * writes an MSBuild project file from tool flags. The constructor opens the Project element and
 * Dispose closes it, so Dispose must come last. Initialize opens a PropertyGroup, SetVariable
 * writes into it and throws outside it, and Finish closes it. ApplyFlags writes top-level
 * elements, so it belongs outside that pair. ApplyFlags uses FlagPropertyMapper to turn recognized
 * flags into MSBuild properties and writes the remaining flags as raw AdditionalOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using System.IO;
using System.Xml;

/// <summary>
/// Writes an MSBuild property file with the build settings derived from the tool flags
/// </summary>
class MsBuildPropsWriter : IToolchainSession, IDisposable
{
	StreamWriter _Writer;
	/// <summary>
	/// When true, every property condition becomes "true", so values derived from flags replace
	/// per-configuration values instead of only filling empty ones.
	/// </summary>
	bool _OverridePerConfigurationFlags;
	/// <summary>
	/// Set by Initialize and cleared by Finish; SetVariable refuses to write unless it is set.
	/// </summary>
	bool _InVariableAssignmentBlock;
	public ToolchainSubtype Subtype;

	/// <summary>
	/// Keyed by switch text as written in the rule file, without the leading dash. A switch that
	/// appears again in a later file or node replaces the earlier entry.
	/// </summary>
	Dictionary<string, FlagMapping> _FlagMappings = new Dictionary<string, FlagMapping>();
	/// <summary>
	/// Switches that take a value from the next token; FlagPropertyMapper uses only those whose
	/// switch text ends with a space.
	/// </summary>
	List<FlagOverride> _ValueSwitches = new List<FlagOverride>();

	public MsBuildPropsWriter(string fileName, params string[] toolFlagFiles)
	{
		// Any failure while reading the setting leaves the field false.
		try
		{
			object value = HostHelpers.OpenSettingsKey(false)?.GetValue("BSPFlagsOverridePerConfigurationFlags");
			// Only an int value counts; values of any other type leave the field unchanged.
			if (value is int)
				_OverridePerConfigurationFlags = (int)value != 0;
		}
		catch
		{
		}

		// Empty or missing paths are skipped. A file that fails to parse is logged and the
		// remaining files are still read, and entries added before the failure are kept.
		foreach (string file in toolFlagFiles)
		{
			try
			{
				if (string.IsNullOrEmpty(file) || !File.Exists(file))
					continue;

				var doc = new XmlDocument();
				doc.Load(file);
				string itemType = null;

				var ns = new XmlNamespaceManager(doc.NameTable);
				ns.AddNamespace("x", "http://schemas.microsoft.com/build/2009/properties");

				// The DataSource ItemType applies to every property in the file; when it is absent
				// the item type stays null and the properties later land in a plain PropertyGroup.
				var ds = doc.DocumentElement.SelectSingleNode("x:Rule.DataSource/x:DataSource", ns);
				if (ds != null)
					itemType = ds.Attributes["ItemType"]?.Value;

				// Only direct children of the root element are examined.
				foreach (var child in doc.DocumentElement.ChildNodes)
				{
					if (child is XmlNode)
					{
						XmlNode node = child as XmlNode;

						switch (node.Name)
						{
							case "BoolProperty":
								// Switch maps to "true" and ReverseSwitch to "false". For example,
								// Switch="g" makes "-g" set the named property to true.
								foreach (var pair in new[] { new KeyValuePair<string, string>("Switch", "true"), new KeyValuePair<string, string>("ReverseSwitch", "false") })
								{
									string switchValue = node.Attributes[pair.Key]?.Value;
									if (!string.IsNullOrEmpty(switchValue))
										_FlagMappings[switchValue] = new FlagMapping() { ItemType = itemType, Name = node.Attributes["Name"]?.Value, Value = pair.Value };
								}
								break;
							case "EnumProperty":
								// Each EnumValue switch maps to the enclosing property, with the
								// EnumValue's own Name as the value.
								foreach (XmlElement item in node.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "EnumValue"))
								{
									var switchStr = item.Attributes["Switch"]?.Value;
									if (!string.IsNullOrEmpty(switchStr))
										_FlagMappings[switchStr] = new FlagMapping() { ItemType = itemType, Name = node.Attributes["Name"]?.Value, Value = item.Attributes["Name"]?.Value };
								}
								break;
							case "StringProperty":
								// The switch text is stored as is; the property value is taken
								// from the token that follows the switch on the command line.
								var sws = node.Attributes["Switch"]?.Value;
								if (sws != null)
								{
									var sfn = node.Attributes["Name"]?.Value;
									if (sfn != null)
										_ValueSwitches.Add(new FlagOverride() { ItemType = itemType, Name = sfn, Value = sws });
								}
								break;

						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex, "Failed to parse a tool flag file " + file);
			}
		}

		// Any existing file is overwritten. The opening Project tag written here is matched only
		// by Dispose.
		_Writer = new StreamWriter(fileName, false);
		_Writer.WriteLine("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
	}

	public void Dispose()
	{
		_Writer.WriteLine("</Project>");
		_Writer.Dispose();
	}

	public void ApplyFlags(ToolFlags toolFlags)
	{
		// Splitting on single spaces leaves empty entries for repeated spaces; ApplyFlagMappings
		// removes them.
		var gccFlags = (toolFlags.CXXFLAGS ?? "").Split(' ').ToList();
		var cFlags = (toolFlags.CFLAGS ?? "").Split(' ').ToList();
		var commonFlags = (toolFlags.COMMONFLAGS ?? "").Split(' ').ToList();
		var ldflags = (toolFlags.LDFLAGS ?? "").Split(' ').ToList();
		var asflags = (toolFlags.ASFLAGS ?? "").Split(' ').ToList();
		string linkerScript = toolFlags.LinkerScript;

		// Every "-T" flag is removed from the linker flags so it does not reach AdditionalOptions,
		// and the last one wins. For example, "-Tfoo.ld" sets linkerScript to "foo.ld".
		for(int i = 0; i < ldflags.Count; i++)
		{
			if(ldflags[i].StartsWith("-T"))
			{
				linkerScript = ldflags[i].Substring(2);
				ldflags.RemoveAt(i--);
			}
		}

		// One mapper handles all five lists, so a property set by a later list replaces the value
		// from an earlier one. The mapper removes recognized flags from each list in place, which
		// leaves only unrecognized flags for the AdditionalOptions written below.
		var compilerSettings = new FlagPropertyMapper(_FlagMappings, _ValueSwitches, Subtype);

		compilerSettings.ApplyFlagMappings(cFlags);
		compilerSettings.ApplyFlagMappings(gccFlags);
		compilerSettings.ApplyFlagMappings(commonFlags);
		compilerSettings.ApplyFlagMappings(ldflags);
		compilerSettings.ApplyFlagMappings(asflags);


		const string indentation = "\t";

		_Writer.WriteLine(indentation + "<ItemDefinitionGroup>");
		_Writer.WriteLine(indentation + "\t<ClCompile>");

		// With the default prefix, the derived values come before the inherited ones, as in
		// "A;B;%(ClCompile.PreprocessorDefinitions)".
		WriteBSPSettings(indentation + "\t\t", "PreprocessorDefinitions", "ClCompile", toolFlags.PreprocessorMacros, ";");
		// An application setting passed as prefix decides whether the derived include directories
		// go before or after the inherited ones.
		WriteBSPSettings(indentation + "\t\t", "AdditionalIncludeDirectories", "ClCompile", toolFlags.IncludeDirectories?.Select(FixProjectDirMacro).ToArray(), ";", HostHelpers.AppServices.AppSettings.Embedded.Other.PrependBSPIncludeDirectories);
		if(compilerSettings.ForcedIncludes.Count > 0)
			WriteBSPSettings(indentation + "\t\t", "ForcedIncludeFiles", "ClCompile", compilerSettings.ForcedIncludes.Select(FixProjectDirMacro).ToArray(), ";");
		// Flags not consumed from the C, C++ and common lists are joined with spaces.
		WriteBSPSettingsAsRawFlags(indentation + "\t\t", "AdditionalOptions", "ClCompile", cFlags, gccFlags, commonFlags);

		_Writer.WriteLine(indentation + "\t</ClCompile>");
		_Writer.WriteLine(indentation + "</ItemDefinitionGroup>");

		_Writer.WriteLine(indentation + "<ItemDefinitionGroup>");
		_Writer.WriteLine(indentation + "\t<Link>");
		if (!string.IsNullOrEmpty(linkerScript))
			_Writer.WriteLine(indentation + "\t\t<LinkerScript Condition=\"'%(Link.LinkerScript)' == ''\">" + linkerScript + "</LinkerScript>");

		WriteBSPSettings(indentation + "\t\t", "AdditionalLinkerInputs", "Link", toolFlags.AdditionalLinkerInputs, ";");
		WriteBSPSettings(indentation + "\t\t", "AdditionalLibraryNames", "Link", toolFlags.AdditionalLibraries, ";");
		WriteBSPSettings(indentation + "\t\t", "LibrarySearchDirectories", "Link", toolFlags.AdditionalLibraryDirectories, ";");

		WriteBSPSettingsAsRawFlags(indentation + "\t\t", "AdditionalOptions", "Link", ldflags, commonFlags);
		_Writer.WriteLine(indentation + "\t</Link>");
		_Writer.WriteLine(indentation + "</ItemDefinitionGroup>");

		if (!string.IsNullOrEmpty(linkerScript))
		{
			_Writer.WriteLine(indentation + "<PropertyGroup>");
			_Writer.WriteLine(indentation + "\t<DefaultLinkerScript>" + linkerScript + "</DefaultLinkerScript>");
			_Writer.WriteLine(indentation + "</PropertyGroup>");
		}

		// Properties without an item type are written as unconditional PropertyGroup entries. The
		// other properties go into an ItemDefinitionGroup, where each one has a condition.
		foreach (var pg in compilerSettings.Properties)
		{
			_Writer.WriteLine();

			if (string.IsNullOrEmpty(pg.Key))
			{
				_Writer.WriteLine(indentation + "<PropertyGroup>");
				foreach (var prop in pg.Value)
					_Writer.WriteLine(indentation + "\t<" + prop.Key + ">" + prop.Value + "</" + prop.Key + ">");

				_Writer.WriteLine(indentation + "</PropertyGroup>");
			}
			else
			{
				_Writer.WriteLine(indentation + "<ItemDefinitionGroup>");
				_Writer.WriteLine(indentation + "\t<" + pg.Key + ">");

				bool hasScatterSwitch = this._ValueSwitches?.Any(e => e.Value == "-scatter") ?? false;

				foreach (var prop in pg.Value)
				{
					// By default a value is used only when the project leaves it empty. For
					// example, Link and EntryPoint give "'%(Link.EntryPoint)' == ''".
					var condition = "'%(" + pg.Key + "." + prop.Key + ")' == ''";
					if (_OverridePerConfigurationFlags)
						condition = "true";

					// When a "-scatter" value switch is known, these four Link properties also
					// require that no linker script is set. For example, ROMBase gets
					// "('%(Link.ROMBase)' == '') and ('%(Link.LinkerScript)' == '')".
					if(hasScatterSwitch && pg.Key == "Link" && (prop.Key == "ROMBase" || prop.Key == "RAMBase"
						|| prop.Key == "EntryPoint" || prop.Key == "FirstSymbol"))
					{
						condition = "(" + condition + ") and ('%(Link.LinkerScript)' == '')";
					}

					_Writer.WriteLine(indentation + "\t\t<" + prop.Key + "  Condition=\"" + condition + "\">" + prop.Value + "</" + prop.Key + ">");
				}
				_Writer.WriteLine(indentation + "\t</" + pg.Key + ">");
				_Writer.WriteLine(indentation + "</ItemDefinitionGroup>");
			}
		}

		// The list now holds only assembler flags the mapper did not consume. They are added
		// through a target hooked into ClCompileDependsOn, and only to items whose language is
		// assembler, or whose extension is ".s" when no language is set.
		if(asflags.Count > 0)
		{
			_Writer.WriteLine(indentation + "<Target Name=\"ApplyASFLAGS\">");
			_Writer.WriteLine(indentation + "\t<ItemGroup>");
			_Writer.WriteLine(indentation + "\t\t<ClCompile Condition=\"'%(ClCompile.InputLanguage)' == 'Assembler' or '%(ClCompile.InputLanguage)' == 'PreprocessedAssembler' or ('%(ClCompile.InputLanguage)' == '' and '%(ClCompile.Extension)' == '.s')\">");
			WriteBSPSettingsAsRawFlags(indentation + "\t\t\t", "AdditionalOptions", "ClCompile", asflags);
			_Writer.WriteLine(indentation + "\t\t</ClCompile>");
			_Writer.WriteLine(indentation + "\t</ItemGroup>");
			_Writer.WriteLine(indentation + "</Target>");
			_Writer.WriteLine(indentation + "<PropertyGroup>");
			_Writer.WriteLine(indentation + "\t<ClCompileDependsOn>$(ClCompileDependsOn);ApplyASFLAGS</ClCompileDependsOn>");
			_Writer.WriteLine(indentation + "</PropertyGroup>");
		}
	}

	/// <summary>
	/// Writes the lines as an XML comment: a single line stays inline, while several lines are
	/// indented inside one comment. A trailing empty string is dropped and becomes a blank line
	/// after the comment; for example, ("a","b","") writes a comment with a and b, then an empty
	/// line.
	/// </summary>
	public void AddArguments(params string[] lines)
	{
		if (lines.Length == 0)
			return;

		if (lines.Length == 1)
		{
			_Writer.WriteLine("<!-- " + lines[0] + " -->");
			return;
		}

		bool strip = false;

		if (lines.Last() == "")
		{
			strip = true;
			lines = lines.Take(lines.Length - 1).ToArray();
		}

		_Writer.WriteLine("<!-- ");

		foreach (string s in lines)
			_Writer.WriteLine("\t" + s);
		_Writer.WriteLine("-->");

		if (strip)
		{
			_Writer.WriteLine();
		}
	}

	/// <summary>
	/// A null folder gives ".", "." gives "$(ProjectDir)", and "./inc" or ".\inc" gives
	/// "$(ProjectDir)inc"; any other value is returned unchanged.
	/// </summary>
	static string FixProjectDirMacro(string folder)
	{
		if (folder == null)
			return ".";

		if (folder == ".")
			return "$(ProjectDir)";
		if (folder.Replace('\\', '/').StartsWith("./"))
			return "$(ProjectDir)" + folder.Substring(2);
		else
			return folder;
	}

	/// <summary>
	/// An empty item name refers to a property as "$(name)", and any other item name refers to item
	/// metadata as "%(item.name)". Empty values are dropped, and nothing is written when the array
	/// is null or empty.
	/// </summary>
	void WriteBSPSettings(string indentation, string propertyName, string item, string[] values, string delimiter = ";", bool prefix = true)
	{
		if(values == null || values.Length == 0)
			return;

		string macro = string.IsNullOrEmpty(item) ? "$(" + propertyName + ")" : "%(" + item + "." + propertyName + ")";
		string set = string.Join(delimiter, values.Where(x => !string.IsNullOrEmpty(x)).ToArray());

		string val;

		if(prefix)
			val = (set + delimiter + macro);
		else
			val = (macro + delimiter + set);

		// Angle brackets in flag values would otherwise break the XML element.
		val = val.Replace("<", "&lt;").Replace(">", "&gt;");

		_Writer.WriteLine(indentation + "<" + propertyName + ">" + val + "</" + propertyName + ">");
	}

	void WriteBSPSettingsAsRawFlags(string indentation, string propertyName, string item, params IEnumerable<string>[] values)
	{
		// All lists are flattened, empty entries are dropped and the rest are joined with spaces;
		// nothing is written when none remain.
		WriteBSPSettings(indentation, propertyName, item, values.SelectMany(x => x).Where(x => !string.IsNullOrEmpty(x)).ToArray(), " ");
	}

	/// <summary>
	/// Closes the group opened by Initialize, so any later SetVariable throws.
	/// </summary>
	public void Finish()
	{
		_InVariableAssignmentBlock = false;
		string indentation = "\t";
		_Writer.WriteLine(indentation + "</PropertyGroup>");
	}

	public void SetVariable(string name, string value)
	{
		if (!_InVariableAssignmentBlock)
			throw new Exception("Variable assignments can only be emitted inside the variable assignment blocks");

		// The condition keeps any value the project already defines for the variable.
		_Writer.WriteLine("\t\t<" + name + " Condition=\"'$(" + name + ")' == ''\">" + value + "</" + name + ">");
	}

	public void Activate(LoadedToolchain toolchain)
	{
	}

	public void RemoveEntry(string body)
	{
	}

	public void Initialize()
	{
		string indentation = "\t";
		_Writer.WriteLine(indentation + "<PropertyGroup>");
		_InVariableAssignmentBlock = true;
	}

	class FlagPropertyMapper
	{
		Dictionary<string, FlagMapping> _Mappings;
		ToolchainSubtype _Subtype;
		/// <summary>
		/// Keyed by switch text with the trailing space removed. For example, a switch "o " matches
		/// the flag "-o".
		/// </summary>
		Dictionary<string, FlagOverride> _ValueSwitches;

		/// <summary>
		/// The outer key is the item type, with "" for none, and the inner dictionary maps property
		/// name to value.
		/// </summary>
		public Dictionary<string, Dictionary<string, string>> Properties = new Dictionary<string, Dictionary<string, string>>();
		public List<string> ForcedIncludes = new List<string>();

		public FlagPropertyMapper(Dictionary<string, FlagMapping> mappings, List<FlagOverride> valueSwitches, ToolchainSubtype subtype)
		{
			_Mappings = mappings;
			_Subtype = subtype;
			_ValueSwitches = new Dictionary<string, FlagOverride>();

			foreach (var sw in valueSwitches.EnsureNotNull())
			{
				if (sw.Value.EndsWith(" "))
					_ValueSwitches[sw.Value.TrimEnd()] = sw;
			}
		}

		public void ApplyFlagMappings(List<string> flags)
		{
			// After each removal i is decremented, so the loop visits the element that moved into
			// slot i.
			for (int i = 0; i < flags.Count; i++)
			{
				if (string.IsNullOrEmpty(flags[i]))
				{
					flags.RemoveAt(i--);
					continue;
				}

				string key;
				// The key drops the leading dash. For the CXSTM8 subtype a "+" flag is used whole
				// as the key, and any other token is left in place.
				if (flags[i].StartsWith("-"))
					key = flags[i].Substring(1);
				else if (_Subtype == ToolchainSubtype.CXSTM8 && flags[i].StartsWith("+"))
					key = flags[i];
				else
					continue;

				// "-include" and its file are both consumed; a trailing "-include" with no file
				// falls through to the normal lookup.
				if (flags[i] == "-include" && i < flags.Count - 1)
				{
					ForcedIncludes.Add(flags[i + 1]);
					flags.RemoveRange(i--, 2);
					continue;
				}

				FlagMapping mapping;
				if (!_Mappings.TryGetValue(key, out mapping))
				{
					FlagOverride valueSwitch;
					// A value switch given as the last token has no value and stays in the list.
					if (!_ValueSwitches.TryGetValue(key, out valueSwitch) || i >= flags.Count - 1)
						continue;

					// Removing the switch moves its value into slot i. For example, ["-o","x"]
					// with switch "o " yields Value "x", and the RemoveAt below removes "x".
					flags.RemoveAt(i);
					mapping = new FlagMapping() { ItemType = valueSwitch.ItemType, Name = valueSwitch.Name, Value = flags[i] };
				}

				Dictionary<string, string> group;
				if (!Properties.TryGetValue(mapping.ItemType ?? "", out group))
					Properties[mapping.ItemType ?? ""] = group = new Dictionary<string, string>();

				group[mapping.Name] = mapping.Value;
				flags.RemoveAt(i--);
			}
		}
	}

	/// <summary>
	/// Value holds the property value that a switch selects.
	/// </summary>
	struct FlagMapping
	{
		public string ItemType;
		public string Name;
		public string Value;
	}

	/// <summary>
	/// Value holds the switch text that introduces a value taken from the next flag.
	/// </summary>
	struct FlagOverride
	{
		public string ItemType;
		public string Name;
		public string Value;
	}
}
