using System.Collections.Generic;

public interface IPagedRecordReader
{
	IEnumerable<DebugRange> Enumerate(CompilationUnit.RangeListHeader header, long offset);
}
