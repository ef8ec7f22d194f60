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

	/// <summary>
	/// Start is stored as a delta from the previous range's start and Length as a delta from the
	/// previous length, so a sorted list takes few bytes.
	/// </summary>
	public void Write(System.IO.Stream stream, ref ulong previousStart, ref long previousLength)
	{
		StreamExtensions.WriteVarint(stream, (long)(Start - previousStart));
		StreamExtensions.WriteVarint(stream, (long)Length - previousLength);
		previousStart = Start;
		previousLength = (long)Length;
	}

	public static AddressRange Read(System.IO.Stream stream, ref ulong previousStart, ref long previousLength)
	{
		previousStart += (ulong)ObjectFile.BinaryReadHelper.ReadSignedLeb128(stream);
		previousLength += ObjectFile.BinaryReadHelper.ReadSignedLeb128(stream);
		return new AddressRange(previousStart, (ulong)previousLength);
	}
}
