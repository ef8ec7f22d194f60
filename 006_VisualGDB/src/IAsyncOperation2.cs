/*
 * Computes a typed result; has a separate Initialize step and raises source-tagged text
 * notifications.
 */
using System;

public interface IAsyncOperation2<_ResultType>
{
    void Initialize();

    _ResultType Compute();

    event Action<ReceiveSource, string> Notified;
}
