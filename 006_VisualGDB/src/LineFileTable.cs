/*
 * Reads the header and the directory and file tables of a DWARF line-number program into folder
 * strings plus file entries that carry a folder index. ParseFileTable seeks to a program, decodes
 * the fixed header fields by version, and picks the DWARF 5 descriptor-driven layout or the older
 * string-terminated layout. It can also store the header, table and byte bounds in a DebugLineUnit
 * for the opcode decoder. GetFilePath and ResolvePath join a folder and name through
 * CompilationUnit.CombinePaths. MapToSourceIndices turns the table into handles from an
 * ExecutableImageReader and places breakpoints for files marked as touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;
using ZalmeZa.ELFParser;
using DwarfConstants = ZalmeZa.ELFParser.DwarfConstants;

public class LineFileTable
{
	private readonly string[] _folders;
	private readonly AbsoluteFileReference[] _files;

	internal LineFileTable(string[] folders, AbsoluteFileReference[] files)
	{
		_folders = folders;
		_files = files;
	}

	public string GetFilePath(int id)
	{
		var entry = _files == null ? default(AbsoluteFileReference) : _files.TryGet(id);
		// A missing file array or an entry with no path yields null rather than a bare folder.
		if (entry.Path == null)
			return null;
		return CompilationUnit.CombinePaths(_folders?.TryGet(entry.FolderIndex), entry.Path);
	}

	internal string ResolvePath(int file, string extra)
	{
		// Used for files defined inside the program, whose directory index and name arrive
		// separately.
		var entry = new AbsoluteFileReference(file, extra);
		return CompilationUnit.CombinePaths(_folders?.TryGet(entry.FolderIndex), entry.Path);
	}

	public int FileCount => _files?.Length ?? 0;

	private static AbsoluteFileReference[] ParseDwarf5Entries(ObjectFile.BinaryReadHelper r, DwarfReader dwarf, DebugEntry debugEntry)
	{
		// DWARF 5 directory and file tables share this layout: a format list, a ULEB128 entry
		// count, then one value per format for each entry. Only path and directory index are kept,
		// and FolderIndex stays -1 when no format supplies one. A path value that is not a string
		// throws.
		var formats = ReadDwarf5DirectoryDescriptors(r);
		byte[] buffer = new byte[8];
		uint count = r.ReadULEB128();
		var entries = new AbsoluteFileReference[(int)count];
		for (int i = 0; i < (int)count; i++)
		{
			entries[i].FolderIndex = -1;
			foreach (var format in formats)
			{
				bool isKnownContent = format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path || format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index;
				var value = debugEntry.ReadAttributeValue(r, default(AttributeReadContext), format.Form, buffer, !isKnownContent);
				if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_path)
				{
					var name = value as DebugEntry.AttributeList.AttributeValues.StringValue ?? throw new Exception("Directory name is not a string");
					entries[i].Path = name.GetString(dwarf);
				}
				else if (format.ContentType == DwarfConstants.dwarf_file_table_content_type.DW_LNCT_directory_index)
				{
					var index = value as DebugEntry.AttributeList.AttributeValues.AttributeValue ?? throw new Exception("Directory index is not a number");
					entries[i].FolderIndex = (int)index.GetValue();
				}
			}
		}
		return entries;
	}

	private static LineFileTable ParseDwarf2Option2(ObjectFile.BinaryReadHelper r, string dir, string primaryFileName)
	{
		// DWARF 2 to 4 layout, where both lists end at an empty string. Folder 0 is the
		// compilation directory and each listed directory is combined with it; file slot 0 is the
		// primary file in folder 0, so file number 1 lands at index 1.
		var directories = new List<string> { dir };
		while (true)
		{
			var s = r.ReadString();
			if (string.IsNullOrEmpty(s))
				break;
			directories.Add(CompilationUnit.CombinePaths(dir, s));
		}

		var allFiles = new List<AbsoluteFileReference>();
		allFiles.Add(new AbsoluteFileReference { FolderIndex = 0, Path = primaryFileName });
		while (true)
		{
			var s = r.ReadString();
			if (string.IsNullOrEmpty(s))
				break;
			uint dirIndex = r.ReadULEB128();
			// Modification time and file length are read and dropped.
			r.ReadULEB128();
			r.ReadULEB128();

			allFiles.Add(new AbsoluteFileReference { FolderIndex = (int)dirIndex, Path = s });
		}

		return new LineFileTable(directories.ToArray(), allFiles.ToArray());
	}

	private static LineFileTable ParseDwarf5Option2(ObjectFile.BinaryReadHelper r, string dir, DwarfReader dwarf, DebugEntry debugEntry)
	{
		// Every directory must have a path, and each is combined with the compilation directory;
		// the file entries read next hold FolderIndex values into this list.
		var allDirs = ParseDwarf5Entries(r, dwarf, debugEntry);

		for (int i = 0; i < allDirs.Length; i++)
		{
			var path4 = allDirs[i].Path;

			if (string.IsNullOrEmpty(path4))
				throw new Exception($"Unspecified path for directory #{i}");
			allDirs[i].Path = CompilationUnit.CombinePaths(dir, path4);
		}

		var allFiles = ParseDwarf5Entries(r, dwarf, debugEntry);

		return new LineFileTable(allDirs.ArraySelect(x => x.Path), allFiles);
	}

	private static FileEntryFormat[] ReadDwarf5DirectoryDescriptors(ObjectFile.BinaryReadHelper r)
	{
		// One count byte, then a ULEB128 content type and form per descriptor; the form is cut to
		// a byte.
		var formats = new FileEntryFormat[r.ReadByte()];
		for (int i = 0; i < formats.Length; i++)
			formats[i] = new FileEntryFormat { ContentType = (DwarfConstants.dwarf_file_table_content_type)(int)r.ReadULEB128(), Form = (DwarfConstants.dwarf_form)(byte)r.ReadULEB128() };
		return formats;
	}

	private struct FileEntryFormat
	{
		public DwarfConstants.dwarf_file_table_content_type ContentType;
		public DwarfConstants.dwarf_form Form;
	}

	internal static LineFileTable ParseFileTable(ObjectFile.BinaryReadHelper reader, ulong clsAddress, string compilationDir, DwarfReader dwarf, DebugEntry debugEntry, string primaryFileName,
		DebugLineUnit saveTo = null)
	{
		// Both the read position and the stored ProgramStart use clsAddress as the start of the
		// program.
		reader.Seek((long)clsAddress, SeekOrigin.Begin);

		bool fSwap = dwarf.IsBigEndian;
		DwarfLineNumberProgramHeader hdr = default(DwarfLineNumberProgramHeader);

		byte[] tmpBuffer = new byte[8];

		if (reader.Read(tmpBuffer, 0, 4) != 4)
			throw new IOException("Cannot read DWARF line number program length");
		ArrayEndianness.ReverseBytes(fSwap, tmpBuffer, 0, 4);
		hdr.length = BitConverter.ToUInt32(tmpBuffer, 0);

		// 0xffffffff marks 64-bit form: the real length follows in 8 bytes, later offsets such as
		// header_length become 8 bytes wide, and OffsetSize becomes 12.
		if (hdr.length == 0xffffffff)
		{
			if (reader.Read(tmpBuffer, 0, 8) != 8)
				throw new IOException("Cannot read DWARF line number program length");
			ArrayEndianness.ReverseBytes(fSwap, tmpBuffer, 0, 8);
			hdr.length = BitConverter.ToUInt64(tmpBuffer, 0);
			hdr.long_offsets = true;
		}
		if (reader.Read(tmpBuffer, 0, 2) != 2)
			throw new IOException("Cannot read DWARF compilation unit version");
		ArrayEndianness.ReverseBytes(fSwap, tmpBuffer, 0, 2);
		hdr.version = BitConverter.ToUInt16(tmpBuffer, 0);
		// Address and segment selector sizes exist only from version 5, and
		// maximum_operations_per_instruction only from version 4, so the field order depends on
		// the version.
		if (hdr.version >= 5)
		{
			hdr.addressSize = (byte)reader.ReadByte();
			hdr.segmentSelectorSize = (byte)reader.ReadByte();
		}
		hdr.header_length = (uint)DebugEntry.ReadOffset(reader, tmpBuffer, hdr.long_offsets, fSwap, "header length");
		hdr.minimum_instruction_length = (byte)reader.ReadByte();
		if (hdr.version >= 4)
			hdr.maximum_operations_per_instruction = (byte)reader.ReadByte();
		hdr.default_is_stmt = (byte)reader.ReadByte();
		hdr.line_base = (sbyte)reader.ReadByte();
		hdr.line_range = (byte)reader.ReadByte();
		hdr.opcode_base = (byte)reader.ReadByte();
		// opcode_base - 1 lengths follow, one per standard opcode starting at 1; base 13 gives 12.
		// They are read even without saveTo so the reader stays aligned with the tables after
		// them.
		for (int i = 1; i <= hdr.opcode_base - 1; i++)
		{
			uint t2 = reader.ReadULEB128();
			if (saveTo != null)
				saveTo.StandardOpcodeLengths?.Add((byte)t2);
		}

		LineFileTable result;
		if (hdr.version >= 5)
			result = ParseDwarf5Option2(reader, compilationDir, dwarf, debugEntry);
		else
			result = ParseDwarf2Option2(reader, compilationDir, primaryFileName);

		if (saveTo != null)
		{
			saveTo.Header = hdr;
			saveTo.FileTable = result;
			saveTo.ProgramStart = (long)clsAddress;
			// The tables are read in sequence, so the position after them is where RunLineProgram
			// starts decoding opcodes.
			saveTo.ProgramEnd = reader.Position;
		}
		return result;
	}

	internal int[] MapToSourceIndices(ExecutableImageReader breakpointClient, bool[] touchedFiles, int debugLocation)
	{
		// Returns one handle per file, -1 where none was found, or null when either list is
		// missing.
		if (_folders == null || _files == null)
			return null;

		int[] folderIndices = new int[_folders.Length];
		for (int i = 0; i < _folders.Length; i++)
			folderIndices[i] = breakpointClient.GetDirectoryHandle(PathHelper.NormalizePath(_folders[i]), true);

		var result = new int[_files.Length];
		for (int i = 0; i < _files.Length; i++)
		{
			// A file whose folder index yields no handle falls back to splitting its own path at
			// the last slash or backslash; a bare name without a separator gets -1.
			int dirIndex = folderIndices.TryGet2(_files[i].FolderIndex) ?? -1;

			int idx;
			if (dirIndex >= 0)
				idx = breakpointClient.GetFileHandle(dirIndex, _files[i].Path, true);
			else
			{
				var dirEnd = _files[i].Path?.LastIndexOfAny(new[] { '\\', '/' }) ?? -1;
				if (dirEnd == -1)
					idx = -1;
				else
				{
					dirIndex = breakpointClient.GetDirectoryHandle(PathHelper.ConvertUnixPathToNormal(_files[i].Path.Substring(0, dirEnd)), true);
					idx = breakpointClient.GetFileHandle(dirIndex, _files[i].Path.Substring(dirEnd + 1), true);
				}
			}

			result[i] = idx;
			// touchedFiles is indexed like the file array; when it is shorter, later files get no
			// breakpoint.
			if (idx >= 0 && touchedFiles != null && i < touchedFiles.Length && touchedFiles[i])
				breakpointClient.BreakAt(idx, debugLocation);
		}
		return result;
	}
}
