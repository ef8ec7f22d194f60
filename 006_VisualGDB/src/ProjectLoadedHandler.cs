/// <summary>
/// Delegate that is called with a GDB session and returns nothing.
/// </summary>
public delegate void ProjectLoadedHandler(GdbSession session);
