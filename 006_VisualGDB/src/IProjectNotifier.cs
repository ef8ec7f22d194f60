using System;

public interface IProjectNotifier : IDisposable
{
	void ProcessRanges(CompilationUnit unit, DebugEntry.AttributeList.AttributeValues.AttributeValue value);
	/// <summary>
	/// The end address comes before the start address, so callers must pass arguments in that
	/// order.
	/// </summary>
	void AddRangeEntry(ulong end, ulong start);
}
