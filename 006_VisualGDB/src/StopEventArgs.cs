using System;

/// <summary>
/// The debugged program stopped; Reason tells why and in which thread.
/// </summary>
public class StopEventArgs : EventArgs
{
    public readonly StopReason Reason;

    public StopEventArgs(StopReason reason)
    {
        Reason = reason;
    }
}
