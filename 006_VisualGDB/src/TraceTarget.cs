/// <summary>
/// The target a trace is started for, handed to the debug host beside the low-level trace target.
/// The contracts that hand it around read none of its members.
/// </summary>
public class TraceTarget
{
}
