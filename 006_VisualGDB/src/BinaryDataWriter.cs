using System;
using System.IO;
using System.Text;

/// <summary>
/// Writes little-endian numbers, byte blocks and strings to a stream, in the layout
/// <see cref="ArchiveSource"/> reads back: a string is its UTF-8 byte count as a 32-bit number
/// (-1 for null) followed by the bytes. Disposing flushes the stream and closes it only when the
/// writer owns it.
/// </summary>
public class BinaryDataWriter : IDisposable
{
	readonly Stream _Stream;
	readonly bool _OwnsStream;
	readonly byte[] _Buffer = new byte[8];

	public BinaryDataWriter(Stream stream, bool ownsStream)
	{
		_Stream = stream ?? throw new ArgumentNullException(nameof(stream));
		_OwnsStream = ownsStream;
	}

	public Stream BaseStream => _Stream;

	public long Position => _Stream.Position;

	void WriteLittleEndian(ulong value, int size)
	{
		for (int i = 0; i < size; i++)
			_Buffer[i] = (byte)(value >> (8 * i));
		_Stream.Write(_Buffer, 0, size);
	}

	public void WriteByte(byte value) => _Stream.WriteByte(value);
	public void WriteUInt16(ushort value) => WriteLittleEndian(value, 2);
	public void WriteInt32(int value) => WriteLittleEndian((uint)value, 4);
	public void WriteUInt32(uint value) => WriteLittleEndian(value, 4);
	public void WriteInt64(long value) => WriteLittleEndian((ulong)value, 8);
	public void WriteUInt64(ulong value) => WriteLittleEndian(value, 8);

	public void WriteInt(int value) => WriteInt32(value);
	public void Write4(int value) => WriteInt32(value);

	/// <summary>Writes the bytes as they are, without a length.</summary>
	public void Write(byte[] data)
	{
		if (data != null)
			_Stream.Write(data, 0, data.Length);
	}

	public void WriteString(string text)
	{
		if (text == null)
		{
			WriteInt32(-1);
			return;
		}
		var bytes = Encoding.UTF8.GetBytes(text);
		WriteInt32(bytes.Length);
		Write(bytes);
	}

	public void Flush() => _Stream.Flush();

	public void Dispose()
	{
		_Stream.Flush();
		if (_OwnsStream)
			_Stream.Dispose();
	}
}
