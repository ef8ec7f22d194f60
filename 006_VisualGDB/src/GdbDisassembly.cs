/// <summary>
/// A disassembly range of a gdb session; the session's gdb disassembles it.
/// </summary>
internal class GdbDisassembly : Disassembly2
{
    public readonly DebugSession Session;

    public GdbDisassembly(DebugSession session, ulong address, ulong start, ulong end)
        : base(address, start, end)
    {
        Session = session;
    }
}
