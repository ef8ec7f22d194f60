using System.IO;
using System.Text;

/// <summary>
/// Reads strings from a block written by LookupTable: an index is the byte offset of a
/// zero-terminated UTF-8 string, and -1 stands for null.
/// </summary>
public class StringTable2
{
	private readonly byte[] _data;

	public StringTable2(byte[] data)
	{
		_data = data;
	}

	/// <summary>
	/// Reads the block from size bytes of the stream starting at offset (a string table kept
	/// inside a larger file); the stream's position is left after the block.
	/// </summary>
	public StringTable2(Stream stream, int offset, int size)
	{
		_data = new byte[size];
		stream.Position = offset;
		int done = 0;
		while (done < size)
		{
			int read = stream.Read(_data, done, size - done);
			if (read <= 0)
				throw new EndOfStreamException("The string table ends past the end of the file");
			done += read;
		}
	}

	/// <summary>
	/// Offsets outside the block give null; a string without a terminator runs to the end.
	/// </summary>
	public string GetString(int index)
	{
		if (index < 0 || _data == null || index >= _data.Length)
			return null;
		int end = index;
		while (end < _data.Length && _data[end] != 0)
			end++;
		return Encoding.UTF8.GetString(_data, index, end - index);
	}

	/// <summary>The string at an index (the name the archive reader uses for GetString).</summary>
	public string d(int index) => GetString(index);
}
