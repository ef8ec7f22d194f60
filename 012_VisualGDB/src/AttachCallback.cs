/// <summary>
/// Runs once the debugger of an attach session is up, to attach it to the target process.
/// </summary>
public delegate void AttachCallback(DebugState state);
