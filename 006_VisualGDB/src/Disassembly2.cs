/// <summary>
/// The code range around an address that a disassembly view shows: from Start to End, the
/// whole symbol the address lies in when the debugger knows one.
/// </summary>
public abstract class Disassembly2
{
    public readonly ulong Address;
    public readonly ulong Start;
    public readonly ulong End;

    protected Disassembly2(ulong address, ulong start, ulong end)
    {
        Address = address;
        Start = start;
        End = end;
    }
}
