/*
 * Reads a block of target memory as bytes through the GDB session, by two routes. ReadMemory sends
 * a CLI examine command and parses its text output line by line. ReadMemoryData sends an MI
 * data-read command and walks the structured result. ReadMemory returns null on an exception or
 * when no byte is parsed, while ReadMemoryData returns null as soon as any step or item fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

public partial class DebuggerSession : GdbSessionBase
{
	private byte[] ReadMemory(ulong address, int count)
	{
		try
		{
			MiResponse response = this.ExecuteCliCommandChecked("x/{0}xb 0x{1:x}", new object[] { count, address });
			if (response == null || response.OutputLines == null)
				return null;
			// Only lines that continue contiguously are accepted; for example, if the line at
			// 0x1000 yields 8 bytes, the next line must start at 0x1008.
			ulong expectedAddress = address;
			List<byte> data = new List<byte>();
			foreach (string line in response.OutputLines)
			{
				int colonIndex = line.IndexOf(":\t");
				if (colonIndex == -1)
					continue;
				// If a space comes before the colon, only the text before that space is parsed as
				// the address.
				int addressEnd = line.IndexOf(' ');
				if (addressEnd == -1 || addressEnd > colonIndex)
					addressEnd = colonIndex;
				ulong lineAddress;
				if (!GDBController.GDBWorkaroundDatabase.ParseAddr(line.Substring(0, addressEnd), out lineAddress))
					continue;
				if (lineAddress != expectedAddress)
					continue;
				string[] tokens = line.Substring(colonIndex + 1).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				for (int tokenIndex = 0; tokenIndex < tokens.Length; tokenIndex++)
				{
					string token = tokens[tokenIndex];
					byte value;
					// A token may be 0x-prefixed hex or plain decimal; the first unparsable token
					// ends that line but not the read.
					if (token.StartsWith("0x"))
					{
						if (!byte.TryParse(token.Substring(2), NumberStyles.HexNumber, null, out value))
							break;
					}
					else if (!byte.TryParse(token, out value))
						break;
					expectedAddress++;
					data.Add(value);
				}
			}
			if (data.Count == 0)
				return null;
			return data.ToArray();
		}
		catch (Exception)
		{
			return null;
		}
	}

	private byte[] ReadMemoryData(ulong address, int count)
	{
		MiResultParser.MiRecord record = this.ExecuteDoneCommand("-data-read-memory 0x{0:x} x 1 1 {1}", new object[] { address, count });
		if (record == null)
			return null;
		IEnumerable<MiResultParser.MiValue> memory = record.Results.GetItemsByPath("memory");
		if (memory == null)
			return null;
		IEnumerable<MiResultParser.MiValue> items = null;
		// Only the first tuple under memory supplies the data list.
		foreach (MiResultParser.MiValue entry in memory)
		{
			if (entry is MiResultParser.MiTuple)
			{
				items = ((MiResultParser.MiTuple)entry).GetItemsByPath("data");
				break;
			}
		}
		if (items == null)
			return null;
		List<byte> data = new List<byte>();
		foreach (MiResultParser.MiValue item in items)
		{
			string text = item.AsString();
			if (text == null || !text.StartsWith("0x"))
				return null;
			byte value;
			if (!byte.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, null, out value))
				return null;
			data.Add(value);
		}
		return data.ToArray();
	}
}
