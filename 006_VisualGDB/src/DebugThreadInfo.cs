/// <summary>
/// One thread of the debugged program as the debugger lists it.
/// </summary>
public class DebugThreadInfo
{
    public readonly int Id;
    public readonly string TargetId;
    public readonly string Location;
    public readonly string State;

    /// <summary>
    /// The debugger's details about the thread, or its name when there are none.
    /// </summary>
    public readonly string Details;

    public DebugThreadInfo(int id, string targetId, string location, string state, string details)
    {
        Id = id;
        TargetId = targetId;
        Location = location;
        State = state;
        Details = details;
    }
}
