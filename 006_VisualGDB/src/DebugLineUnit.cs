/*
 * Holds one line-number program's parsed header, file table and byte bounds.
 * LineFileTable.ParseFileTable fills it, the opcode decoder reads it, and the decoder appends
 * files that the program defines itself.
 */
using System.Collections.Generic;

public class DebugLineUnit
{
	public DwarfLineNumberProgramHeader Header;
	public LineFileTable FileTable;
	public long ProgramStart;
	public long ProgramEnd;
	public List<DwarfLineProgram.FileNameEntry> DefinedFiles;

	public bool IsSupportedVersion => Header.version >= 2 && Header.version <= 5;

	/// <summary>
	/// Size of the initial length field: 4 bytes, or the 0xffffffff marker plus 8 bytes.
	/// </summary>
	public int OffsetSize => Header.long_offsets ? 12 : 4;

	public string GetFileName(ushort index)
	{
		int fileIndex = index;
		if (fileIndex < 0 || fileIndex >= FileTable.FileCount + (DefinedFiles?.Count ?? 0))
			return null;

		// Table files come first, then defined files: with FileCount 3, index 3 is
		// DefinedFiles[0].
		if (fileIndex < FileTable.FileCount)
			return FileTable.GetFilePath(fileIndex);

		DwarfLineProgram.FileNameEntry entry = DefinedFiles[fileIndex - FileTable.FileCount];
		return FileTable.ResolvePath((int)entry.DirectoryIndex, entry.FileName);
	}

	public List<byte> StandardOpcodeLengths = new List<byte>();
}
