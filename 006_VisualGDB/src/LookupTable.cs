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
	/// The index of a string, adding it when it is not stored yet.
	/// </summary>
	public int Encode(string text) => GetIndex(text);

	/// <summary>The index of a string, adding it when it is not stored yet (see GetIndex).</summary>
	public int InsertString(string text) => GetIndex(text);

	/// <summary>
	/// The index of a string already stored, or -1 when it is not (nothing is added).
	/// </summary>
	public int Find(string text)
	{
		int offset;
		if (text != null && _offsets.TryGetValue(text, out offset))
			return offset;
		return -1;
	}

	/// <summary>
	/// The string stored at an index (a byte offset in the block); null for -1.
	/// </summary>
	public string Decode(int index)
	{
		if (index < 0)
			return null;
		byte[] buffer = _data.GetBuffer();
		int length = (int)_data.Length;
		int end = index;
		while (end < length && buffer[end] != 0)
			end++;
		return Encoding.UTF8.GetString(buffer, index, end - index);
	}

	/// <summary>
	/// The block holding every string added so far.
	/// </summary>
	public byte[] ToArray() => _data.ToArray();

	/// <summary>
	/// The block as it is written to a string table stream (the same bytes as ToArray).
	/// </summary>
	public byte[] ToStringTable() => ToArray();

	/// <summary>The block as a report file stores it (the same bytes as ToArray).</summary>
	public byte[] WriteData() => ToArray();
}
