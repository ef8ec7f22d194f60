using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Runs the line number programs of a .debug_line section (DWARF 2 to 5) and reports every row
/// that is not an end of sequence as address, file path and 1-based line. File paths are joined
/// with their include directory; directory 0 of DWARF 2-4 (the compilation directory) is not in
/// this section, so such paths stay as the compiler wrote them.
/// </summary>
internal class DwarfLineTableReader
{
	private readonly byte[] _data, _lineStrings, _strings;
	private readonly bool _bigEndian;
	private int _pos;

	private DwarfLineTableReader(byte[] data, byte[] lineStrings, byte[] strings, bool bigEndian)
	{
		_data = data;
		_lineStrings = lineStrings;
		_strings = strings;
		_bigEndian = bigEndian;
	}

	/// <summary>
	/// lineStrings and strings are the .debug_line_str and .debug_str sections (DWARF 5 file
	/// tables refer to them); either may be null when the binary has none. A unit that uses an
	/// encoding this reader does not know ends the scan.
	/// </summary>
	public static void ReadRows(byte[] debugLine, byte[] lineStrings, byte[] strings, bool bigEndian, Action<ulong, string, int> onRow)
	{
		if (debugLine == null)
			return;
		var reader = new DwarfLineTableReader(debugLine, lineStrings, strings, bigEndian);
		while (reader._pos < debugLine.Length)
			if (!reader.ReadUnit(onRow))
				break;
	}

	private ulong ReadUInt(int size)
	{
		if (_pos + size > _data.Length)
			throw new IndexOutOfRangeException("Line table runs past the end of .debug_line");
		ulong value = 0;
		for (int i = 0; i < size; i++)
			value |= (ulong)_data[_pos + i] << (8 * (_bigEndian ? size - 1 - i : i));
		_pos += size;
		return value;
	}

	private ulong ReadULEB() => ObjectFile.BinaryReadHelper.DecodeLEB128(() => (byte)ReadUInt(1), false);

	private long ReadSLEB() => (long)ObjectFile.BinaryReadHelper.DecodeLEB128(() => (byte)ReadUInt(1), true);

	private static string ReadCString(byte[] data, ref int pos)
	{
		int start = pos;
		while (pos < data.Length && data[pos] != 0)
			pos++;
		string s = Encoding.UTF8.GetString(data, start, pos - start);
		pos++;
		return s;
	}

	private string ReadStringAt(byte[] table, ulong offset)
	{
		if (table == null || offset >= (ulong)table.Length)
			return null;
		int pos = (int)offset;
		return ReadCString(table, ref pos);
	}

	private static string Combine(string dir, string file)
	{
		if (string.IsNullOrEmpty(dir) || file == null || file.StartsWith("/") || file.StartsWith("\\") || (file.Length > 1 && file[1] == ':'))
			return file;
		return dir.TrimEnd('/', '\\') + "/" + file;
	}

	/// <summary>
	/// Reads one value of a DWARF 5 entry format; strings come back as text, numbers as a boxed
	/// ulong, anything else (timestamps, MD5 blocks) as null. Returns false for unknown forms.
	/// </summary>
	private bool ReadForm(ulong form, int offsetSize, out object value)
	{
		value = null;
		switch (form)
		{
			case 0x08: value = ReadCString(_data, ref _pos); return true;               // string
			case 0x1f: value = ReadStringAt(_lineStrings, ReadUInt(offsetSize)); return true; // line_strp
			case 0x0e: value = ReadStringAt(_strings, ReadUInt(offsetSize)); return true;     // strp
			case 0x0b: value = ReadUInt(1); return true;                                  // data1
			case 0x05: value = ReadUInt(2); return true;                                  // data2
			case 0x06: value = ReadUInt(4); return true;                                  // data4
			case 0x07: value = ReadUInt(8); return true;                                  // data8
			case 0x0f: value = ReadULEB(); return true;                                   // udata
			case 0x1e: _pos += 16; return true;                                           // data16
			case 0x09: _pos += (int)ReadULEB(); return true;                              // block
			default: return false;
		}
	}

	private bool ReadEntryTable(int offsetSize, List<KeyValuePair<string, ulong>> result)
	{
		int formatCount = (int)ReadUInt(1);
		var formats = new List<KeyValuePair<ulong, ulong>>();
		for (int i = 0; i < formatCount; i++)
			formats.Add(new KeyValuePair<ulong, ulong>(ReadULEB(), ReadULEB()));
		ulong count = ReadULEB();
		for (ulong n = 0; n < count; n++)
		{
			string path = null;
			ulong dir = 0;
			foreach (var f in formats)
			{
				if (!ReadForm(f.Value, offsetSize, out object value))
					return false;
				if (f.Key == 1)         // DW_LNCT_path
					path = value as string;
				else if (f.Key == 2 && value is ulong d)    // DW_LNCT_directory_index
					dir = d;
			}
			result.Add(new KeyValuePair<string, ulong>(path, dir));
		}
		return true;
	}

	private bool ReadUnit(Action<ulong, string, int> onRow)
	{
		int offsetSize = 4;
		ulong length = ReadUInt(4);
		if (length == 0xffffffff)
		{
			offsetSize = 8;
			length = ReadUInt(8);
		}
		int unitEnd = _pos + (int)length;
		if (length > (ulong)(_data.Length - _pos))
			return false;
		int version = (int)ReadUInt(2);
		if (version < 2 || version > 5)
		{
			_pos = unitEnd;
			return true;
		}
		if (version >= 5)
			ReadUInt(2);    // address size and segment selector size; set_address carries its own length
		int headerLength = (int)ReadUInt(offsetSize);
		int programStart = _pos + headerLength;
		int minInstLength = (int)ReadUInt(1);
		if (version >= 4)
			ReadUInt(1);    // maximum operations per instruction (VLIW only)
		ReadUInt(1);        // default is_stmt: statement flags are not reported
		int lineBase = (sbyte)ReadUInt(1);
		int lineRange = (int)ReadUInt(1);
		int opcodeBase = (int)ReadUInt(1);
		var opcodeLengths = new int[Math.Max(opcodeBase, 1)];
		for (int i = 1; i < opcodeBase; i++)
			opcodeLengths[i] = (int)ReadUInt(1);

		var dirs = new List<string>();
		var files = new List<string>();
		if (version >= 5)
		{
			var dirEntries = new List<KeyValuePair<string, ulong>>();
			var fileEntries = new List<KeyValuePair<string, ulong>>();
			if (!ReadEntryTable(offsetSize, dirEntries) || !ReadEntryTable(offsetSize, fileEntries))
				return false;
			foreach (var d in dirEntries)
				dirs.Add(d.Key);
			foreach (var f in fileEntries)
				files.Add(Combine(f.Value < (ulong)dirs.Count ? dirs[(int)f.Value] : null, f.Key));
		}
		else
		{
			dirs.Add(null);     // directory 0 is the compilation directory
			for (string d; (d = ReadCString(_data, ref _pos)) != "";)
				dirs.Add(d);
			files.Add(null);    // file numbers start at 1 before DWARF 5
			for (string f; (f = ReadCString(_data, ref _pos)) != "";)
			{
				ulong dir = ReadULEB();
				ReadULEB();
				ReadULEB();
				files.Add(Combine(dir < (ulong)dirs.Count ? dirs[(int)dir] : null, f));
			}
		}

		_pos = programStart;
		ulong address = 0;
		long line = 1;
		ulong file = 1;
		while (_pos < unitEnd)
		{
			int op = (int)ReadUInt(1);
			bool emit = false, endSequence = false;
			if (op >= opcodeBase)
			{
				int adjusted = op - opcodeBase;
				address += (ulong)(adjusted / lineRange * minInstLength);
				line += lineBase + adjusted % lineRange;
				emit = true;
			}
			else if (op == 0)
			{
				int len = (int)ReadULEB();
				int next = _pos + len;
				int sub = len > 0 ? (int)ReadUInt(1) : 0;
				if (sub == 1)
					emit = endSequence = true;
				else if (sub == 2)
					address = ReadUInt(len - 1);
				else if (sub == 3)
				{
					string f = ReadCString(_data, ref _pos);
					ulong dir = ReadULEB();
					files.Add(Combine(dir < (ulong)dirs.Count ? dirs[(int)dir] : null, f));
				}
				_pos = next;
			}
			else switch (op)
			{
				case 1: emit = true; break;                                             // copy
				case 2: address += ReadULEB() * (ulong)minInstLength; break;             // advance_pc
				case 3: line += ReadSLEB(); break;                                      // advance_line
				case 4: file = ReadULEB(); break;                                       // set_file
				case 9: address += ReadUInt(2); break;                                  // fixed_advance_pc
				case 8: address += (ulong)((255 - opcodeBase) / lineRange * minInstLength); break; // const_add_pc
				default:
					// negate_stmt, basic_block, prologue/epilogue flags, set_column, set_isa and
					// unknown opcodes change nothing this reader reports; skip their arguments.
					for (int i = 0; i < opcodeLengths[op]; i++)
						ReadULEB();
					break;
			}

			if (emit)
			{
				if (!endSequence && file < (ulong)files.Count && files[(int)file] != null)
					onRow(address, files[(int)file], (int)line);
				if (endSequence)
				{
					address = 0;
					line = 1;
					file = 1;
				}
			}
		}
		_pos = unitEnd;
		return true;
	}
}
