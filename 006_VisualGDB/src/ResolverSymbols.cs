using System;
using System.Collections.Generic;

/// <summary>
/// The symbols the settings resolvers look names up in: a result, and a scope that is a result
/// holding named child results. Find(name, true) finds a child by name; Find(null, false) gives
/// the scope itself.
/// </summary>
public class ResolverSymbols
{
	public class SymbolResult
	{
		public readonly string Name;

		public SymbolResult(string name)
		{
			Name = name;
		}

		public override string ToString() => Name;
	}

	public class SymbolScope : SymbolResult
	{
		readonly Dictionary<string, SymbolResult> _Children = new Dictionary<string, SymbolResult>(StringComparer.Ordinal);

		public SymbolScope(string name)
			: base(name)
		{
		}

		public void Add(SymbolResult child)
		{
			_Children[child.Name ?? ""] = child;
		}

		public SymbolResult Find(string name, bool byName)
		{
			if (!byName)
				return this;
			SymbolResult result;
			return _Children.TryGetValue(name ?? "", out result) ? result : null;
		}
	}
}
