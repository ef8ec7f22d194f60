/*
 * A disposable progress reporter that also takes debug output lines and an attached exception.
 */
using System;

public interface IDebugLogSink : IProgressReporter2, IDisposable
{
    void ReportDebugLine(string line);
    void AttachException(Exception exception);
}
