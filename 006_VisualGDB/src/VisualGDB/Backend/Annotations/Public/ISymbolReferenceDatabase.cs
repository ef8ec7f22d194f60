/*
 * Gives access to a symbol reference graph: all symbols, lookup of a symbol by address, and status
 * flags that say whether relocations and symbols are present.
 */
using System.Collections.Generic;

namespace VisualGDB.Backend.Annotations.Public
{
	/// <summary>
	/// The two values are distinct bits, so a status of 0x3 means both relocations and symbols are
	/// present.
	/// </summary>
	public enum SymbolReferenceStatusFlags
	{
		HasRelocations = 0x1,
		HasSymbols = 0x2,
	}

	public interface ISymbolReferenceDatabase
	{
		IEnumerable<ISymbolWithReferences> AllSymbols { get; }
		ISymbolWithReferences LookupSymbolByAddress(ulong address);
		SymbolReferenceStatusFlags Status { get; }
	}
}
