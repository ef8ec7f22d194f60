using System;

/// <summary>
/// Raised when the trace target reports a hit of one of its tracepoints.
/// </summary>
public class TraceEventArgs : EventArgs
{
	public readonly TracepointHandle Handle;

	public TraceEventArgs(TracepointHandle handle)
	{
		Handle = handle;
	}
}
