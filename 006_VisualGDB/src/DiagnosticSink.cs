using System;

/// <summary>
/// Passes the problems and messages of a long-running job (symbol loading, DWARF parsing) on to
/// whoever listens; with nobody listening they are dropped.
/// </summary>
public class DiagnosticSink
{
    public event Action<Exception, string> LogCritical;

    public event Action<string> LogMessage;

    public void ReportException(Exception ex, string message)
    {
        LogCritical?.Invoke(ex, message);
    }

    public void ReportMessage(string message)
    {
        LogMessage?.Invoke(message);
    }
}
