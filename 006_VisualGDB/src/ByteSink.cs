using System;

/// <summary>
/// Growable little-endian byte buffer for writing fixed-size records; passed by ref because it is
/// a struct.
/// </summary>
public struct ByteSink
{
	private byte[] _data;
	private int _length;

	public ByteSink(int capacity)
	{
		_data = new byte[Math.Max(capacity, 16)];
		_length = 0;
	}

	private void Reserve(int count)
	{
		if (_data == null)
			_data = new byte[Math.Max(count, 16)];
		else if (_length + count > _data.Length)
			Array.Resize(ref _data, Math.Max(_data.Length * 2, _length + count));
	}

	public void WriteByte(byte value)
	{
		Reserve(1);
		_data[_length++] = value;
	}

	public void WriteUInt32(uint value)
	{
		Reserve(4);
		for (int i = 0; i < 4; i++)
			_data[_length++] = (byte)(value >> (8 * i));
	}

	public void WriteInt32(int value) => WriteUInt32((uint)value);

	public void WriteUInt64(ulong value)
	{
		Reserve(8);
		for (int i = 0; i < 8; i++)
			_data[_length++] = (byte)(value >> (8 * i));
	}

	/// <summary>
	/// Returns exactly the bytes written so far.
	/// </summary>
	public byte[] ToArray()
	{
		byte[] result = new byte[_length];
		if (_length > 0)
			Buffer.BlockCopy(_data, 0, result, 0, _length);
		return result;
	}
}
