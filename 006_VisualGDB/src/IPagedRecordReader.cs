/*
 * Derived readers read from the shared binary stream and enumerate the debug ranges of a range
 * list header from an offset.
 */
using System.Collections.Generic;

public abstract class IPagedRecordReader
{
	protected ObjectFile.BinaryReadHelper Stream;

	public abstract IEnumerable<DebugRange> Enumerate(CompilationUnit.RangeListHeader header, long offset);
}
