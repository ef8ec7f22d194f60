using System;

/// <summary>
/// A host that prints progress and log text to a console and forwards each piece of text to
/// its subscribers.
/// </summary>
public interface IConsoleHost
{
    event Action<string> OutputReceived;
}
