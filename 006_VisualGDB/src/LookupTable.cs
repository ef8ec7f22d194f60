using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Collects strings into one block of zero-terminated UTF-8 strings, each stored once; the index of
/// a string is its byte offset in the block, which StringTable2 reads back. Null gets index -1.
/// </summary>
public class LookupTable
{
	private readonly Dictionary<string, int> _offsets = new Dictionary<string, int>();
	private readonly MemoryStream _data = new MemoryStream();

	public int GetIndex(string text)
	{
		if (text == null)
			return -1;
		int offset;
		if (_offsets.TryGetValue(text, out offset))
			return offset;
		offset = (int)_data.Length;
		byte[] bytes = Encoding.UTF8.GetBytes(text);
		_data.Write(bytes, 0, bytes.Length);
		_data.WriteByte(0);
		_offsets[text] = offset;
		return offset;
	}

	/// <summary>
	/// The block holding every string added so far.
	/// </summary>
	public byte[] ToArray() => _data.ToArray();
}
