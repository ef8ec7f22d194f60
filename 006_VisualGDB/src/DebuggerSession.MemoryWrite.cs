/*
 * Reads and writes target memory through GDB/MI commands, as hex strings. Reads try the byte-level
 * read command first; if GDB reports it as an undefined MI command, the shared feature flag is
 * cleared and the read falls back to ReadMemoryData. Writes check that same flag, so after such a
 * failure they use per-byte writes.
 */
using System;
using System.Text;

public partial class DebuggerSession : GdbSessionBase
{
	#region private support functions

	byte[] ReadMemoryBytes(ulong startAddress, int count, out uint baseAddress)
	{
		baseAddress = 0;

		string err;
		var res = this.ExecuteDoneCommandWithError("-data-read-memory-bytes 0x{0:x} {1}", out err, new object[] { startAddress, count }); //<memory-unit>
		if (res == null)
		{ //bad chances this command is even legal - e.g. error of form "Undefined MI command".
			// Clearing the flag here also sends later WriteMemory calls down the
			// one-byte-per-command path.
			if (err.Contains("Undefined MI command"))
			{
				this.Settings.Features.ByteLevelMemoryCommandsAvailable = false;
				return this.ReadMemoryData(startAddress, count);
			}
			return null;
		}

		string contents = null;
		string offset = null;
		var memoryTuple = res.Results.GetItemsByPath("memory");
		if (memoryTuple == null) return null;
		// Only the first entry under "memory" is used, and only if it is a tuple.
		foreach (var mi in memoryTuple)
		{
			if (!(mi is MiResultParser.MiTuple))
				break;
			contents = (mi as MiResultParser.MiTuple).GetValueText("contents");
			offset = (mi as MiResultParser.MiTuple).GetValueText("offset");
			break;
		}
		if (contents == null) return null;
		// The first two characters of offset are dropped before hex parsing; a parsed nonzero
		// offset rejects the read, while an unparsable one is ignored.
		if (offset != null)
			if (uint.TryParse(offset.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out baseAddress))
				if (baseAddress != 0) return null;

		// Each byte is two hex digits, so "0a1b" gives {0x0a, 0x1b}; an odd trailing digit is
		// dropped.
		int hexBytes = (contents.Length / 2);
		var buf = new byte[hexBytes];
		for (int i = 0; i < hexBytes; i++)
			if (!byte.TryParse(contents.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier, null, out buf[i]))
				return null;
		return buf;
	}
	public bool WriteMemory(ulong address, byte[] buf, int count)
	{
		if (this.Settings.Features.ByteLevelMemoryCommandsAvailable)
			return WriteMemoryBytes(address, buf, count);
		else
			return WriteMemory2(address, buf, count);
	}
	// Debuggers without -data-write-memory-bytes take one byte per -data-write-memory command.
	bool WriteMemory2(ulong address, byte[] buf, int count)
	{
		for (int x = 0; x < count; x++)
		{
			// Writing stops at the first byte not answered with "done", so earlier bytes stay
			// written.
			MiResultParser.MiRecord res = this.ParseCommandResult(ExecuteCommand("-data-write-memory 0x{0:x} x 1 {1}", new object[] { address + (ulong)x, buf[x] }), true, false);
			if (res == null || res.Payload != "done")
				return false;
		}
		return true;
	}
	bool WriteMemoryBytes(ulong address, byte[] buf, int count)
	{
		StringBuilder sb = new StringBuilder();
		// Bytes become lowercase two-digit hex, so {0x0a, 0x1b} is sent as "0a1b".
		for (int x = 0; x < count; x++)
			sb.AppendFormat("{0:x2}", buf[x]);
		MiResponse response = ExecuteCommand("-data-write-memory-bytes 0x{0:x} \"{1}\"", new object[] { address, sb.ToString() });
		if (response == null) return false;
		MiResultParser.MiRecord res = null;
		res = this.ParseCommandResult(response, true, false);
		if (res == null) return false;
		return res.Payload == "done";
	}
	#endregion
}
