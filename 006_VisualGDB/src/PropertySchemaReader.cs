/*
 * Reads an indented property schema file into one ConditionalPropertyGroup conditioned on that
 * file. Lines without a separator are headings whose indentation gives their depth; the first two
 * levels name a group and deeper ones become the description of properties below them. Declaration
 * blocks are parsed into nodes by ParseStatements and merged per group by alias, so a later block
 * can extend an earlier one. Problems are recorded through AddError rather than stopping the
 * parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;

public class PropertySchemaReader : ConditionalFileParser
{
	/// <summary>
	/// Splits "Name[alias]" into its name and alias.
	/// </summary>
	Regex _subGroupNameRegex = new Regex(@"(.*)\[(.*)\]");

	readonly string[] _separators = { ":", "->", "=" };
	public PropertySchemaReader(HashSet<string> knownExtensions, IStringTransformer evaluator, bool reportParsingErrors = false)
		: base(knownExtensions, evaluator, reportParsingErrors)
	{
	}
	bool LooksLikeDeclarationLine(string s)
	{
		foreach (string sep in _separators)
			if (s.Contains(sep))
				return true;
		return false;
	}
	public ConditionalPropertyGroup LoadPropertyGroups(string relativePath)
	{
		if (relativePath == null)
			return null;

		List<PropertyGroupBuilder> entries = new List<PropertyGroupBuilder>();
		Dictionary<string, PropertyGroupBuilder> entriesByPrefix = new Dictionary<string, PropertyGroupBuilder>();

		var lines = ParseFile(relativePath);

		List<string> encounteredNames = new List<string>();
		for (int i = 0; i < lines.Length; i++)
		{
			if (lines[i].Text.StartsWith("%"))
			{
				int separatorIndex = lines[i].Text.IndexOfAny(new char[] { ' ', '\t' });
				if (separatorIndex != -1)
				{
					string directiveName = lines[i].Text.Substring(1, separatorIndex - 1).Trim();
					string directiveText = lines[i].Text.Substring(separatorIndex + 1).Trim();
				}
				AddError("Invalid directive", lines[i].Location);
				continue;
			}
			else if (!LooksLikeDeclarationLine(lines[i].Text))
			{
				// A heading more than one level deeper than the stack is padded with "Unknown"
				// entries, one error per missing level.
				while (lines[i].Indent > encounteredNames.Count)
				{
					AddError("Inconsistent name indentation", lines[i].Location);
					encounteredNames.Add("Unknown");
				}
				// A shallower heading first drops the deeper ones, so afterwards the stack ends at
				// the current heading.
				if (lines[i].Indent < encounteredNames.Count)
					encounteredNames.RemoveRange(lines[i].Indent, encounteredNames.Count - lines[i].Indent);
				encounteredNames.Add(lines[i].Text);
				continue;
			}

			var parsed = ParseStatements(lines, ref i);
			// Example: headings A, B, C, D at depths 0 to 3 give group key A\B and description
			// C->D; with two or fewer headings items keep their own description.
			string dottedPrefix = string.Join("\\", encounteredNames.Take(2).ToArray());
			string subGroupName = string.Join("->", encounteredNames.Skip(2).ToArray());

			PropertyGroupBuilder existingEntry;
			if (!entriesByPrefix.TryGetValue(dottedPrefix, out existingEntry))
			{
				existingEntry = new PropertyGroupBuilder(dottedPrefix);
				entriesByPrefix[dottedPrefix] = existingEntry;
				entries.Add(existingEntry);
			}

			foreach (var item in parsed)
			{
				if (subGroupName != "")
					item.Description = subGroupName;
				existingEntry.MergeEntry(item);
			}
			// ParseStatements leaves i at the first line it did not consume; stepping back keeps
			// the loop's increment from skipping that line.
			i--;
		}
		TargetBacktraceEntry backtrace = new TargetBacktraceEntry() { RawFilePath = relativePath, LineNumber = 0 };
		return new ConditionalPropertyGroup(backtrace, entries.ArraySelect(x => x.ToGroup()), Errors.ToArray(), new Condition2[] { Condition2.FromFile(relativePath) });
	}

	private static Regex _testMacroFunctionRegex = new Regex(@"[ \t]*([0-9a-zA-Z_]+)[ \t]*\((.*)\)[ \t]*$");
	/// <summary>
	/// Accepts only identifier(args) with optional blanks around; "enum(a b  c)" gives Text enum
	/// and Items a, b, c, and anything else returns null.
	/// </summary>
	public static Node2.ValuesOption ParseDefinition(string expression)
	{
		var match = _testMacroFunctionRegex.Match(expression);
		if (!match.Success)
			return null;
		return new Node2.ValuesOption() { Text = match.Groups[1].Value.Trim(), Items = match.Groups[2].Value.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries) };
	}

	List<Node2> ParseStatements(SourceLine[] lines, ref int index)
	{
		List<Node2> items = new List<Node2>();
		if (index >= lines.Length)
			return items;
		int topLevelIndent = lines[index].Indent;

		while (index < lines.Length)
		{
			if (lines[index].Indent < topLevelIndent)
				break;
			int bestSeparatorIndex = -1;
			string bestSeparator = null;
			int separatorIndex;
			// Picks the separator found earliest in the line, so in "a -> b=c" the arrow wins over
			// the equals sign.
			for (int i = 0; i < _separators.Length; i++)
			{
				separatorIndex = lines[index].Text.IndexOf(_separators[i]);
				if (separatorIndex != -1)
					if (bestSeparatorIndex == -1 || separatorIndex < bestSeparatorIndex)
					{
						bestSeparatorIndex = separatorIndex;
						bestSeparator = _separators[i];
					}
			}
			// Reached for a heading line inside the block; it is still reported, and returning
			// without advancing lets the caller read it as a heading.
			if (bestSeparator == null)
			{
				AddError("Invalid property definition style", lines[index].Location);
				return items;
			}
			string leftPart = lines[index].Text.Substring(0, bestSeparatorIndex).Trim();
			string rightPart = lines[index].Text.Substring(bestSeparatorIndex + bestSeparator.Length).Trim();

			Node2
				item;

			// A colon declares a new property from a name(args) definition; on failure the block
			// ends after this line.
			if (bestSeparator == ":")
			{
				item = ParseDefinition(rightPart);
				if (item == null)
				{
					AddError("Invalid new property definition", lines[index].Location);
					index++;
					return items;
				}
			}
			else if (bestSeparator == "=")
				item = new Node2.PatternOption() { Pattern = rightPart };
			else if (bestSeparator == "->")
				item = new Node2.ElementNode() { Source = rightPart };
			else
				throw new NotImplementedException("Unsupported separator: " + bestSeparator);

			var tuple = _subGroupNameRegex.Match(leftPart);
			if (tuple.Success)
			{
				item.Name = tuple.Groups[1].Value.Trim();
				item.Alias = tuple.Groups[2].Value.Trim();
			}
			else
			{
				item.Name = leftPart;
				// Without brackets the alias is derived from the name, so "my flag" becomes
				// "my_flag".
				item.Alias = DefaultSubGroupName(leftPart);
			}

			item.Origin = lines[index].Location;
			List<KeyValuePair<string, string>> childItemsData = new List<KeyValuePair<string, string>>();

			int childIndent = lines[index].Indent + 1;
			index++;

			// Lines two or more levels deeper than the property become choice data; lines exactly
			// one level deeper are key=value attributes.
			while (index < lines.Length && lines[index].Indent > topLevelIndent)
			{
				if (lines[index].Indent > childIndent)
					childItemsData.Add(ParseKeyValue(lines[index].Text, ':', lines[index].Text));
				else
				{
					var pair = ParseKeyValue(lines[index].Text, '=', null);
					if (!item.TryApplyAttribute(pair.Key ?? "", pair.Value ?? ""))
						AddError("Unsupported property attribute: " + pair.Key + " = " + pair.Value, lines[index].Location);
				}
				index++;
			}
			// A failure while building choices is recorded at the property's line, and the
			// property is still kept.
			try
			{
				item.BuildChoices(childItemsData);
			}
			catch (Exception ex)
			{
				AddError(ex.Message, item.Origin);
			}
			index--;
			items.Add(item);
			index++;
		}
		return items;
	}

	/// <summary>
	/// Keeps letters, digits, dots and underscores: "a-b.c d" becomes "a_b.c_d".
	/// </summary>
	private string DefaultSubGroupName(string path)
	{
		char[] chars = path.ToCharArray();
		for (int i = 0; i < chars.Length; i++)
			if (chars[i] != '.' && chars[i] != '_' && !char.IsLetterOrDigit(chars[i]))
				chars[i] = '_';
		return new string(chars);
	}

	private class PropertyGroupBuilder
	{
		private readonly string _name;
		private readonly List<Node2> _entries = new List<Node2>();
		private Dictionary<string, int> _indexByAlias = new Dictionary<string, int>();

		public PropertyGroupBuilder(string name)
		{
			_name = name;
		}

		/// <summary>
		/// A node whose key (alias, else name) matches a registered alias replaces the earlier node
		/// at its position, first inheriting what it leaves unset. Example: after "My
		/// flags[flags]", a later line named just "flags" has name equal to alias, so it takes the
		/// name "My flags".
		/// </summary>
		public void MergeEntry(Node2 entry)
		{
			string key = entry.Alias ?? entry.Name;
			int existingIndex;
			if (key != null && _indexByAlias.TryGetValue(key, out existingIndex))
			{
				Node2 previous = _entries[existingIndex];
				if (entry.Name == entry.Alias)
					entry.Name = previous.Name;
				if (entry.Description == null)
					entry.Description = previous.Description;
				if (entry.ValueType == 0)
					entry.ValueType = previous.ValueType;
				if (entry.Choices == null)
					entry.Choices = previous.Choices;
				if (entry.Help == null)
					entry.Help = previous.Help;

				var element = entry as Node2.ElementNode;
				if (element != null)
				{
					var previousElement = previous as Node2.ElementNode;
					if (previousElement != null)
						element.MergeFrom(previousElement);
				}
				_entries[existingIndex] = entry;
				return;
			}

			// Only aliased nodes are indexed, so later matches are found only through an alias.
			if (entry.Alias != null)
				_indexByAlias[entry.Alias] = _entries.Count;
			_entries.Add(entry);
		}

		public OptionGroup ToGroup()
		{
			// The group name @internal maps to a null name.
			return new OptionGroup(_name == "@internal" ? null : _name, _entries.ToArray());
		}
	}
}
