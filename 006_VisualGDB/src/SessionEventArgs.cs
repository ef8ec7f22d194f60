using System;

/// <summary>
/// Tells the listeners of a debug or trace session that something in it changed; derived
/// classes say what (e.g. the symbols were reloaded).
/// </summary>
public class SessionEventArgs : EventArgs
{
}
