using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The statement kinds a rules file knows, by name. A "values" option of a property group names
/// one of them followed by its arguments (e.g. "absrel VAR1 VAR2"); CreateEntrySet hands the
/// arguments to that kind, which builds the editable entries for the statements it finds.
/// </summary>
public class StatementBuilder<_Statement, _NewStatementArgs> : PropertyGroupBase where _Statement : StatementBase
{
	readonly Dictionary<string, IStatementFactory<_Statement, _NewStatementArgs>> _Factories = new Dictionary<string, IStatementFactory<_Statement, _NewStatementArgs>>();
	readonly ProcessingError[] _Errors;
	readonly Condition2[] _Conditions;

	public StatementBuilder(IEnumerable<ProcessingError> errors, Condition2[] conditions)
	{
		_Errors = errors?.ToArray() ?? new ProcessingError[0];
		_Conditions = conditions ?? new Condition2[0];
	}

	/// <summary>Problems found while the statement definitions were read.</summary>
	public IEnumerable<ProcessingError> Errors => _Errors;

	public Condition2[] Conditions => _Conditions;

	/// <summary>
	/// Registers a statement kind; a later kind with the same name replaces the earlier one.
	/// </summary>
	public void Add(IStatementFactory<_Statement, _NewStatementArgs> factory)
	{
		_Factories[factory.Name] = factory;
	}

	/// <summary>The statement kind of the given name, or null.</summary>
	public IStatementFactory<_Statement, _NewStatementArgs> GetFactory(string name)
	{
		IStatementFactory<_Statement, _NewStatementArgs> factory;
		if (name != null && _Factories.TryGetValue(name, out factory))
			return factory;
		return null;
	}

	/// <summary>
	/// Builds the entries of one "values" option: its first word names the statement kind, the
	/// rest are that kind's arguments. Missing statements are created on the first edit.
	/// </summary>
	public ArgumentModel.IEntrySet CreateEntrySet(Node2.ValuesOption option, StatementFactory<_Statement, _NewStatementArgs> factory, BacktraceContext context, IPackageResolver resolver, string name)
	{
		string[] words = option.Items;
		if (words == null || words.Length == 0)
			words = (option.Text ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0)
			throw new ProcessingError("Missing statement type", option.Origin);

		IStatementFactory<_Statement, _NewStatementArgs> kind = GetFactory(words[0])
			?? throw new ProcessingError("Unknown statement type: " + words[0], option.Origin);

		TokenizedValue value = new TokenizedValue
		{
			Parts = words.Skip(1).ToArray(),
			Name = name ?? option.Name,
			Value = option.Text,
		};
		return kind.CreateStatement(factory, resolver, value, context, true);
	}
}
