/*
 * Disposable named session that is opened by Open and whose Begin returns an IDisposable.
 */
using System;

public interface IScopedSession : IDisposable {
    string SessionName { get; }
    void Open();
    IDisposable Begin();
}
