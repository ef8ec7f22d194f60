/*
 * Build notifications: Start, Finish with a success flag and Reset, plus warning, error, progress
 * and message reports, a Status adapter and a Cancelled event.
 */
using System;

public interface IBuildNotifier
{
    void ReportWarning(VisualGDB.Backend.ProjectReportFileInfo fileInfo, bool isFinal);
    void ReportError(IDebugSession2 session);
    void Start();
    void Finish(bool succeeded);
    void ReportProgress(DebugSession debugSession, DebuggerSession debugger);
    void ReportMessage(IDebugSession2 session);
    GdbSessionAdapter Status
    {
        get;
    }
    event Action Cancelled;
    void Reset();
}
