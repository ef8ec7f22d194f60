/*
 * Decodes DWARF line-number programs into rows of address, source line, file and flags.
 * RunLineProgram walks the opcode bytes from the offsets a DebugLineUnit records, updating a
 * LineRowState register set and reporting Begin, one Row per emitted row, and End through a
 * callback. ReadLineTable uses that callback to build LineEntry2 records, creating one SourceFile
 * per file number on first use and recording which file slots appeared. LineDataReader does
 * bounds-checked reads that yield 0 past the end of the data. The unit must already hold a header
 * and file table from LineFileTable.ParseFileTable, and decoding may add defined files to it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;

public static class DwarfLineProgram
{
	[Flags]
	public enum LineFlags
	{
		None = 0,
		Statement = 0x1,
		BasicBlockFlag = 0x2,
		EndSequenceFlag = 0x4,
		PrologueEndFlag = 0x8,
		EpilogueBeginFlag = 0x10,
	}

	public struct FileNameEntry
	{
		public string FileName;
		public ulong DirectoryIndex;
		public ulong ModificationTime;
		public ulong FileSize;
	}

	public class SourceFile
	{
		/// <summary>
		/// Path specified in the DWARF debug information
		/// </summary>
		public readonly string Path;
		/// <summary>
		/// Normalized file path
		/// </summary>
		public readonly string FullPath;
		public SourceFile(string path)
		{
			Path = path;
			try
			{
				// Names containing '<' are kept unchanged, rooted Unix paths go through
				// PathHelper, and other paths are resolved against the current directory. Any
				// exception leaves FullPath equal to the raw path.
				if (path == null || path.IndexOf('<') != -1)
					FullPath = path;
				else if (Path.StartsWith("/"))
					FullPath = PathHelper.ConvertUnixPathToNormal(Path);
				else
					FullPath = System.IO.Path.GetFullPath(Path);
			}
			catch
			{
				FullPath = path;
			}
		}

		public override string ToString()
		{
			return Path;
		}
	}

	public struct LineEntry2
	{
		public readonly SourceFile File;
		public readonly int Line; //Zero-based
		public readonly ulong Address;
		public readonly LineFlags Flags;

		public LineEntry2(SourceFile file, int line, ulong address, LineFlags flags)
		{
			Flags = flags;
			File = file;
			Line = line;
			Address = address;
		}

		public bool IsSameSource(LineEntry2 loc)
		{
			// Lines must match first; then the same SourceFile object, or lowercased full paths
			// that normalize equally, count as the same source. GetFullPath throws on a null path,
			// so the catch compares the lowercased strings directly, and two entries without a
			// path match.
			if (Line != loc.Line)
				return false;
			try
			{
				if (File == loc.File)
					return true;
				else
					return Path.GetFullPath(File?.FullPath?.ToLower()) == Path.GetFullPath(loc.File?.FullPath?.ToLower());
			}
			catch
			{
				return File?.FullPath?.ToLower() == loc.File?.FullPath?.ToLower();
			}
		}

		public override string ToString()
		{
			// Line is stored zero-based, so it is shown one higher.
			return $"{File}:{Line + 1} => 0x{Address:x8} [{Flags}]";
		}

		public bool HasFile => File != null;

		public bool HasFlag(LineFlags flag)
		{
			// True when any bit of flag is set, so a combined mask matches if either flag is
			// present.
			return (Flags & flag) != 0;
		}
	}

	public class LineTable
	{
		public LineEntry2[] Entries;
		public readonly string FileName;

		public override string ToString()
		{
			return FileName ?? "???";
		}

		public LineTable(List<LineEntry2> entries, SourceFile file)
		{
			// Entries are copied into an array; the file supplies only its Path as FileName, and a
			// null file gives the ??? display.
			Entries = entries.ToArray();
			FileName = file?.Path;
		}
	}

	public static void Execute(DebugLineUnit unit, ObjectFile.BinaryReadHelper reader, LineStateMachine.LineRowCallback callback)
	{
		// Runs the program with the caller's callback; the unit's recorded offsets are used as
		// indexes into the array GetData returns.
		LineStateMachine.RunLineProgram(unit, new LineStateMachine.LineDataReader(reader.GetData()), callback);
	}

	private static SourceFile GetFile(DebugLineUnit unit, List<SourceFile> files, ushort fileNumber)
	{
		// Caches one SourceFile per file number in slot fileNumber - 1, growing the list with
		// nulls as needed, and looks the name up with fileNumber itself: file 1 fills slot 0 from
		// table index 1. File number 0, or one above FileCount plus defined files, gives null.
		int index = fileNumber - 1;
		if (index < 0 || index >= (unit.FileTable.FileCount + (unit.DefinedFiles?.Count ?? 0)))
			return null;

		while (index >= files.Count)
			files.Add(null);

		if (files[index] == null)
			files[index] = new SourceFile(unit.GetFileName(fileNumber));
		return files[index];
	}

	public static LineTable ReadLineTable(DebugLineUnit unit, ObjectFile.BinaryReadHelper reader, bool collectEntries, ref bool[] usedFiles)
	{
		// Returns null when no row named a known file, and also when collectEntries is false;
		// usedFiles is still updated in the second case, so callers can scan files without
		// building entries.
		var files = new List<SourceFile>();
		var entries = new List<LineEntry2>();
		bool hasRows = false;

		LineStateMachine.RunLineProgram(unit, new LineStateMachine.LineDataReader(reader.GetData()), (evt, offset, state) =>
		{
			if (evt == LineStateMachine.LineRowEvent.Row)
			{
				SourceFile file = GetFile(unit, files, state.Column);
				// Rows whose file number GetFile rejects are dropped entirely and do not count
				// toward hasRows.
				if (file != null)
				{
					LineFlags flags = LineFlags.None;
					if (state.IsStatement)
						flags |= LineFlags.Statement;
					if (state.BasicBlock)
						flags |= LineFlags.BasicBlockFlag;
					if (state.EndSequence)
						flags |= LineFlags.EndSequenceFlag;
					if (state.PrologueEnd)
						flags |= LineFlags.PrologueEndFlag;
					if (state.EpilogueBegin)
						flags |= LineFlags.EpilogueBeginFlag;

					hasRows = true;
					if (collectEntries)
						entries.Add(new LineEntry2(file, state.Line - 1, state.Address, flags));
				}
			}
		});

		if (!hasRows)
			return null;
		if (usedFiles != null)
		{
			// usedFiles grows to cover every cache slot but never shrinks, and earlier true values
			// are kept, so one array can gather usage across several units.
			if (files.Count > usedFiles.Length)
				Array.Resize(ref usedFiles, files.Count);
			for (int i = 0; i < files.Count; i++)
				if (files[i] != null)
					usedFiles[i] = true;
		}
		if (!collectEntries)
			return null;

		// The table is named after cache slot 0, which is null when file 1 never appeared, giving
		// a null FileName.
		return new LineTable(entries, files.FirstOrDefault());
	}

	public static class LineStateMachine
	{
		public delegate void LineRowCallback(LineRowEvent evt, long offset, LineRowState state);

		public enum LineRowEvent
		{
			Begin = 0,
			Row = 1,
			End = 2,
		}

		public static long RunLineProgram(DebugLineUnit unit, LineDataReader reader, LineRowCallback callback)
		{
			// Decodes from ProgramEnd, where the parsed header tables stop, to the end of the
			// unit, stopping early at the end of the data. Returns the unit's end offset whether
			// or not decoding reached it, so callers can step to the next unit.
			long offset = unit.ProgramEnd;
			// unit_length excludes its own field: ProgramStart 0x100, length 0x50 and 32-bit form
			// give end 0x154.
			long end = unit.ProgramStart + (long)unit.Header.length + unit.OffsetSize;
			LineRowState state = new LineRowState(unit, callback);

			while (offset < end && offset < reader.GetLength())
			{
				byte opcode = reader.ReadByte(ref offset);
				// Opcode 0 introduces an extended opcode and is tested before opcode_base, since 0
				// is below any base.
				if (opcode == 0)
				{
					long start = offset;
					// With a one-byte length field this comes out as the operand size: a length
					// byte of 9 for set_address leaves 8, choosing the 64-bit read.
					long length = (long)reader.ReadUnsignedLeb128(ref offset) - (offset - start);
					byte extendedOpcode = reader.ReadByte(ref offset);
					switch (extendedOpcode)
					{
						case 1: //DW_LNE_end_sequence
							// The end row is emitted with EndSequence set, then every register
							// returns to its initial value for the next sequence.
							state.EndSequence = true;
							state.AppendRow(offset);
							state.ResetState();
							continue;
						case 2: //DW_LNE_set_address
							if (length == 4)
							{
								state.Address = reader.ReadUInt32(ref offset);
								continue;
							}
							state.Address = reader.ReadUInt64(ref offset);
							continue;
						case 3: //DW_LNE_define_file
							FileNameEntry entry;
							entry.FileName = reader.ReadCString(ref offset);
							entry.DirectoryIndex = reader.ReadUnsignedLeb128(ref offset);
							entry.ModificationTime = reader.ReadUnsignedLeb128(ref offset);
							entry.FileSize = reader.ReadUnsignedLeb128(ref offset);
							// Defined files are appended after the header table, where GetFileName
							// finds them past FileCount.
							DebugLineUnit owner = state.Unit;
							(owner.DefinedFiles ?? (owner.DefinedFiles = new List<FileNameEntry>())).Add(entry);
							continue;
						default:
							// Unknown extended opcodes are skipped by the computed length.
							offset += length;
							continue;
					}
				}

				// Opcodes 1 to 12 are decoded by number here; higher numbers below opcode_base are
				// skipped using the operand counts from the header.
				if (opcode < unit.Header.opcode_base)
				{
					switch (opcode)
					{
						case 1: //DW_LNS_copy
							state.AppendRow(offset);
							continue;
						case 2: //DW_LNS_advance_pc
							// The advance is in units of minimum_instruction_length: operand 3
							// with length 4 moves the address by 12.
							state.Address += reader.ReadUnsignedLeb128(ref offset) * unit.Header.minimum_instruction_length;
							continue;
						case 3: //DW_LNS_advance_line
							state.Line += (int)reader.ReadSignedLeb128(ref offset);
							continue;
						case 4: //DW_LNS_set_file
							state.Column = (ushort)reader.ReadUnsignedLeb128(ref offset);
							continue;
						case 5: //DW_LNS_set_column
							state.FileIndex = (ushort)reader.ReadUnsignedLeb128(ref offset);
							continue;
						case 6: //DW_LNS_negate_stmt
							state.IsStatement = !state.IsStatement;
							continue;
						case 7: //DW_LNS_set_basic_block
							state.BasicBlock = true;
							continue;
						case 8: //DW_LNS_const_add_pc
							// Advances the address as special opcode 255 would, without a row or
							// line change: base 13, range 14 and length 1 give 242 / 14 = 17.
							int constAdvance = (byte)(255 - unit.Header.opcode_base) / unit.Header.line_range * unit.Header.minimum_instruction_length;
							state.Address += (ulong)constAdvance;
							continue;
						case 9: //DW_LNS_fixed_advance_pc
							// This operand is a raw two-byte value, not scaled by
							// minimum_instruction_length.
							state.Address += reader.ReadUInt16(ref offset);
							continue;
						case 10: //DW_LNS_set_prologue_end
							state.PrologueEnd = true;
							continue;
						case 11: //DW_LNS_set_epilogue_begin
							state.EpilogueBegin = true;
							continue;
						case 12: //DW_LNS_set_isa
							state.Isa = (uint)reader.ReadUnsignedLeb128(ref offset);
							continue;
						default:
							// StandardOpcodeLengths[0] belongs to opcode 1, hence opcode - 1; each
							// operand is skipped as one LEB128.
							for (byte count = unit.StandardOpcodeLengths[opcode - 1], i = 0; i < count; i++)
								reader.SkipLeb128(ref offset);
							continue;
					}
				}

				// Special opcode example: with base 13, line_base -5 and range 14, opcode 75 gives
				// adjusted 62, address advance 62 / 14 = 4 and line advance -5 + 62 % 14 = +1,
				// then a row.
				byte adjustedOpcode = (byte)(opcode - unit.Header.opcode_base);
				int addressAdvance = adjustedOpcode / unit.Header.line_range * unit.Header.minimum_instruction_length;
				int lineAdvance = unit.Header.line_base + adjustedOpcode % unit.Header.line_range;
				state.Line += lineAdvance;
				state.Address += (ulong)addressAdvance;
				state.AppendRow(offset);
			}

			// End is sent once after the loop, even when the last sequence was already closed by
			// an end_sequence opcode.
			state.FinishSequence(offset);
			return end;
		}

		public class LineDataReader
		{
			private readonly byte[] _data;
			private readonly int _length;

			public LineDataReader(byte[] data)
			{
				_data = data;
				_length = data.Length;
			}

			/// <summary>
			/// Reports start as the current offset and advances only when size bytes remain, so a
			/// failed read leaves offset unchanged.
			/// </summary>
			private bool TryAdvance(ref long offset, int size, out int start)
			{
				start = (int)offset;
				if (offset + size > _length)
					return false;
				offset += size;
				return true;
			}

			public long ReadSignedLeb128(ref long offset)
			{
				// Collects 7 bits per byte, low group first, until a byte without the top bit; the
				// sign is bit 6 of the last group. Example: 0x7f gives 127 with bit 6 set, so the
				// result is -1. Past the end ReadByte yields 0, which ends the loop.
				int result = 0;
				int shift = 0;
				while (true)
				{
					byte b = ReadByte(ref offset);
					result |= (b & 127) << shift;
					if ((b & 128) == 0)
						break;
					shift += 7;
				}
				if ((result & 1 << shift + 6) != 0)
					result |= ~((1 << shift + 6) - 1);
				return result;
			}

			public ulong ReadUnsignedLeb128(ref long offset)
			{
				// Same 7-bit grouping into a 32-bit value with no sign step: bytes 0xe5 0x8e 0x26
				// give 101 + 1792 + 622592 = 624485.
				uint result = 0;
				int shift = 0;
				while (true)
				{
					byte b = ReadByte(ref offset);
					result |= (b & 127u) << shift;
					if ((b & 128) == 0)
						break;
					shift += 7;
				}
				return result;
			}

			public ushort ReadUInt16(ref long offset)
			{
				if (TryAdvance(ref offset, 2, out int start))
					return BitConverter.ToUInt16(_data, start);
				return 0;
			}

			public void SkipLeb128(ref long offset)
			{
				// The value is discarded; sign extension does not change how many bytes are
				// consumed.
				ReadSignedLeb128(ref offset);
			}

			public byte ReadByte(ref long offset)
			{
				// Yields 0 at or past the end, without moving offset.
				if (TryAdvance(ref offset, 1, out int start))
					return _data[start];
				return 0;
			}

			public string ReadCString(ref long offset)
			{
				// Consumes through the terminating zero, or to the end of the data when none is
				// found; the zero is decoded and then trimmed off.
				long start = offset;
				while (offset < _length)
				{
					if (_data[offset++] == 0)
						break;
				}
				return Encoding.UTF8.GetString(_data, (int)start, (int)(offset - start)).TrimEnd('\0');
			}

			public ulong ReadUInt64(ref long offset)
			{
				// BitConverter reads in the machine's byte order.
				if (TryAdvance(ref offset, 8, out int start))
					return BitConverter.ToUInt64(_data, start);
				return 0;
			}

			public uint ReadUInt32(ref long offset)
			{
				if (TryAdvance(ref offset, 4, out int start))
					return BitConverter.ToUInt32(_data, start);
				return 0;
			}

			public int GetLength()
			{
				return _length;
			}
		}

		/// <summary>
		/// Registers of the DWARF line state machine; the constructor and Reset give Line and
		/// Column 1, Address 0 and is_stmt from the caller.
		/// </summary>
		public class LineRegisters
		{
			public ulong Address;
			public int Line;
			public ushort FileIndex;
			public ushort Column;
			public bool IsStatement;
			public bool BasicBlock;
			public bool EndSequence;
			public bool PrologueEnd;
			public bool EpilogueBegin;
			public uint Isa;

			public LineRegisters(bool isStatement = false)
			{
				Line = 1;
				Column = 1;
				IsStatement = isStatement;
			}

			/// <summary>
			/// Clears only the three flags that apply to a single row; AppendRow calls it after
			/// each row.
			/// </summary>
			public void ResetFlags()
			{
				BasicBlock = false;
				PrologueEnd = false;
				EpilogueBegin = false;
			}

			public void Reset(bool isStatement)
			{
				Address = 0;
				Line = 1;
				FileIndex = 0;
				Column = 1;
				IsStatement = isStatement;
				BasicBlock = false;
				EndSequence = false;
				PrologueEnd = false;
				EpilogueBegin = false;
				Isa = 0;
			}
		}

		public class LineRowState : LineRegisters
		{
			private const int InitialRowCount = 0;
			private const int FinishedRowCount = -1;

			public DebugLineUnit Unit;
			private LineRowCallback _callback;
			private int _rowCount;

			public LineRowState(DebugLineUnit unit, LineRowCallback callback)
				: base(unit.Header.default_is_stmt != 0)
			{
				Unit = unit;
				_callback = callback;
				_rowCount = InitialRowCount;
				// Begin is sent from the constructor, before any opcode is read, with offset 0.
				if (callback != null)
					callback(LineRowEvent.Begin, 0, this);
			}

			public void AppendRow(long offset)
			{
				// The callback gets this same mutable object before the per-row flags are cleared,
				// so it must copy any values it keeps.
				_rowCount++;
				_callback?.Invoke(LineRowEvent.Row, offset, this);
				ResetFlags();
			}

			public void FinishSequence(long offset)
			{
				_rowCount = FinishedRowCount;
				_callback?.Invoke(LineRowEvent.End, offset, this);
			}

			public void ResetState()
			{
				// is_stmt returns to the header default rather than to false.
				Reset(Unit.Header.default_is_stmt != 0);
			}

			public override string ToString()
			{
				string result = string.Format("{0}:{1}  => {2:x8}", PathHelper.GetShortestFormForDisplay(Unit.GetFileName(Column)), Line, Address);
				if (IsStatement)
					result += " [stmt]";
				if (BasicBlock)
					result += " [block]";
				if (EndSequence)
					result += " [eseq]";
				if (PrologueEnd)
					result += " [endprol]";
				if (EpilogueBegin)
					result += " [epilog]";
				return result;
			}
		}
	}
}
