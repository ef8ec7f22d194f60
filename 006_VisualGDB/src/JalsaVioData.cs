using System.Collections.Generic;
using System.IO;
using System.Text;
using GalleRio.CppEngine;

/// <summary>
/// Data handed to the IntelliSense engine in packed form.
/// </summary>
public static class JalsaVioData
{
	/// <summary>
	/// The compiler flags of every source file of a large code base, packed into three tables
	/// (a JalsaVioDataBlock): Strings holds each distinct text once, zero-terminated UTF-8;
	/// Arguments holds each distinct flag list once, as a 32-bit count followed by the 32-bit
	/// string offsets of its flags; Data holds one record per file: the string offset of its path
	/// and the offset of its flag list in Arguments. All numbers are little-endian.
	/// </summary>
	public class CompilerFlagsTable
	{
		public readonly MemoryStream Strings = new MemoryStream();
		public readonly MemoryStream Arguments = new MemoryStream();
		public readonly MemoryStream Data = new MemoryStream();

		readonly Dictionary<string, int> _StringOffsets = new Dictionary<string, int>();
		readonly Dictionary<CompilerFlagsForJalsaVio, int> _ArgumentOffsets = new Dictionary<CompilerFlagsForJalsaVio, int>();
		readonly BinaryWriter _ArgumentWriter;
		readonly BinaryWriter _DataWriter;

		public int FileCount { get; private set; }

		public CompilerFlagsTable()
		{
			_ArgumentWriter = new BinaryWriter(Arguments, Encoding.UTF8, true);
			_DataWriter = new BinaryWriter(Data, Encoding.UTF8, true);
		}

		int GetStringOffset(string text)
		{
			text = text ?? "";
			int offset;
			if (_StringOffsets.TryGetValue(text, out offset))
				return offset;
			offset = (int)Strings.Length;
			byte[] bytes = Encoding.UTF8.GetBytes(text);
			Strings.Write(bytes, 0, bytes.Length);
			Strings.WriteByte(0);
			_StringOffsets[text] = offset;
			return offset;
		}

		int GetArgumentOffset(CompilerFlagsForJalsaVio flags)
		{
			int offset;
			if (_ArgumentOffsets.TryGetValue(flags, out offset))
				return offset;
			string[] all = flags.AllFlags;
			int[] stringOffsets = new int[all.Length];
			for (int i = 0; i < all.Length; i++)
				stringOffsets[i] = GetStringOffset(all[i]);
			offset = (int)Arguments.Length;
			_ArgumentWriter.Write(all.Length);
			foreach (int s in stringOffsets)
				_ArgumentWriter.Write(s);
			_ArgumentWriter.Flush();
			_ArgumentOffsets[flags] = offset;
			return offset;
		}

		/// <summary>Records the flags of one file. A file without flags gets an empty list.</summary>
		public void Add(string filePath, CompilerFlagsForJalsaVio flags)
		{
			flags = flags ?? new CompilerFlagsForJalsaVio(null);
			int pathOffset = GetStringOffset(filePath);
			int argumentOffset = GetArgumentOffset(flags);
			_DataWriter.Write(pathOffset);
			_DataWriter.Write(argumentOffset);
			_DataWriter.Flush();
			FileCount++;
		}
	}
}
