/// <summary>
/// A range of code addresses given by its start and length.
/// </summary>
public struct AddressRange
{
	public ulong Start;
	public ulong Length;

	public AddressRange(ulong start, ulong length)
	{
		Start = start;
		Length = length;
	}
}
