using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Work that a session's worker thread serves on each pass. Process reads into buffer (which it
/// may replace), sets finished when the queue is done, adds what it did to workDone, and puts
/// calls to make once the session lock is released into pendingActions.
/// </summary>
public interface IThreadWorkQueue
{
	void Process(ref byte[] buffer, ref bool finished, ref int workDone, List<ThreadStart> pendingActions);
}
