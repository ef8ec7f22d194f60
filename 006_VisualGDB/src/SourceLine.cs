/// <summary>
/// One call in a code range that the user may step into: its label, the address of the call
/// instruction, and whether the code path is the call instruction itself.
/// </summary>
public class SourceLine
{
    public readonly string Label;
    public readonly ulong Address;
    public readonly bool IsCallSite;

    public SourceLine(string label, ulong address, bool isCallSite)
    {
        Label = label;
        Address = address;
        IsCallSite = isCallSite;
    }
}
