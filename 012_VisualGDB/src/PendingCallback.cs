/// <summary>
/// Runs once the engine has delivered a batch of events to the IDE.
/// </summary>
public delegate void PendingCallback(VisualGDB.GDBDebugEngine owner);
