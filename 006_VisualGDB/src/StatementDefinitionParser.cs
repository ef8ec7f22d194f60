/*
 * Parses statement definition files into SourceGroupRuleSet values and wraps them in a
 * StatementBuilder. Each unindented header such as name(arg1 arg2) starts a definition, and the
 * indented 'key: value' lines below it supply its fields; from and format are required.
 * ParseStatements turns from into selectors, format into match conditions and insert into a
 * position handler, while subformat, groups and flags go into an ArgumentSpec. Errors go through
 * AddError and parsing carries on with the next definition, so LoadStatementSet returns the
 * definitions that parsed together with the error list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;

class StatementDefinitionParser : ConditionalFileParser
{
	public StatementDefinitionParser(HashSet<string> configuration, IStringTransformer features, bool computingDependencyMap = false)
		: base(configuration, features, computingDependencyMap)
	{
	}

	public SourceGroupRuleSet[] ParseStatements(string file)
	{
		var result = new List<SourceGroupRuleSet>();

		var lines = ParseFile(file);
		// regex reads a header name with an optional parenthesised argument list; regex2 splits a
		// format into the target statement name and its space-separated components.
		var regex = new System.Text.RegularExpressions.Regex(@"([a-zA-Z0-9_]+)(|\(.*\))$");
		var regex2 = new System.Text.RegularExpressions.Regex(@"([a-zA-Z0-9_]+)[ \t]*\((.*)\)[ \t]*$");

		for (int i = 0; i < lines.Length; i++)
		{
			var m = regex.Match(lines[i].Text);
			if (!m.Success)
				AddError("Unexpected statement definition", lines[i].Location);
			else if (lines[i].Indent != 0)
				AddError("Unexpected indentation", lines[i].Location);
			else
			{
				string statementName = m.Groups[1].Value;
				// Parentheses are trimmed and the arguments split on spaces; each becomes a
				// variable that format components can refer to by key.
				var variables = m.Groups[2].Value.Trim(new char[] { '(', ')' }).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ArraySelect(x => new SourceGroupRuleSet.RuleDefinition(x));
				TargetBacktraceEntry backtrace = lines[i].Location;

				// Property keys are case-insensitive; a repeated key keeps its last value.
				var conditions = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
				for (i++; i < lines.Length; i++)
				{
					// Stepping i back lets the outer loop's increment land on the next unindented
					// header.
					if (lines[i].Indent == 0)
					{
						i--;
						break;
					}

					int at = lines[i].Text.IndexOf(":");
					if (at == -1)
						AddError("Unexpected statement property", lines[i].Location);
					else
						conditions[lines[i].Text.Substring(0, at).Trim()] = lines[i].Text.Substring(at + 1).Trim();
				}

				try
				{
					// A missing required field throws ProcessingError, caught below, which records
					// the error and drops only this definition.
					var from = conditions.GetOrDefault("from") ?? throw new ProcessingError("Missing 'from' field", backtrace);
					List<StatementSelector> sources = new List<StatementSelector>();
					// Each comma-separated source is 'file:pattern', names followed by '.file',
					// 'refs.' followed by names, or plain statement names; for example 'a|b.file'
					// gives a BacktraceFileSelector for a and b.
					foreach (var f in from.Split(',').Select(x => x.Trim()))
					{
						StatementSelector src;
						if (f.StartsWith("file:"))
						{
							src = new StatementSelector.FilePatternSelector(
								f.Substring(5).Trim());
						}
						else
						{
							var split = SizeFormatter.SplitString(f, '.', f, null);
							var statement = SplitPipeList(split.Key);
							if (split.Value == "file")
								src = new StatementSelector.BacktraceFileSelector(statement);
							else if (split.Key == "refs")
								src = new StatementSelector.NamedBacktraceSelector(SplitPipeList(split.Value));
							else
								src = new StatementSelector.BacktraceLineSelector(statement);
						}
						sources.Add(src);
					}

					var format = conditions.GetOrDefault("format") ?? throw new ProcessingError("Missing 'format' field", backtrace);

					m = regex2.Match(format);
					if (!m.Success)
						throw new ProcessingError("Invalid format", backtrace);

					string targetStatementName = m.Groups[1].Value;
					var formatComponents = m.Groups[2].Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
					// The format must end in '@*', which is then removed so the loop below sees
					// only the leading components; 'set(%target x @*)' yields target statement set
					// with components %target and x.
					if (formatComponents.Last() != "@*")
						throw new ProcessingError("Last component in the statement format should be '@*'", backtrace);
					formatComponents.RemoveAt(formatComponents.Count - 1);

					var resultingStatementDefinition = new List<SourceGroupRuleSet.MatchCondition>();
					foreach (var f in formatComponents)
					{
						// %target and %file are placeholders; a component equal to a header
						// variable becomes an indexed match on that variable, and anything else
						// must appear literally.
						if (f == "%target")
							resultingStatementDefinition.Add(new SourceGroupRuleSet.MatchCondition.TargetNameMatch());
						else if (f == "%file")
							resultingStatementDefinition.Add(new SourceGroupRuleSet.MatchCondition.FileNameMatch());
						else
						{
							var idx = variables.IndexOf(v => v.key == f) ?? -1;
							if (idx == -1)
								resultingStatementDefinition.Add(new SourceGroupRuleSet.MatchCondition.LiteralMatch(f));
							else
								resultingStatementDefinition.Add(new SourceGroupRuleSet.MatchCondition.IndexedValueMatch(idx, variables[idx]));
						}
					}

					// Without insert, or with 'error', creating new statements is refused with a
					// message; before and after anchor on the listed statements, using Sequential
					// and Parallel modes.
					PositionHandler require = null;
					var i3 = conditions.GetOrDefault("insert");
					if (i3 != null)
					{
						var anchor = SizeFormatter.SplitString(i3, ' ', i3, null);
						switch (anchor.Key?.ToLower())
						{
							case "error":
								require = new PositionHandler.RequirePositionHandler(anchor.Value ?? statementName + " does not support creating new statements");
								break;
							case "before":
								require = new PositionHandler.AnchorBasedHandler(SplitPipeList(anchor.Value), ExecutionMode.Sequential);
								break;
							case "after":
								require = new PositionHandler.AnchorBasedHandler(SplitPipeList(anchor.Value), ExecutionMode.Parallel);
								break;
							default:
								throw new ProcessingError("Invalid 'insert'", backtrace);
						}
					}
					else
						require = new PositionHandler.RequirePositionHandler(statementName + " does not support creating new statements");

					var subFormatAndOrder = LoadArrayFormatAndOrder(conditions.GetOrDefault("subformat"), conditions.GetOrDefault("groups"), backtrace);

					// Flags are separated by spaces or tabs; unknown flags are ignored.
					if (conditions.TryGetValue("flags", out var rawFlags))
					{
						foreach (var flag in rawFlags.Trim().Split(' ', '\t'))
						{
							switch (flag.ToLower())
							{
								case "deleteonempty":
									subFormatAndOrder.DeleteEntryIfEmpty = true;
									break;
							}
						}
					}

					result.Add(new SourceGroupRuleSet(statementName, variables, sources.ToArray(), targetStatementName, resultingStatementDefinition.ToArray(), require, subFormatAndOrder));
				}
				catch (ProcessingError ex)
				{
					AddError(ex.Message, ex.Backtrace);
				}
			}
		}

		return result.ToArray();
	}


	static int FindSplitter(string primaryFormat, int start)
	{
		int depth = 0;
		for (int i = start; i < primaryFormat.Length; i++)
		{
			switch (primaryFormat[i])
			{
				case '(':
				case '[':
					depth++;
					break;
				case ')':
				case ']':
					depth--;
					break;
				case ' ':
				case '\t':
					if (depth == 0)
						return i;
					break;
			}
		}

		return primaryFormat.Length;
	}

	/// <summary>
	/// Builds the ArgumentSpec from the subformat and groups fields; a null field leaves its part
	/// unset.
	/// </summary>
	ArgumentSpec LoadArrayFormatAndOrder(string format, string order, TargetBacktraceEntry backtrace)
	{
		var result = new ArgumentSpec();

		if (format != null)
		{
			var components = new List<OptionDefinition>();

			int pos = 0, next = FindSplitter(format, 0);
			// After the last component next equals the length, so pos passes it and the loop ends;
			// runs of spaces give empty pieces that are skipped.
			while (pos >= 0 && pos < format.Length)
			{
				var c = format.Substring(pos, next - pos).Trim();
				if (c != "")
				{
					// An '@name' terminator must be the final component; any component after it is
					// an error.
					if (result.FormatTerminatorStatementName != null)
						throw new ProcessingError("Array 'subformat' component should be the last one", backtrace);

					if (c.StartsWith("%"))
					{
						// '%name=constraint' gives a variable with a parsed constraint; a bare
						// '%name' has none.
						var kv = SizeFormatter.SplitString(c, '=', c, null);
						var component = new OptionDefinition() { Variable = kv.Key.TrimStart('%') };
						if (kv.Value != null)
							component.Constraint = ArgumentModel.ParsedName.ParseAll(kv.Value);

						components.Add(component);
					}
					else if (c.StartsWith("@"))
					{
						result.FormatTerminatorStatementName = c.TrimStart('@');
					}
					else
						throw new ProcessingError("Invalid 'subformat' component: " + c, backtrace);
				}

				pos = next + 1;
				next = FindSplitter(format, pos);
			}

			result.IntraArrayMatchFormat = components.ToArray();
		}

		if (order != null)
		{
			// Groups are space-separated names, each wrapped in an OptionSpec.
			result.Right = order.Split(' ')
				.Select(x => x.Trim())
				.Where(x => x != "")
				.ArraySelect(x => new OptionSpec(x));
		}

		return result;
	}


	/// <summary>
	/// Splits 'a|b()' into a and b, trimming trailing parentheses. Null input, or a first item of
	/// '*', yields null, which RuleEntry.Match treats as no name restriction.
	/// </summary>
	public static string[] SplitPipeList(string raw)
	{
		if (raw == null)
			return null;
		var list = raw.Split('|').ArraySelect(x => x.TrimEnd('(', ')'));
		if (list.Length == 0 || list[0] == "*")
			list = null;
		return list;
	}

	/// <summary>
	/// The file's condition is handed to the builder with the parser's errors, so the errors are
	/// kept rather than thrown and the file can later be checked for changes.
	/// </summary>
	public static StatementBuilder<ArgumentSource, QueryDefinition> LoadStatementSet(string file, IStringTransformer features, HashSet<string> configuration)
	{
		StatementDefinitionParser l = new StatementDefinitionParser(configuration, features);
		var statements = l.ParseStatements(file);

		var result = new StatementBuilder<ArgumentSource, QueryDefinition>(l.Errors, new Condition2[] { Condition2.FromFile(file) });
		foreach (var statement in statements)
			result.Add(statement);

		return result;
	}
}
