using System;
using System.Text;

/// <summary>
/// Reads the little-endian numbers, byte blocks and strings that <see cref="BinaryDataWriter"/>
/// wrote, from a byte array starting at an offset. It is a struct that the record readers take by
/// reference, so each read moves the caller's position. Reading past the end throws.
/// </summary>
public struct ArchiveSource
{
	readonly byte[] _Data;
	readonly int _Start;
	int _Position;

	public ArchiveSource(byte[] data, int offset)
	{
		_Data = data ?? new byte[0];
		if (offset < 0 || offset > _Data.Length)
			throw new ArgumentOutOfRangeException(nameof(offset));
		_Start = offset;
		_Position = offset;
	}

	/// <summary>The number of bytes from the start offset to the end of the data.</summary>
	public int Length => _Data.Length - _Start;

	/// <summary>The read position, counted from the start offset.</summary>
	public int Position => _Position - _Start;

	public int Remaining => _Data.Length - _Position;

	public bool IsAtEnd => _Position >= _Data.Length;

	void Require(int count)
	{
		if (count < 0 || _Position + count > _Data.Length)
			throw new Exception(string.Format("Unexpected end of data: {0} bytes needed at offset {1} of {2}", count, _Position, _Data.Length));
	}

	ulong ReadLittleEndian(int size)
	{
		Require(size);
		ulong result = 0;
		for (int i = 0; i < size; i++)
			result |= (ulong)_Data[_Position + i] << (8 * i);
		_Position += size;
		return result;
	}

	public byte ReadByte() => (byte)ReadLittleEndian(1);
	public ushort ReadUInt16() => (ushort)ReadLittleEndian(2);
	public int ReadInt() => (int)(uint)ReadLittleEndian(4);
	public uint ReadUInt() => (uint)ReadLittleEndian(4);
	public long ReadLong() => (long)ReadLittleEndian(8);
	public ulong ReadULong() => ReadLittleEndian(8);

	/// <summary>The next <paramref name="count"/> bytes.</summary>
	public byte[] Read(int count)
	{
		Require(count);
		var result = new byte[count];
		Array.Copy(_Data, _Position, result, 0, count);
		_Position += count;
		return result;
	}

	/// <summary>A string as BinaryDataWriter.WriteString stores it: its UTF-8 byte count (-1 for null), then the bytes.</summary>
	public string GetString()
	{
		int length = ReadInt();
		if (length < 0)
			return null;
		Require(length);
		string result = Encoding.UTF8.GetString(_Data, _Position, length);
		_Position += length;
		return result;
	}

	public string ReadString() => GetString();

	/// <summary>
	/// The bytes of entry <paramref name="index"/> of the length-prefixed entries that follow the
	/// current position, each stored as its byte count and its bytes. The position does not move.
	/// </summary>
	public byte[] ReadEntry(int index)
	{
		if (index < 0)
			throw new ArgumentOutOfRangeException(nameof(index));
		var probe = this;
		for (int i = 0; i < index; i++)
		{
			int skip = probe.ReadInt();
			probe.Require(skip);
			probe._Position += skip;
		}
		return probe.Read(probe.ReadInt());
	}
}
