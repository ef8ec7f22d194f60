/*
 * Disposable handle that removes paths, with force false when omitted.
 */
using System;

public interface ITemporaryHandle : IDisposable {
    void Remove(string path, bool force = false);
}
