using System;

/// <summary>
/// Raised when a command run with sudo on a remote computer cannot get its rights.
/// </summary>
public class SudoException : Exception
{
    public SudoException(string message)
        : base(message)
    {
    }
}
