using System;

/// <summary>
/// Reads little-endian values from a byte array, advancing its position; the counterpart of
/// ByteSink. Reading past the end throws.
/// </summary>
public struct ByteCursor
{
	private readonly byte[] _data;
	private int _position;

	public ByteCursor(byte[] data, int position)
	{
		_data = data;
		_position = position;
	}

	private int Take(int count)
	{
		if (_data == null || _position + count > _data.Length)
			throw new System.IO.EndOfStreamException();
		int start = _position;
		_position += count;
		return start;
	}

	public byte ReadByte() => _data[Take(1)];

	public uint ReadUInt32() => BitConverter.ToUInt32(_data, Take(4));

	public int ReadInt32() => BitConverter.ToInt32(_data, Take(4));

	public ulong ReadUInt64() => BitConverter.ToUInt64(_data, Take(8));
}
