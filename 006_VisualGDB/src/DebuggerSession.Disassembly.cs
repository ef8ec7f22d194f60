/*
 * Turns GDB/MI mixed source-and-assembly output into one entry per source line, and hands
 * source-line requests to one of two readers. DisassembleRange walks the asm_insns list and keeps
 * only groups that name both a file and a line. For each group it takes the first instruction's
 * address from ParseInstruction and counts all of its instructions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.AccessControl;

public partial class DebuggerSession : GdbSessionBase
{
	public DisassemblyLine[] DisassembleRange(ulong a, ulong b)
	{
		// Mode 1 asks for instructions grouped under their source lines; a null record is passed
		// on as a null result.
		var record = ExecuteDoneCommand("-data-disassemble -s 0x{0:x} -e 0x{1:x} -- 1", a, b);
		if (record == null)
			return null;
		var instructions = record.Results.GetResultsByPath("asm_insns");
		if (instructions == null)
			return null;
		var result = new List<DisassemblyLine>();
		foreach (var item in instructions)
		{
			var tuple = item.Value as MiResultParser.MiTuple;
			if (tuple == null)
				continue;
			if (item.Name == "src_and_asm_line")
			{
				var file = tuple.GetValueText("file");
				// If the line cannot be read as an int it is read as unsigned; zero counts as
				// missing, so that group is skipped.
				var line = tuple.GetIntOrDefault("line", -1);
				if (line == -1)
					{
					line = (int) tuple.GetULong("line");
					if (line == 0)
						line = -1;
					}

				if (file == null || line == -1)
					continue;
				file = base.HasRegister(file);
				var lineInstructions = tuple.GetItemsByPath("line_asm_insn");
				// A malformed group fails the whole call with null rather than being skipped.
				if (lineInstructions == null)
					return null;
				DisassemblyLine entry = new DisassemblyLine {File = file, Line = line};
				var addressSet = false;
				foreach (var insn in lineInstructions)
				{
					var insnTuple = insn as MiResultParser.MiTuple;
					if (insnTuple == null)
						return null;
					entry.InstructionCount++;
					// Only the first instruction's address is kept; later ones only add to the
					// count.
					if (addressSet) continue;
					addressSet = true;
					var parsed = ParseInstruction(insnTuple);
					if (parsed == null)
						return null;
					entry.Address = parsed.Address;
				}

				// Adjacent groups for the same place merge: a.c:10 with 3 instructions then a.c:10
				// with 2 gives one entry of 5 at the first address.
				if (result.Count > 0 && (entry.File == result[result.Count - 1].File &&
				                     entry.Line == result[result.Count - 1].Line))
					result[result.Count - 1].InstructionCount += entry.InstructionCount;
				else
					result.Add(entry);
			}
		}

		return result.ToArray();
	}
	public DisassembledInstruction[] GetSourceLines(ulong a, int b)
	{
		// Version.IsTagged chooses which reader handles the request.
		if (Version.IsTagged)
			return ReadInstructions(a, b);
		return ReadDisassembly(a, b);
	}
	/// <summary>
	/// One instruction of -data-disassemble output (address, func-name, offset, inst); null when
	/// it has no address.
	/// </summary>
	static DisassembledInstruction ParseInstruction(MiResultParser.MiTuple insn)
	{
		ulong address;
		if (!insn.TryGetULong("address", out address))
			return null;
		return new DisassembledInstruction
		{
			Address = address,
			Function = insn.GetValueText("inst"),
			Arguments = insn.GetValueText("func-name"),
			Level = insn.GetIntOrDefault("offset", 0)
		};
	}
}
