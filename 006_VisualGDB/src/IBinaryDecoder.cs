/// <summary>
/// Decodes fixed-size records of one type from raw bytes.
/// </summary>
internal interface IBinaryDecoder
{
	/// <summary>
	/// Bytes in one record.
	/// </summary>
	int Size { get; }

	object Decode(byte[] data, int offset);
}
