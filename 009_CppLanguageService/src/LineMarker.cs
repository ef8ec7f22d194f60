using System;
using System.Collections.Generic;

/// <summary>
/// Converts offsets between the UTF-8 bytes the engine works on and the UTF-16 characters of the
/// editor's text, and finds line starts in UTF-8 text.
/// </summary>
public static class LineMarker
{
	/// <summary>
	/// Reads and writes the offsets held in the fields of a record, so that a whole array of
	/// records can be converted at once.
	/// </summary>
	public interface IOffsetAccessor<T>
	{
		int FieldCount { get; }
		int ReadOffset(ref T data, int index);
		void WriteOffset(ref T data, int index, int offset);
	}

	/// <summary>
	/// The same accessor role as IOffsetAccessor under the short names some records use: c is
	/// the field count, d reads a field and b writes one.
	/// </summary>
	public interface l<T>
	{
		int c { get; }
		int d(ref T data, int index);
		void b(ref T data, int index, int value);
	}

	/// <summary>
	/// The number of bytes of the UTF-8 sequence that starts with the given byte (1 for ASCII and
	/// for bytes that cannot start a sequence).
	/// </summary>
	public static int GetSequenceLength(byte leadByte)
	{
		if (leadByte >= 0xF0 && leadByte < 0xF8)
			return 4;
		if (leadByte >= 0xE0)
			return leadByte < 0xF0 ? 3 : 1;
		if (leadByte >= 0xC0)
			return 2;
		return 1;
	}

	/// <summary>
	/// The number of UTF-16 characters that the UTF-8 sequence starting with the byte decodes to.
	/// </summary>
	static int GetCharCount(byte leadByte)
	{
		return GetSequenceLength(leadByte) == 4 ? 2 : 1;
	}

	/// <summary>
	/// The byte offsets of the starts of all lines of UTF-8 text (after a byte order mark, if
	/// any): the first line starts at 0 (or 3), each other right after a '\n'.
	/// </summary>
	public static int[] GetLineStarts(byte[] utf8)
	{
		if (utf8 == null)
			return null;
		var result = new List<int>();
		int start = HasByteOrderMark(utf8) ? 3 : 0;
		result.Add(start);
		for (int i = start; i < utf8.Length; i++)
			if (utf8[i] == (byte)'\n')
				result.Add(i + 1);
		return result.ToArray();
	}

	static bool HasByteOrderMark(byte[] utf8)
	{
		return utf8.Length >= 3 && utf8[0] == 0xEF && utf8[1] == 0xBB && utf8[2] == 0xBF;
	}

	/// <summary>
	/// Replaces each UTF-8 byte offset in the array by the offset of the same place in the
	/// decoded text (a byte order mark is not part of the text). Offsets past the end become the
	/// text length.
	/// </summary>
	public static void ByteToCharOffsets(byte[] utf8, int[] offsets)
	{
		if (utf8 == null || offsets == null)
			return;
		Convert(utf8, offsets, true);
	}

	/// <summary>
	/// The reverse of ByteToCharOffsets: replaces character offsets by UTF-8 byte offsets.
	/// </summary>
	public static void CharToByteOffsets(byte[] utf8, int[] offsets)
	{
		if (utf8 == null || offsets == null)
			return;
		Convert(utf8, offsets, false);
	}

	static void Convert(byte[] utf8, int[] offsets, bool byteToChar)
	{
		// Walks the text once with the offsets in ascending order, whatever their order in the
		// array.
		int[] order = new int[offsets.Length];
		for (int i = 0; i < order.Length; i++)
			order[i] = i;
		Array.Sort((int[])offsets.Clone(), order);

		int bytePos = HasByteOrderMark(utf8) ? 3 : 0, charPos = 0;
		foreach (int index in order)
		{
			int target = offsets[index];
			if (byteToChar)
			{
				while (bytePos < utf8.Length && bytePos < target)
				{
					charPos += GetCharCount(utf8[bytePos]);
					bytePos += GetSequenceLength(utf8[bytePos]);
				}
				offsets[index] = charPos;
			}
			else
			{
				while (bytePos < utf8.Length && charPos < target)
				{
					charPos += GetCharCount(utf8[bytePos]);
					bytePos += GetSequenceLength(utf8[bytePos]);
				}
				offsets[index] = Math.Min(bytePos, utf8.Length);
			}
		}
	}

	/// <summary>
	/// Converts the character offsets held in the records (as the accessor reads them) into
	/// UTF-8 byte offsets of the content, and writes them back. Negative offsets mean "none" and
	/// are left as they are.
	/// </summary>
	public static void UpdateOffsets<T>(byte[] utf8, T[] data, IOffsetAccessor<T> accessor)
	{
		if (utf8 == null || data == null || accessor == null)
			return;
		int fields = accessor.FieldCount;
		var offsets = new List<int>();
		for (int i = 0; i < data.Length; i++)
			for (int f = 0; f < fields; f++)
				offsets.Add(accessor.ReadOffset(ref data[i], f));
		int[] converted = offsets.ToArray();
		CharToByteOffsets(utf8, converted);
		int k = 0;
		for (int i = 0; i < data.Length; i++)
			for (int f = 0; f < fields; f++, k++)
				accessor.WriteOffset(ref data[i], f, offsets[k] < 0 ? offsets[k] : converted[k]);
	}

	public static void AdjustOffsets(byte[] utf8, int[] offsets) { ByteToCharOffsets(utf8, offsets); }
}
