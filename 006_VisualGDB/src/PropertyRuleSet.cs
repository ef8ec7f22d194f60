/*
 * Loads target rules from the *.tgt files of one directory, chains them to an optional parent set
 * and picks the rule that best fits a build target. LoadRules parses each file with the nested
 * parser into RuleDefinition values. It wraps each one as a RuleEntry that shares this set's
 * BuildVariableResolver. FindBestMatch asks the rules to match the target, own rules first and
 * then the parent's, and keeps the one with the highest priority. A matched RuleEntry then loads
 * its statements and property groups lazily, once per configuration, and reloads them when the
 * files behind them change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;
using Dravidor.PropertyEngine;
using VisualGDBProjectHelpers;

class PropertyRuleSet
{
	/// <summary>
	/// The parent's rules are consulted after this set's own rules; null ends the chain.
	/// </summary>
	readonly PropertyRuleSet m_Parent;
	public readonly string Directory;
	public static string CMakeRulesPath => HostHelpers.GetAssemblyRelativePath("Rules\\PropertyEngine\\CMake");
	List<RuleEntry> m_Extensions = new List<RuleEntry>();
	private readonly BuildVariableResolver m_Features = new BuildVariableResolver();
	/// <summary>
	/// One change-tracking condition per rule file that parsed without throwing; AllLoaded checks
	/// them.
	/// </summary>
	List<Condition2> m_DependentFiles = new List<Condition2>();

	public PropertyRuleSet(string path, PropertyRuleSet parent = null)
	{
		m_Parent = parent;
		Directory = path;
		LoadRules();
	}

	public void LoadRules()
	{
		// Both lists are cleared first, so a missing directory leaves the set empty rather than
		// keeping the rules of an earlier load.
		m_Extensions.Clear();
		m_DependentFiles.Clear();
		if (!System.IO.Directory.Exists(Directory))
			return;
		foreach (string file in System.IO.Directory.GetFiles(Directory, "*.tgt"))
		{
			// A file whose parse throws, such as one with a non-numeric location_offset, is logged
			// and skipped; none of its rules are added and the remaining files still load.
			try
			{
				RuleFileParser result = new RuleFileParser(m_Features, null, false);
				RuleDefinition[] statements = result.ParseRuleFile(file);
				m_Extensions.AddRange(statements.Select(TransformStatement));
				// Dependent files are cleared at the start of each load and appended per file.
				m_DependentFiles.Add(Condition2.FromFile(file));
			}
			catch (Exception error)
			{
				Logger.Logger4.Log(error, "failed to load " + file);
			}
		}
	}

	/// <summary>
	/// Returns false as soon as any tracked rule file is out of date; with no tracked files it
	/// returns true.
	/// </summary>
	public bool AllLoaded()
	{
		foreach (Condition2 f in m_DependentFiles)
			if (!f.IsCurrent)
				return false;

		return true;
	}

	/// <summary>
	/// Own rules come before the parent's, recursively, so the enumeration walks the whole chain.
	/// </summary>
	public IEnumerable<RuleEntry> AllRules => m_Extensions.Concat(m_Parent?.AllRules ?? Enumerable.Empty<RuleEntry>());

	public RuleEntry.RuleMatch FindBestMatch(ProjectModel.BuildTarget target)
	{
		// Non-matching rules give a RuleMatch with a null Owner and are dropped. OrderByDescending
		// is stable, so on equal Priority the earlier rule in AllRules wins, which favours this
		// set over its parent. With no match the default RuleMatch, whose Owner is null, is
		// returned.
		return AllRules.Select(x => x.Match(target)).Where(x => x.Owner != null).OrderByDescending(x => x.Owner.definition.Priority).FirstOrDefault();
	}

	private RuleEntry TransformStatement(RuleDefinition definition)
	{
		return new RuleEntry(definition, m_Features);
	}

	/// <summary>
	/// Reads an indentation-based format: an unindented line names a rule and the indented lines
	/// below it are 'key value' properties.
	/// </summary>
	private class RuleFileParser : ConditionalFileParser
	{
		public RuleFileParser(IStringTransformer features, HashSet<string> configuration = null, bool computingDependencyMap = false)
			: base(configuration, features, computingDependencyMap)
		{
		}

		public RuleDefinition[] ParseRuleFile(string file)
		{
			var result = new List<RuleDefinition>();
			var lines = ParseFile(file);

			for (int i = 0; i < lines.Length; i++)
			{
				// An indented line outside any rule is reported and skipped.
				if (lines[i].Indent != 0)
					AddError("Unexpected indentation", lines[i].Location);
				else
				{
					// Text from '#' on is a comment; without '#' the whole line is kept.
					string line = SizeFormatter.SubstringBefore(lines[i].Text, '#', lines[i].Text);
					var definition = new RuleDefinition { Name = line };

					// Consumes this rule's indented lines; on the next unindented line i is
					// stepped back so the outer loop's increment lands on it.
					for (i++; i < lines.Length; i++)
					{
						if (lines[i].Indent == 0)
						{
							i--;
							break;
						}

						line = SizeFormatter.SubstringBefore(lines[i].Text, '#', lines[i].Text);
						// Tabs become spaces so a tab also separates the key from its value.
						var kv = SizeFormatter.SplitString(line.Replace('\t', ' '), ' ', null, null);
						string value = kv.Value?.Trim();
						string key = kv.Key?.Trim();

						// Unknown keys are ignored. Relative file paths are resolved against the
						// directory of the .tgt file.
						switch (key)
						{
							case "match":
								// A null MatchNames makes Match accept the rule whatever
								// statements the backtrace holds.
								if (value == "*")
									definition.MatchNames = null;
								else
									definition.MatchNames = StatementDefinitionParser.SplitPipeList(value);
								break;
							case "priority":
								// A value that does not parse leaves Priority at 0.
								int.TryParse(value, out definition.Priority);
								break;
							case "vars":
								definition.Vars = value.Split(';').ArraySelect(x => PropertyDictionary.KeyValue.FromString(x.Trim()).Trim());
								break;
							case "props":
								definition.PropsFile = Path.Combine(Path.GetDirectoryName(file), value);
								break;
							case "statements":
								definition.StatementsFile = Path.Combine(Path.GetDirectoryName(file), value);
								break;
							case "fileprops":
								definition.FilePropsFile = Path.Combine(Path.GetDirectoryName(file), value);
								break;
							case "refs":
								definition.References = value.Split(',').ArraySelect(x => x.Trim());
								break;
							case "update":
								definition.Updates = value.Split(',').ArraySelect(x => PropertySchemaReader.ParseDefinition(x.Trim())).WhereNotNullArray();
								break;
							case "spelling":
								definition.Spelling = value.Trim();
								break;
							case "spelling_regex":
								definition.SpellingRegex = new Regex(value.Trim(), RegexOptions.IgnoreCase);
								break;
							case "location":
								// A leading '-' marks the rule as negated and is stripped before
								// the list is split; 'type' strips the '-' too but does not set
								// Negated.
								if (value.StartsWith("-"))
									definition.Negated = true;
								definition.Locations = StatementDefinitionParser.SplitPipeList(value.TrimStart('-'));
								break;
							case "type":
								definition.TypeFilter = StatementDefinitionParser.SplitPipeList(value.TrimStart('-'));
								break;
							case "namematch":
								definition.NameRegex = new Regex(value.Trim(), RegexOptions.IgnoreCase);
								break;
							case "location_offset":
								// int.Parse throws on a malformed value, which abandons the whole
								// file in LoadRules.
								definition.LocationOffset = int.Parse(value.Trim());
								break;
						}
					}

					// Only rules that name a props file or are negated are kept.
					if (definition.PropsFile != null || definition.Negated)
						result.Add(definition);
				}
			}

			return result.ToArray();
		}
	}

	/// <summary>
	/// Wraps one rule definition, matches it against build targets and caches the files it refers
	/// to per configuration.
	/// </summary>
	public class RuleEntry
	{
		public readonly RuleDefinition definition;
		public readonly IStringTransformer source;
		Dictionary<RuleCacheKey, LazyLoaders> m_ScopedExtensions = new Dictionary<RuleCacheKey, LazyLoaders>();

		public RuleEntry(RuleDefinition toolDef, IStringTransformer features)
		{
			definition = toolDef;
			source = features;
		}

		public override string ToString()
		{
			return definition.Name;
		}

		/// <summary>
		/// Checks the type filter, then the name regex, then the backtrace; a failing check returns
		/// a RuleMatch with a null Owner.
		/// </summary>
		public RuleMatch Match(ProjectModel.BuildTarget macro)
		{
			if (!definition.TypeFilter.IsNullOrEmpty())
			{
				// A target with no known type passes the filter.
				if (macro.Info?.type != null && !definition.TypeFilter.Contains(macro.Info.type, StringComparer.InvariantCultureIgnoreCase))
					return new RuleMatch();
			}

			// When a regex is set, a target with no name is tested as an empty string.
			if (definition.NameRegex?.IsMatch(macro.Info?.name ?? "") == false)
				return new RuleMatch();

			if (!definition.MatchNames.IsNullOrEmpty() && macro.Backtrace != null)
			{
				// Only the first backtrace entry whose statement is one of MatchNames is used.
				for (int i = 0; i < macro.Backtrace.Length; i++)
				{
					if (!macro.Backtrace[i].StatementName.IsNullOrEmpty() && definition.MatchNames.Contains(macro.Backtrace[i].StatementName, StringComparer.InvariantCultureIgnoreCase))
					{
						if (!definition.Locations.IsNullOrEmpty())
						{
							// With Locations set, the result moves to the first entry of the whole
							// backtrace, searched from index 0, whose statement is in Locations;
							// if none is, the matching entry is kept.
							for (int j = 0; j < macro.Backtrace.Length; j++)
							{
								if (definition.Locations.Contains(macro.Backtrace[j].StatementName ?? "", StringComparer.InvariantCultureIgnoreCase))
								{
									i = j;
									break;
								}
							}
						}

						if (definition.LocationOffset != 0)
						{
							// The offset shifts the chosen entry and is clamped to the backtrace:
							// with 3 entries, i = 1 and offset 5 gives 6, clamped to 2; offset -2
							// gives -1, clamped to 0.
							i += definition.LocationOffset;
							if (i < 0)
								i = 0;

							if (i >= macro.Backtrace.Length)
								i = macro.Backtrace.Length - 1;
						}

						return new RuleMatch(this, macro.Backtrace[i]);
					}
				}
			}

			// A rule without match names matches any target that passed the filters, anchored at
			// the first backtrace entry or at a default entry when there is no backtrace; a rule
			// with names that found none does not match.
			if (definition.MatchNames.IsNullOrEmpty())
				return new RuleMatch(this, macro.Backtrace == null ? default(TargetBacktraceEntry) : macro.Backtrace.FirstOrDefault());

			return new RuleMatch();
		}

		LazyLoaders GetScopedExtension(HashSet<string> configuration)
		{
			// Configurations that join to the same string share one cached LazyLoaders.
			return m_ScopedExtensions.GetOrInsert(new RuleCacheKey(configuration), _ => new LazyLoaders(definition, source, configuration));
		}

		public ConditionalPropertyGroup GetItems(HashSet<string> configuration, ChildItemNode item)
		{
			var scoped = GetScopedExtension(configuration);
			// A non-null item selects the fileprops group, otherwise the props group; load errors
			// are logged and yield the last loaded value or null instead of throwing.
			if (item != null)
				return scoped.FallbackItems.Get(false);
			return scoped.Items.Get(false);
		}

		public StatementBuilder<ArgumentSource, QueryDefinition> LoadStatements(HashSet<string> configuration, bool throwOnError = false)
		{
			return GetScopedExtension(configuration).StatementsLoader.Get(throwOnError);
		}

		/// <summary>
		/// Result of Match; a null Owner means the rule did not match.
		/// </summary>
		public struct RuleMatch
		{
			public RuleEntry Owner;
			public TargetBacktraceEntry Target;
			public RuleMatch(RuleEntry definition, TargetBacktraceEntry targetStatementBacktrace)
			{
				Owner = definition;
				Target = targetStatementBacktrace;
			}
		}

		/// <summary>
		/// The three loaders built for one configuration, each tied to one of the rule's files.
		/// </summary>
		class LazyLoaders
		{
			public LazyLoaders(RuleDefinition definition, IStringTransformer features, HashSet<string> cfg)
			{
				StatementsLoader = new LazyLoader<StatementBuilder<ArgumentSource, QueryDefinition>>(definition.StatementsFile, f => StatementDefinitionParser.LoadStatementSet(f, features, cfg));
				Items = new LazyLoader<ConditionalPropertyGroup>(definition.PropsFile, delegate (string f)
				{
					return new PropertySchemaReader(cfg, features, false).LoadPropertyGroups(f);
				});
				FallbackItems = new LazyLoader<ConditionalPropertyGroup>(definition.FilePropsFile, delegate (string f)
				{
					return new PropertySchemaReader(cfg, features, false).LoadPropertyGroups(f);
				});
			}
			public readonly LazyLoader<StatementBuilder<ArgumentSource, QueryDefinition>> StatementsLoader;
			public readonly LazyLoader<ConditionalPropertyGroup> Items;
			public readonly LazyLoader<ConditionalPropertyGroup> FallbackItems;

			public class LazyLoader<_Obj> where _Obj : PropertyGroupBase
			{
				string m_Path;
				Func<string, _Obj> m_Loader;
				_Obj m_Value;

				public LazyLoader(string path, Func<string, _Obj> loader)
				{
					m_Path = path;
					m_Loader = loader;
				}

				/// <summary>
				/// Returns null when the rule names no file. A cached value is reused while every
				/// condition it carries is current; otherwise the loader runs again.
				/// </summary>
				public _Obj Get(bool throwOnError)
				{
					if (m_Path == null)
						return default(_Obj);

					bool upToDate = false;
					if (m_Value != null)
					{
						upToDate = true;
						foreach (Condition2 f in m_Value.Conditions)
							if (!f.IsCurrent)
								upToDate = false;
					}

					if (!upToDate)
					{
						try
						{
							m_Value = m_Loader(m_Path);
						}
						catch (Exception error)
						{
							Logger.Logger4.Log(error, "failed to load " + m_Path);
							if (throwOnError)
								throw;
						}
					}

					return m_Value;
				}
			}
		}

		/// <summary>
		/// Identifies a configuration by its elements joined with ';'; the struct's default
		/// equality compares that string.
		/// </summary>
		struct RuleCacheKey
		{
			public readonly string Key;
			public RuleCacheKey(HashSet<string> cfg)
			{
				Key = string.Join(";", cfg.EnsureNotNull().ToArray());
			}
		}
	}

	/// <summary>
	/// Settings of one rule as read from a .tgt file; fields stay at their defaults when their key
	/// is absent.
	/// </summary>
	public struct RuleDefinition
	{
		public string Name;
		public string[] MatchNames;
		public int Priority;
		public string StatementsFile;
		public string PropsFile;
		public string FilePropsFile;
		public string[] References;
		public Node2.ValuesOption[] Updates;
		public string Spelling;
		public Regex SpellingRegex;
		public string[] Locations;
		public bool Negated;
		public string[] TypeFilter;
		public int LocationOffset;
		public PropertyDictionary.KeyValue[] Vars;
		public Regex NameRegex;
	}
}
