/// <summary>
/// A place in the program's code: a source line (the file as the debugger names it and the line
/// number), or the code of a line from Address up to Hint (the end of the line's code). The
/// default value names no place.
/// </summary>
public struct CodeLocation
{
    public readonly string File;
    public readonly int Line;
    public readonly ulong Address;
    public readonly ulong Hint;

    public CodeLocation(string file, int line)
    {
        File = file;
        Line = line;
        Address = 0;
        Hint = 0;
    }

    public CodeLocation(ulong address, ulong hint)
    {
        File = null;
        Line = 0;
        Address = address;
        Hint = hint;
    }

    /// <summary>True when the place was resolved to code (an address).</summary>
    public bool IsPrecise()
    {
        return Address != 0;
    }
}
