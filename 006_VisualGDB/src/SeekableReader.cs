using System.IO;
using System.Text;

/// <summary>
/// Little-endian reader over a seekable stream that also exposes the stream position. With
/// ownsStream false the stream stays open when the reader is disposed.
/// </summary>
public class SeekableReader : BinaryReader
{
	public SeekableReader(Stream stream, bool ownsStream)
		: base(stream, Encoding.UTF8, !ownsStream)
	{
	}

	public long Position
	{
		get { return BaseStream.Position; }
		set { BaseStream.Position = value; }
	}

	public long Length => BaseStream.Length;
}
