using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.PropertyEngine;

/// <summary>
/// The structured properties of one target, as built from its property groups: the editable
/// values by property name, the option groups with their bound parameters for the property pages,
/// the statements behind them, and the files they were loaded from.
/// </summary>
public class ConfigReader
{
	/// <summary>One option group with the parameters bound to its options.</summary>
	public class ResolvedDescriptor
	{
		public readonly string Name;
		public readonly ArgumentModel.ParameterSlot[] Parameters;

		public ResolvedDescriptor(string name, ArgumentModel.ParameterSlot[] parameters)
		{
			Name = name;
			Parameters = parameters ?? new ArgumentModel.ParameterSlot[0];
		}

		public override string ToString() => Name;
	}

	/// <summary>The statement the property groups were read for.</summary>
	public readonly TargetBacktraceEntry Backtrace;
	public readonly ResolvedDescriptor[] Groups;
	/// <summary>The statements behind the properties.</summary>
	public readonly ArgumentModel.IEntrySet[] EntrySets;
	public readonly Condition2[] Conditions;
	public readonly ProcessingError[] Errors;

	readonly Dictionary<string, ArgumentModel.IListValues> _Properties;
	// Properties found through the statements rather than bound by name; dropped by UnloadTemporaryResources.
	readonly Dictionary<string, ArgumentModel.IListValues> _LookedUp = new Dictionary<string, ArgumentModel.IListValues>();

	public ConfigReader(TargetBacktraceEntry backtrace, ResolvedDescriptor[] groups, Dictionary<string, ArgumentModel.IListValues> properties, ArgumentModel.IEntrySet[] entrySets, IEnumerable<Condition2> conditions, ProcessingError[] errors)
	{
		Backtrace = backtrace;
		Groups = groups ?? new ResolvedDescriptor[0];
		_Properties = properties ?? new Dictionary<string, ArgumentModel.IListValues>();
		EntrySets = entrySets ?? new ArgumentModel.IEntrySet[0];
		Conditions = conditions?.Where(c => c != null).ToArray() ?? new Condition2[0];
		Errors = errors ?? new ProcessingError[0];
	}

	/// <summary>The names of the properties bound by name.</summary>
	public IEnumerable<string> PropertyNames => _Properties.Keys;

	/// <summary>
	/// The value of the property called <paramref name="name"/>: a bound property first, else the
	/// first statement set that has an entry of that name. A missing one gives null, or throws when
	/// <paramref name="required"/> is set.
	/// </summary>
	public ArgumentModel.IListValues GetProperty(string name, bool required)
	{
		ArgumentModel.IListValues result;
		if (name != null && (_Properties.TryGetValue(name, out result) || _LookedUp.TryGetValue(name, out result)))
			return result;

		result = null;
		if (name != null)
		{
			foreach (var set in EntrySets)
			{
				result = set?.FindEntry(name, false);
				if (result != null)
				{
					_LookedUp[name] = result;
					break;
				}
			}
		}

		if (result == null && required)
			throw new Exception("The selected target does not provide a property called '" + name + "'");
		return result;
	}

	/// <summary>The value of the property as one string (see GetProperty for a missing one).</summary>
	public string GetMandatoryValue(string name, bool required) => ConfigValueParser.GetString(GetProperty(name, required));

	/// <summary>The option group called <paramref name="name"/>, or null.</summary>
	public ResolvedDescriptor FindGroup(string name) => Groups.FirstOrDefault(g => g.Name == name);

	/// <summary>True when all property groups were read without errors.</summary>
	public bool IsComplete() => Errors.Length == 0;

	/// <summary>False once any file the properties were read from has changed.</summary>
	public bool IsUpToDate() => Conditions.All(c => c.IsCurrent);

	/// <summary>Forgets the properties found through the statements; they are looked up again on the next use.</summary>
	public void UnloadTemporaryResources() => _LookedUp.Clear();

	/// <summary>
	/// Opens one edit block on every file the statements come from, so that several property
	/// changes are written out together when the returned object is disposed.
	/// </summary>
	public IDisposable StartBlockEdit()
	{
		var owners = EntrySets.Where(s => s != null)
			.SelectMany(s => s.Items ?? Enumerable.Empty<StatementBase>())
			.Select(s => s?.Owner)
			.Where(o => o != null)
			.Distinct()
			.ToArray();
		return new BlockEdit(owners.Select(o => o.Begin()).Where(d => d != null).ToArray());
	}

	/// <summary>The scope that the property pages commit their changes in.</summary>
	public IDisposable CreateCommitScope() => StartBlockEdit();

	class BlockEdit : IDisposable
	{
		IDisposable[] _Blocks;

		public BlockEdit(IDisposable[] blocks)
		{
			_Blocks = blocks;
		}

		/// <summary>Blocks are closed in the reverse order of opening; a second call does nothing.</summary>
		public void Dispose()
		{
			var blocks = _Blocks;
			_Blocks = null;
			if (blocks == null)
				return;
			for (int i = blocks.Length - 1; i >= 0; i--)
				blocks[i].Dispose();
		}
	}
}
