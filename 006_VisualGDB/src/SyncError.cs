/*
 * Pairs a SyncWarning with an optional exception; ToString appends the exception message after a
 * colon.
 */
using System;

public class SyncError
{
    public SyncWarning Warning;
    public Exception Cause;

    public override string ToString()
    {
        var msg = Warning.ToString();
        if (Cause != null)
            msg += ": " + Cause.Message;
        return msg;
    }
}
