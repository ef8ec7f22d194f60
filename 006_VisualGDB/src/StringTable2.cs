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
	/// Reads the block from a stream: <paramref name="length"/> bytes starting at
	/// <paramref name="offset"/>.
	/// </summary>
	public StringTable2(Stream stream, int offset, int length)
	{
		_data = new byte[length];
		stream.Position = offset;
		int done = 0;
		while (done < length)
		{
			int n = stream.Read(_data, done, length - done);
			if (n <= 0)
				throw new EndOfStreamException("Truncated string table");
			done += n;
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
