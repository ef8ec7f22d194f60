/*
 * Represents one symbol by name, address and source location. It links the symbol to the symbols
 * it references and to those that reference it, so the graph can be walked in both directions.
 */
using System.Collections.Generic;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Annotations.Public
{
	public interface ISymbolWithReferences
	{
		string Name { get; }
		ulong Address { get; }
		FileAndLine Location { get; }
		IEnumerable<ISymbolWithReferences> References { get; }
		IEnumerable<ISymbolWithReferences> ReverseReferences { get; }
	}
}
