using System;

/// <summary>
/// The running target as an engine that can be paused and read directly (memory comparison uses
/// it); it works on the session's gdb.
/// </summary>
public partial class DebugSession
{
	LiveMemoryEngine _DebuggedEngine;

	/// <summary>
	/// The engine of a target seen running by gdb (kept for this gdb once made, so a caller that
	/// paused it still gets it); null while gdb is not started or the target has not run.
	/// </summary>
	public LiveMemoryEngine DebuggedEngine
	{
		get
		{
			var gdb = Debugger;
			if (gdb == null)
				return null;
			if (_DebuggedEngine == null || _DebuggedEngine.Debugger != gdb)
				_DebuggedEngine = gdb.IsTargetRunning ? new LiveMemoryEngine(gdb) : null;
			return _DebuggedEngine;
		}
	}

	/// <summary>
	/// Reads and writes the target's memory through gdb; it can break into the running target first.
	/// </summary>
	public class LiveMemoryEngine : IMemoryAccessor
	{
		public readonly DebuggerSession Debugger;

		public LiveMemoryEngine(DebuggerSession debugger)
		{
			Debugger = debugger ?? throw new ArgumentNullException(nameof(debugger));
		}

		/// <summary>Breaks into the target when it runs, so memory is read from a stopped target.</summary>
		public void InterruptForMemoryComparison()
		{
			if (Debugger.IsTargetRunning)
				Debugger.RequestBreakIn(false);
		}

		/// <summary>
		/// Reads size bytes at address; with force, a read that gdb cut short throws instead of
		/// returning the shorter data.
		/// </summary>
		public byte[] Read(ulong address, int size, bool force = false)
		{
			var data = Debugger.ReadTrimmedMemory(address, size, out uint skipped);
			if (force && (data == null || data.Length < size || skipped != 0))
				throw new Exception(string.Format("Failed to read {0} bytes at 0x{1:x}", size, address));
			return data;
		}

		public void Write(ulong address, byte[] data)
		{
			WriteSegment(address, data, data.Length);
		}

		/// <summary>Writes the first size bytes of data at address; throws when gdb refuses.</summary>
		public void WriteSegment(ulong address, byte[] data, int size)
		{
			if (!Debugger.WriteMemory(address, data, size))
				throw new Exception(string.Format("Failed to write {0} bytes at 0x{1:x}", size, address));
		}
	}
}
