/*
 * Implements the debugger's disassembly stream on top of a DisassemblyProvider, which keeps the
 * stream position and produces the decoded lines. Seek moves the provider to a new position. Read
 * pulls a batch of lines and converts each one into a DisassemblyData record, marking only the
 * fields the provider actually filled. Code location ids are plain addresses: GetCodeLocationId
 * returns a memory context's Address, and Seek with a location id passes it on unchanged as the
 * target address.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB.VSPackage;
using VisualGDB;

class DisassemblyStream : VisualGDB.ComHelperBase, IDebugDisassemblyStream2
{
	readonly DebugSession m_Session;
	readonly DisassemblyProvider m_Provider;
	/// <summary>
	/// Scope given at construction; GetScope returns it unchanged.
	/// </summary>
	enum_DISASSEMBLY_STREAM_SCOPE m_Scope;

	public DisassemblyStream(DebugSession session, DisassemblyProvider provider, enum_DISASSEMBLY_STREAM_SCOPE scope)
	{
		m_Session = session;
		m_Provider = provider;
		m_Scope = scope;
	}

	public int GetCodeContext(ulong uCodeLocationId, out IDebugCodeContext2 ppCodeContext)
	{
		// The location id doubles as the context's address, and the provider supplies the location
		// details for that same id.
		ppCodeContext = new DebugCodeContext(m_Session, uCodeLocationId, null, null, m_Provider.GetProgramCounterLabel(uCodeLocationId));
		return VSConstants.S_OK;
	}

	public int GetCodeLocationId(IDebugCodeContext2 pCodeContext, out ulong puCodeLocationId)
	{
		// Only a DebugMemoryContext carries an address; any other context kind gives a zero id and
		// E_FAIL.
		DebugMemoryContext ctx = pCodeContext as DebugMemoryContext;

		if (ctx == null)
		{
			puCodeLocationId = 0;
			return VSConstants.E_FAIL;
		}

		puCodeLocationId = ctx.Address;
		return VSConstants.S_OK;
	}

	public int GetCurrentLocation(out ulong puCodeLocationId)
	{
		// The current location is the instruction pointer reported by the provider, which is an
		// address like every other location id here.
		puCodeLocationId = m_Provider.GetCurrentInstructionPointer();
		return VSConstants.S_OK;
	}

	public int GetDocument(string pwszDocUrl, out IDebugDocument2 ppDoc)
	{
		ppDoc = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetScope(enum_DISASSEMBLY_STREAM_SCOPE[] pdwScope)
	{
		// The caller passes an array and only its first element is written.
		pdwScope[0] = m_Scope;
		return VSConstants.S_OK;
	}

	public int GetSize(out ulong pulSize)
	{
		// A zero-sized buffer is reported as E_FAIL rather than as an empty stream.
		pulSize = m_Provider.GetDisassemblyBufferSize();

		if (pulSize == 0)
			return VSConstants.E_FAIL;

		return VSConstants.S_OK;
	}

	/// <summary>
	/// Adds valueToAdd to the accumulated flags when any bit of fieldToCheck was requested; flags
	/// is passed by ref so successive calls build up one mask.
	/// </summary>
	static void AddRequestedField(enum_DISASSEMBLY_STREAM_FIELDS dwFields, enum_DISASSEMBLY_STREAM_FIELDS fieldToCheck, ref DisassemblyDataFields flags, DisassemblyDataFields valueToAdd)
	{
		if ((dwFields & fieldToCheck) != 0)
			flags |= valueToAdd;
	}

	public int Read(uint dwCount, enum_DISASSEMBLY_STREAM_FIELDS dwFields, out uint pdwRead, DisassemblyData[] rgDisassembly)
	{
		// Translates the requested fields into the provider's retrieval flags. DSF_CODELOCATIONID
		// has no counterpart here, yet the id is still copied below whenever the provider returns
		// one.
		DisassemblyDataFields flags = 0;

		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES, ref flags, DisassemblyDataFields.RetrieveCodeBytes);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL, ref flags, DisassemblyDataFields.RetrieveSourceLines);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION, ref flags, DisassemblyDataFields.RetrieveRelativePositions);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS, ref flags, DisassemblyDataFields.RetrieveAddress);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE, ref flags, DisassemblyDataFields.RetrieveOpCode);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS, ref flags, DisassemblyDataFields.RetrieveOperands);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS, ref flags, DisassemblyDataFields.RetrieveFlags);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET, ref flags, DisassemblyDataFields.RetrieveLineOffset);
		AddRequestedField(dwFields, enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL, ref flags, DisassemblyDataFields.RetrieveFunctionOffsets);

		// A null result means the read failed, and nothing is reported as read.
		DisassemblyLine[] data = m_Provider.ReadDisassemblyStreamContents((int)dwCount, flags);
		
		if (data == null)
		{
			pdwRead = 0;
			return VSConstants.E_FAIL;
		}

		// pdwRead is the number of lines returned, and the loop fills that many slots, so
		// rgDisassembly must have at least that many entries.
		pdwRead = (uint)data.Length;

		for (int i = 0; i < data.Length; i++)
		{
			// Each record starts empty and gains a dwFields bit only for a value that is present,
			// so a requested field the provider left null stays unmarked.
			rgDisassembly[i] = new DisassemblyData();

			if (data[i].address != null)
			{
				rgDisassembly[i].bstrAddress = data[i].address;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_ADDRESS;
			}

			if (data[i].opCode != null)
			{
				rgDisassembly[i].bstrOpcode = data[i].opCode;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPCODE;
			}

			if (data[i].operands != null)
			{
				rgDisassembly[i].bstrOperands = data[i].operands;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_OPERANDS;
			}

			if (data[i].codeLocationId != null)
			{
				rgDisassembly[i].uCodeLocationId = data[i].codeLocationId.Value;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODELOCATIONID;
			}

			if (data[i].sourceFileName != null)
			{
				rgDisassembly[i].bstrDocumentUrl = "file://" + data[i].sourceFileName;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_DOCUMENTURL;
			}

			if (data[i].lineRange.isValid())
			{
				// The position covers whole lines: column 0 at the start through uint.MaxValue at
				// the end, with the line numbers taken from lineRange.
				rgDisassembly[i].posBeg.dwColumn = 0;
				rgDisassembly[i].posEnd.dwColumn = uint.MaxValue;
				rgDisassembly[i].posBeg.dwLine = (uint)data[i].lineRange.from;
				rgDisassembly[i].posEnd.dwLine = (uint)data[i].lineRange.to;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_POSITION;
			}

			// Flags are reported only when the provider marked them valid; HasSource and
			// DocumentChange then map to the matching disassembly flags.
			if ((data[i].uFlags & GDBListAssemblyLines.DataFlags.IsValid) != 0)
			{
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_FLAGS;

				if ((data[i].uFlags & GDBListAssemblyLines.DataFlags.HasSource) != 0)
					rgDisassembly[i].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_HASSOURCE;

				if ((data[i].uFlags & GDBListAssemblyLines.DataFlags.DocumentChange) != 0)
					rgDisassembly[i].dwFlags |= enum_DISASSEMBLY_FLAGS.DF_DOCUMENTCHANGE;
			}

			if (data[i].instructionOffsetInFunction != null)
			{
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_BYTEOFFSET;
				rgDisassembly[i].dwByteOffset = data[i].instructionOffsetInFunction.Value;
			}

			if (data[i].functionInfo != null)
			{
				rgDisassembly[i].bstrSymbol = data[i].functionInfo;
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_SYMBOL;
			}

			if (data[i].codeBytes != null)
			{
				// Code bytes are written as space-separated two-digit hex, so the bytes 0x48, 0x8B
				// and 0x05 give "48 8B 05".
				StringBuilder bytes = new StringBuilder();

				foreach (byte b in data[i].codeBytes)
				{
					if (bytes.Length > 0)
						bytes.Append(" ");

					bytes.AppendFormat("{0:X2}", b);
				}

				rgDisassembly[i].bstrCodeBytes = bytes.ToString();
				rgDisassembly[i].dwFields |= enum_DISASSEMBLY_STREAM_FIELDS.DSF_CODEBYTES;
			}
		}

		return VSConstants.S_OK;
	}

	public int Seek(enum_SEEK_START dwSeekStart, IDebugCodeContext2 pCodeContext, ulong uCodeLocationId, long iInstructions)
	{
		// address stays 0 for the begin, current and end anchors; only the two GoTo cases set it.
		ulong address = 0;
		SeekAnchor from;

		switch (dwSeekStart)
		{
			case enum_SEEK_START.SEEK_START_BEGIN:
				from = SeekAnchor.FromBeginning;
				break;
			case enum_SEEK_START.SEEK_START_CURRENT:
				from = SeekAnchor.FromCurrentPosition;
				break;
			case enum_SEEK_START.SEEK_START_END:
				from = SeekAnchor.FromEnd;
				break;
			case enum_SEEK_START.SEEK_START_CODECONTEXT:
				// A code context must be a memory context to provide the target address.
				if (!(pCodeContext is DebugMemoryContext))
					throw new InvalidOperationException();
				address = ((DebugMemoryContext)pCodeContext).Address;
				from = SeekAnchor.GoTo;
				break;
			case enum_SEEK_START.SEEK_START_CODELOCID:
				address = uCodeLocationId;
				from = SeekAnchor.GoTo;
				break;
			// An unrecognised seek start fails without moving the stream.
			default:
				return VSConstants.E_FAIL;
		}

		try
		{
			// Offsets beyond 10000 instructions in either direction return S_FALSE without moving
			// the stream, for example -20000. Within that limit the cast to int keeps the value
			// exact.
			if (iInstructions > 10000 || iInstructions < -10000)
				return VSConstants.S_FALSE;

			m_Provider.PositionDisassemblyStream(from, address, (int)iInstructions);
			return VSConstants.S_OK;
		}
		catch
		{
			// Any exception from the provider becomes E_FAIL.
			return VSConstants.E_FAIL;
		}
	}
}
