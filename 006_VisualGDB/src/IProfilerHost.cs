/*
 * A disposable profiler attached to a debugger session and a memory accessor, which can pause,
 * reset, give statistics and call-tree data, and save reports.
 */
using System;

public interface IProfilerHost : IBufferWriter, IDisposable
{
	bool Paused { get; set; }
	bool CanRecord { get; }
	void GetDisabled(out bool disabled);
	LayoutInfo GetStatistics();
	CallTreeData GetTable(bool includeChildren, bool sorted);
	void Attach(DebuggerSession session, IMemoryAccessor memory);
	void Reset();
	void SaveReport(string path, string format);
}
