/*
 * A debug session that also exposes its active device as an ITracingSession.
 */
using System;

public interface IDeviceSession2 : IDebugSession2, IDisposable
{
	ITracingSession ActiveDevice { get; }
}
