/*
 * A disposable session with its config snapshot, symbol cache, DWARF reader and start time.
 */
using System;

public interface ISessionContext : IDisposable
{
	IUnitSnapshot Config { get; }
	SymbolCache2 Output { get; }
	DwarfReader Context { get; }
	DateTime StartTime { get; }
}
