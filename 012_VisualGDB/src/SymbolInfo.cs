/// <summary>
/// A function symbol of the debugged program: its name and start address. The default value
/// names no symbol.
/// </summary>
public struct SymbolInfo
{
	public readonly string Name;
	public readonly ulong Address;

	public SymbolInfo(string name, ulong address)
	{
		Name = name;
		Address = address;
	}

	public bool IsValid()
	{
		return !string.IsNullOrEmpty(Name);
	}

	public override string ToString()
	{
		return Name ?? "";
	}
}
