/*
 * Async-lifecycle session that says whether it can open a file source and records its opened
 * state.
 */
using System;

public interface IDeviceSession : IAsyncLifecycle, IDisposable {
    bool CanOpen(IFileSource source);
    void SetOpened(IFileSource source, bool opened);
}
