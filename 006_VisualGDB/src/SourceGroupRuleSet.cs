/*
 * Finds the statements of one command that belong to a given target and wraps them as a
 * PropertyNode. Each selector supplies candidate statements, and Matches walks the conditions over
 * a statement's leading arguments, recording where the matched prefix ends and the flags set by
 * the conditions. The collected MatchState values become ArgumentBinders in a StatementCollection.
 * When no statement matched, that collection later creates one, using a query built from the same
 * conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class SourceGroupRuleSet : IStatementFactory<ArgumentSource, QueryDefinition>
{
	private readonly string _name;
	public readonly RuleDefinition[] rules;
	public readonly StatementSelector[] sources;
	public readonly string groupKey;
	public readonly MatchCondition[] conditions;
	public readonly PositionHandler layout;
	public readonly ArgumentSpec definition;


	public string Name
	{
		get { return _name; }
	}

	public SourceGroupRuleSet(string name, RuleDefinition[] suppressions, StatementSelector[] identificationRules, string groupName, MatchCondition[] actualPropertyNames, PositionHandler propertyProducer, ArgumentSpec info)
	{
		definition = info;
		_name = name;
		rules = suppressions;
		sources = identificationRules ?? new StatementSelector[0];
		groupKey = groupName;
		conditions = actualPropertyNames;
		layout = propertyProducer;
	}

	/// <summary>
	/// Collects every statement that matches the target across all selectors, adding each statement
	/// once. Statements in files that the resolver reports as not editable are skipped.
	/// </summary>
	public ArgumentModel.IEntrySet CreateStatement(StatementFactory<ArgumentSource, QueryDefinition> factory, IPackageResolver resolver, TokenizedValue target, BacktraceContext context, bool flag)
	{
		var items = new List<MatchState>();
		var added = new HashSet<ArgumentSource>();
		foreach (var rule in sources)
		{
			foreach (var statement in rule.SelectStatements<ArgumentSource, QueryDefinition>(context, factory, flag))
			{
				MatchState group;
				if (!added.Contains(statement) && Matches(statement, target, rule, out group))
				{
					if (!resolver.ResolvePackage(statement.File.RawFilePath).IsNonEditable)
					{
						items.Add(group);
						added.Add(statement);
					}
				}
			}
		}

		// The parameters are the value each condition yields for the target, followed by the
		// spec's default arguments; GetOrCreateStatement passes this query on only when it has to
		// create a new statement.
		var properties = new QueryDefinition
		{
			correspondingCommand = groupKey,
			parameters = conditions
				.Select(i => i.GetValue(target))
				.Concat(definition.GetDefaultArguments())
				.ToArray()
		};
		var configProvider = new StatementCollection(items.ToArray(), definition, layout, factory, context, properties, resolver);
		return new PropertyNode(groupKey, configProvider, definition);
	}

	private bool Matches(ArgumentSource statement, TokenizedValue target, StatementSelector rule, out MatchState group)
	{
		group = default(MatchState);
		if (StringComparer.InvariantCultureIgnoreCase.Compare(statement?.Name, groupKey) != 0)
			return false;

		// Conditions and arguments are consumed in step until either runs out; an optional hit
		// undoes the index step, so the same argument is tried against the next condition.
		// Example: conditions [literal "A", indexed, target name] and arguments ["A", "app"]: "A"
		// matches at 0; if the indexed condition reports "app" as optional, the index stays 1; the
		// target name then matches "app" and the index ends at 2.
		for (int i = 0; i < conditions.Length && group.index < statement.Arguments.Count; i++, group.index++)
		{
			bool didNotMatch;
			if (!conditions[i].Matches(statement.Arguments[group.index], target, rule, i, ref group.state, out didNotMatch))
				return false;
			if (didNotMatch)
				group.index--;

		}

		// group.index now points at the first argument after the matched prefix.
		group.statement = statement;
		return true;
	}

	public struct RuleDefinition
	{
		public string key;
		public HashSet<string> values;
		public string defaultValue;

		/// <summary>
		/// Parses text such as "mode=debug|*release" into key "mode", the case-insensitive value
		/// set {debug, release} and default "release"; with no starred part the first part becomes
		/// the default.
		/// </summary>
		public RuleDefinition(string definition)
		{
			definition = definition.Trim();
			var pair = SizeFormatter.SplitString(definition, '=', definition, null);
			key = pair.Key;
			values = null;
			defaultValue = null;
			if (pair.Value.IsNonTrivial())
			{
				var parts = pair.Value.Split('|');
				var defaultIndex = parts.IndexOf(i => i.StartsWith("*")).GetValueOrDefault();
				values = parts.Select(i => i.TrimStart('*')).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
				defaultValue = parts[defaultIndex].TrimStart('*');
			}
		}
	}

	public abstract class MatchCondition
	{
		public abstract bool Matches(CMakeNode node, TokenizedValue target, StatementSelector selector, int position, ref OptionalFlag state, out bool isOptional);

		public abstract string GetValue(TokenizedValue target);

		protected MatchCondition()
		{
		}

		public class LiteralMatch : MatchCondition
		{
			public readonly string literal;
			public LiteralMatch(string literal)
			{
				this.literal = literal;
			}
			public override bool Matches(CMakeNode node, TokenizedValue target, StatementSelector selector, int position, ref OptionalFlag state, out bool isOptional)
			{
				isOptional = false;
				return StringComparer.InvariantCultureIgnoreCase.Compare(node.Content, this.literal) == 0;
			}

			public override string GetValue(TokenizedValue target)
			{
				return literal;
			}

			public override string ToString()
			{
				return this.literal;
			}
		}

		public class TargetNameMatch : MatchCondition
		{

			public TargetNameMatch()
			{

			}

			/// <summary>
			/// An exact, case-insensitive name match sets state.IsSet; under a
			/// NamedBacktraceSelector any non-null argument is also accepted without setting it,
			/// and every accepted match stores this condition's position in state.Value.
			/// </summary>
			public override bool Matches(CMakeNode node, TokenizedValue target, StatementSelector selector, int position, ref OptionalFlag state, out bool isOptional)
			{
				isOptional = false;
				bool matches = StringComparer.InvariantCultureIgnoreCase.Compare(node.Content, target.Value) == 0;
				if (matches)
					state.IsSet = true;
				if (!matches && selector is StatementSelector.NamedBacktraceSelector && node.Content != null)
					matches = true;
				if (matches)
					state.Value = position;
				return matches;

			}

			public override string GetValue(TokenizedValue target)
			{
				return target.Value;
			}

			public override string ToString()
			{
				return "(target name)";
			}
		}

		public class FileNameMatch : MatchCondition
		{
			public FileNameMatch()
			{

			}

			public override bool Matches(CMakeNode node, TokenizedValue target, StatementSelector selector, int position, ref OptionalFlag state, out bool isOptional)
			{
				isOptional = false;
				return StringComparer.InvariantCultureIgnoreCase.Compare(node.Content, target.Name) == 0;
			}

			public override string GetValue(TokenizedValue target)
			{
				return target.Name;
			}

			public override string ToString()
			{
				return "(file name)";
			}
		}

		public class IndexedValueMatch : MatchCondition
		{
			public readonly int index;
			readonly RuleDefinition rule;
			public IndexedValueMatch(int index, RuleDefinition rule)
			{
				this.index = index;
				this.rule = rule;
			}

			/// <summary>
			/// A target part of "*" accepts any argument, as optional when the argument is not one
			/// of the rule's known values. Otherwise an equal argument matches; and when the target
			/// part is the rule's default while the argument is not a known value, the value counts
			/// as omitted. Example: values {debug, release}, default release, target part
			/// "release", argument "main.c" gives an optional match.
			/// </summary>
			public override bool Matches(CMakeNode node, TokenizedValue target, StatementSelector selector, int position, ref OptionalFlag state, out bool isOptional)
			{
				var group = target.Parts?.TryGet(index);
				if (group == "*")
				{
					isOptional = rule.values?.Contains(node.Content ?? "") == false;
					return true;
				}
				isOptional = false;
				if (StringComparer.InvariantCultureIgnoreCase.Compare(node.Content, group) == 0)
					return true;
				if (group == rule.defaultValue && rule.values?.Contains(node.Content ?? "") == false)
				{
					isOptional = true;
					return true;
				}
				return false;
			}

			public override string GetValue(TokenizedValue target)
			{
				if (target.Parts == null)
					return null;
				return target.Parts.TryGet(index);
			}

			public override string ToString()
			{
				return string.Format("[{0}]", index);
			}
		}
	}
	public class StatementCollection
	{
		readonly ArgumentSpec _mfActual;


		ArgumentBinder[] __projects;
		PositionHandler _propertyProducer;
		private readonly StatementFactory<ArgumentSource, QueryDefinition> _factory;
		private readonly BacktraceContext _context;
		private readonly QueryDefinition _description;
		private readonly IPackageResolver _resolver;

		public ArgumentBinder[] Statements
		{
			get
			{
				return __projects;
			}
			private set
			{
				__projects = value;
			}
		}

		public StatementCollection(MatchState[] items, ArgumentSpec configInfo, PositionHandler propertyProducer, StatementFactory<ArgumentSource, QueryDefinition> factory, BacktraceContext context, QueryDefinition description, IPackageResolver resolver)
		{
			_mfActual = configInfo;
			// Runs before the other fields are set, so CreateBinder can only rely on _mfActual,
			// which is assigned just above.
			Statements = items.ArraySelect(CreateBinder);
			_propertyProducer = propertyProducer;
			_factory = factory;
			_context = context;
			_description = description;
			_resolver = resolver;
		}

		public ArgumentBinder GetOrCreateStatement()
		{
			// With no matched statements, a new one is created from the stored query, and the
			// collection then holds only that statement.
			if (Statements.Length == 0)
			{
				int index;
				var projectStatement = _propertyProducer.a_2<ArgumentSource, QueryDefinition>(_factory, _resolver, _context, _description, out index);
				var projectProperty = new ArgumentBinder(projectStatement, _mfActual, index, default(OptionalFlag));
				Statements = new[] { projectProperty };
				return projectProperty;
			}
			// Prefers a binder with a higher BoolAsInt; OrderByDescending is stable, so among ties
			// the earliest match wins.
			return Statements.OrderByDescending(i => i.BoolAsInt).First();
		}

		private ArgumentBinder CreateBinder(MatchState match)
		{
			return new ArgumentBinder(match.statement, _mfActual, match.index, match.state);
		}
	}

	/// <summary>
	/// One matched statement, the index just past its matched arguments, and the flags its
	/// conditions set.
	/// </summary>
	public struct MatchState
	{
		public ArgumentSource statement;
		public int index;
		public OptionalFlag state;
	}
}
