/// <summary>
/// The symbol an address lies in: its (demangled) name and the address's offset from its start.
/// </summary>
public struct SymbolInfo2
{
    public readonly string Name;
    public readonly ulong Offset;

    public SymbolInfo2(string name, ulong offset)
    {
        Name = name;
        Offset = offset;
    }
}
