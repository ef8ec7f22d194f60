/*
 * Writes lines to a log file opened at construction, truncating any existing file and letting
 * other processes read it while it is open. Elapsed times count from the first entry that carries
 * a real timestamp, and AutoFlush writes each line out immediately.
 */
using System;
using System.IO;

public class TimedLogWriter : IDisposable 
{
    private StreamWriter _LogTwd = null;
    private DateTime _firstTimeStamp = DateTime.MinValue;

    public TimedLogWriter(string logFilePath)
    {
        _LogTwd = new StreamWriter(File.Open(logFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read));
        _LogTwd.AutoFlush = true;
    }

    #region IDisposable Members

    public void Dispose()
    {
        _LogTwd.Dispose();
    }

    #endregion

    /// <summary>
    /// Writes the title, prefixed with the milliseconds elapsed since the first timestamped entry.
    /// </summary>
    public void WriteEntry(GdbSession session, ToggleState state, TokenKind kind, string title, Object value, DateTime timeStamp)
    {
        string dt = new String(' ', 14);
        // DateTime.MinValue means no timestamp, so the prefix stays 14 spaces, the width of the
        // bracketed form. Example: an entry 1500 ms after the first gives "[    1500 ms] ".
        if (timeStamp != DateTime.MinValue)
        {
            if (_firstTimeStamp == DateTime.MinValue)
                _firstTimeStamp = timeStamp;
            TimeSpan span = timeStamp - _firstTimeStamp;
            int v = (int)span.TotalMilliseconds;
            dt = String.Format("[{0,8} ms] ", v);
        }

        try
        {
            _LogTwd.WriteLine(dt + title);
        }
        catch 
        {
        }
    }
}
