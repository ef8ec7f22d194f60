using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VisualGDBExtensibility;

/// <summary>
/// The session's code services for the package's AD7 objects: step-into-specific call targets,
/// target memory, disassembly and source-to-code resolution, all through the session's adapter
/// and gdb's instruction cache.
/// </summary>
public partial class DebugSession
{
	SessionCodePaths codePaths;

	/// <summary>The session's code services; null while gdb is not running.</summary>
	public CodePathResolver GetCodePathResolver()
	{
		if (Debugger == null)
			return null;
		return codePaths ?? (codePaths = new SessionCodePaths(this, host));
	}

	/// <summary>
	/// The code services for a stack frame's memory and symbol lookups; the same object as
	/// GetCodePathResolver, created on first use.
	/// </summary>
	public CodePathResolver GetOrCreateEmptySymbolCache()
	{
		return GetCodePathResolver();
	}

	sealed class SessionCodePaths : CodePathResolver
	{
		readonly DebugSession session;
		readonly GdbSessionAdapter host;

		public SessionCodePaths(DebugSession session, GdbSessionAdapter host)
		{
			this.session = session;
			this.host = host;
		}

		/// <summary>The calls between the location's address and the end of its line (Hint), for step into specific.</summary>
		public CodePathInfo[] GetCodePaths(CodeLocation location)
		{
			SourceLine[] calls = host.GetRanges(new SourceLocation3(location.Address, location.Hint));
			return calls?.Select(c => new CodePathInfo(c.Label, c.Address, c.IsCallSite)).ToArray();
		}

		public int GetPointerSize()
		{
			return host.PointerSize;
		}

		public MemoryChunk ReadMemory(ulong address, int count)
		{
			RegisterSet read = host.ReadRegister(address, count);
			return new MemoryChunk(read?.Data ?? new byte[0], read?.Address ?? address);
		}

		public void WriteMemory(ulong address, byte[] data)
		{
			host.WriteMemory(address, data);
		}

		/// <summary>A disassembly reader over the function at the address; null when gdb's disassembly is switched off.</summary>
		public DisassemblyProvider GetDisassembler(ulong address, DisassemblyFlags flags)
		{
			Disassembly2 range = host.Disassemble(address, DisassemblyOptions.Default);
			if (range == null)
				return null;
			return new InstructionReader(session, range, (flags & DisassemblyFlags.WholeModule) != 0);
		}

		public CodeLocation ResolveSourceLocation(RawSourceLocation location)
		{
			SourceLocation3 code = host.LookupSymbol(location);
			return new CodeLocation(code.Start, code.End);
		}

		public string TryResolveAddress(ulong address, int maxOffset)
		{
			SymbolInfo2 symbol = host.GetSymbol(address);
			if (string.IsNullOrEmpty(symbol.Name))
				return null;
			if (maxOffset > 0 && symbol.Offset > (ulong)maxOffset)
				return null;
			return symbol.Offset == 0 ? symbol.Name : string.Format("{0}+0x{1:x}", symbol.Name, symbol.Offset);
		}
	}

	/// <summary>
	/// Reads gdb's instructions from a current position inside a code range (the function around
	/// the start address, or everything readable for a whole-module request).
	/// </summary>
	sealed class InstructionReader : DisassemblyProvider
	{
		const int BackwardChunk = 64;
		readonly DebugSession session;
		readonly ulong start, end;
		ulong position;

		public InstructionReader(DebugSession session, Disassembly2 range, bool wholeModule)
		{
			this.session = session;
			start = wholeModule ? 0 : range.Start;
			end = wholeModule ? ulong.MaxValue : range.End;
			position = range.Address;
		}

		DebuggerSession Gdb => session.Debugger ?? throw new Exception("GDB Session is not started");

		public BreakpointLocationInfo GetProgramCounterLabel(ulong address)
		{
			var info = new BreakpointLocationInfo { Address = address };
			var symbols = session.GetSymbols();
			if (symbols != null)
			{
				info.Function = symbols.GetContainingFunctionAtAddress(address);
				info.SourceLocation = symbols.GetSourceLocationAtAddress(address);
			}
			return info;
		}

		public ulong GetCurrentInstructionPointer()
		{
			return position;
		}

		/// <summary>The size of the range in bytes, an upper bound of its instruction count.</summary>
		public ulong GetDisassemblyBufferSize()
		{
			return end > start ? end - start : 0;
		}

		public DisassemblyLine[] ReadDisassemblyStreamContents(int count, DisassemblyDataFields fields)
		{
			if (count <= 0)
				return new DisassemblyLine[0];
			// One more instruction than asked tells where the next read starts.
			var read = Gdb.Steps.GetFrames(position, count + 1) ?? new DebuggerSession.DisassembledInstruction[0];
			var inRange = read.Where(i => i.Address >= start && i.Address <= end).ToArray();
			var lines = inRange.Take(count).Select(i => ToLine(i, fields)).ToArray();
			if (inRange.Length > count)
				position = inRange[count].Address;
			else if (inRange.Length > 0)
				position = inRange[inRange.Length - 1].Address + (ulong)Math.Max(1, inRange[inRange.Length - 1].Opcodes?.Length ?? 1);
			return lines;
		}

		static DisassemblyLine ToLine(DebuggerSession.DisassembledInstruction insn, DisassemblyDataFields fields)
		{
			var line = new DisassemblyLine { codeLocationId = insn.Address };
			if ((fields & DisassemblyDataFields.RetrieveAddress) != 0)
				line.address = "0x" + insn.Address.ToString("x", CultureInfo.InvariantCulture);
			if ((fields & DisassemblyDataFields.RetrieveCodeBytes) != 0)
				line.codeBytes = insn.Opcodes;
			// gdb gives the instruction as one text: the mnemonic, then the operands.
			string text = (insn.Function ?? "").Trim();
			int split = text.IndexOfAny(new[] { ' ', '\t' });
			if ((fields & DisassemblyDataFields.RetrieveOpCode) != 0)
				line.opCode = split < 0 ? text : text.Substring(0, split);
			if ((fields & DisassemblyDataFields.RetrieveOperands) != 0)
				line.operands = split < 0 ? "" : text.Substring(split + 1).Trim();
			if ((fields & DisassemblyDataFields.RetrieveFunctionOffsets) != 0)
			{
				line.functionInfo = insn.Arguments;
				line.instructionOffsetInFunction = (uint)Math.Max(0, insn.Level);
			}
			if ((fields & DisassemblyDataFields.RetrieveSourceLines) != 0)
				line.sourceFileName = insn.File;
			return line;
		}

		/// <summary>
		/// Moves the position: GoTo and FromBeginning start at the address or the range's start,
		/// FromEnd at the range's end; then it moves by whole instructions (backwards when
		/// negative, read again from an earlier address so that no instruction is cut).
		/// </summary>
		public void PositionDisassemblyStream(SeekAnchor from, ulong address, int instructions)
		{
			switch (from)
			{
				case SeekAnchor.FromBeginning:
					position = start;
					break;
				case SeekAnchor.FromEnd:
					position = end;
					break;
				case SeekAnchor.GoTo:
					position = address;
					break;
			}

			if (instructions > 0)
			{
				var read = Gdb.Steps.GetFrames(position, instructions + 1);
				if (read != null && read.Length > 0)
					position = read[Math.Min(instructions, read.Length - 1)].Address;
			}
			else if (instructions < 0)
			{
				int back = -instructions;
				ulong from0 = position > start + (ulong)(back * BackwardChunk) ? position - (ulong)(back * BackwardChunk) : start;
				var read = Gdb.Steps.GetFrames(from0, back * BackwardChunk) ?? new DebuggerSession.DisassembledInstruction[0];
				var before = read.Where(i => i.Address < position).ToList();
				if (before.Count > 0)
					position = before[Math.Max(0, before.Count - back)].Address;
			}
		}
	}
}
