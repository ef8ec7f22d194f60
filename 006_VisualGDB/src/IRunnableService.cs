/*
 * Disposable tracing session with a settable running flag.
 */
using System;

public interface IRunnableService : ITracingSession, IDisposable {
    bool IsRunning { get; set; }
}
