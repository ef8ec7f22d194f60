using System.Collections.Generic;
using System.Text;

/// <summary>
/// The parts of the session that the expression evaluators of its stack frames go through: the
/// parser of type names and strings read out of target memory.
/// </summary>
public partial class DebugSession
{
	/// <summary>
	/// Tells from a type name how gdb's text of a value of that type is to be read.
	/// </summary>
	internal readonly TypeNameParser m_Locator = new TypeNameParser();

	/// <summary>
	/// Longest string, in bytes, that ExamineMemory reads before it stops looking for the end.
	/// </summary>
	public const int MaxExaminedStringBytes = 64 * 1024;

	const int ExamineChunkSize = 256;

	/// <summary>
	/// The zero-terminated string at the address in the given encoding. Null when gdb is not
	/// running or not even the first bytes can be read; a string that runs into unreadable memory
	/// or past MaxExaminedStringBytes is cut there.
	/// </summary>
	public string ExamineMemory(ulong address, BasicStringFormat format)
	{
		var gdb = Debugger;
		if (gdb == null)
			return null;

		int charSize = format == BasicStringFormat.Utf32 ? 4 : format == BasicStringFormat.Utf16 ? 2 : 1;
		var bytes = new List<byte>();
		while (bytes.Count < MaxExaminedStringBytes)
		{
			uint error;
			var data = gdb.ReadTrimmedMemory(address + (ulong)bytes.Count, ExamineChunkSize, out error);
			if (data == null || error != 0 || data.Length < charSize)
			{
				if (bytes.Count == 0)
					return null;
				break;
			}

			for (int i = 0; i + charSize <= data.Length; i += charSize)
			{
				bool terminator = true;
				for (int j = 0; j < charSize; j++)
					terminator &= data[i + j] == 0;
				if (terminator)
					return Decode(bytes.ToArray(), format);
				for (int j = 0; j < charSize; j++)
					bytes.Add(data[i + j]);
			}

			// A short read means the readable memory ends here.
			if (data.Length < ExamineChunkSize)
				break;
		}
		return Decode(bytes.ToArray(), format);
	}

	static string Decode(byte[] bytes, BasicStringFormat format)
	{
		switch (format)
		{
			case BasicStringFormat.Utf16:
				return Encoding.Unicode.GetString(bytes);
			case BasicStringFormat.Utf32:
				return Encoding.UTF32.GetString(bytes);
			default:
				return Encoding.UTF8.GetString(bytes);
		}
	}
}
