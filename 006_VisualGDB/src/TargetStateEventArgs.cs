using System;

/// <summary>
/// Raised when the target stops running on its own (Terminated is false) or when the session
/// was terminated (Terminated is true).
/// </summary>
public class TargetStateEventArgs : EventArgs
{
    public readonly bool Terminated;

    public TargetStateEventArgs(bool terminated)
    {
        Terminated = terminated;
    }
}
