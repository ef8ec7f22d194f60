/*
 * Disposable receiver of compilation-unit range attributes and of ranges given as ulong start and
 * end.
 */
using System;

public interface IProjectNotifier : IDisposable
{
	void ProcessRanges(CompilationUnit unit, DebugEntry.AttributeList.AttributeValues.AttributeValue value);
	void AddRangeEntry(ulong start, ulong end);
}
