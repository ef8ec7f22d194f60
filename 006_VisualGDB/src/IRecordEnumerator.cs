/*
 * Enumerates the debug ranges of a compilation unit for a given address.
 */
using System.Collections.Generic;

public interface IRecordEnumerator
{
	IEnumerable<DebugRange> Enumerate(CompilationUnit unit, ulong address);
}
