/// <summary>
/// A symbol name with the offset of an address from the symbol's start.
/// </summary>
public class GDBSymbolWithOffset
{
	public readonly string Name;
	public readonly ulong Offset;

	public GDBSymbolWithOffset(string name, ulong offset)
	{
		Name = name;
		Offset = offset;
	}

	public override string ToString() => Offset == 0 ? Name : Name + "+" + Offset;
}
