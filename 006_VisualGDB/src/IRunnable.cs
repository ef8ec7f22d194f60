/*
 * Disposable scoped session that does its work through Run.
 */
using System;

public interface IRunnable : IScopedSession, IDisposable
{
    void Run();
}
