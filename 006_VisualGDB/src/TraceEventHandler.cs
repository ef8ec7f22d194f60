/// <summary>
/// Delegate called with a terminal session; it returns nothing.
/// </summary>
public delegate void TraceEventHandler(ITerminalSession session);
