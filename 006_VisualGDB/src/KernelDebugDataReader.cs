/*
 * Reads kernel-side debug data blocks through an IDebugSession. The constructor validates a
 * 16-byte header at the given address and derives three pointer slots that follow it.
 * GetDependencies follows the first slot to a module list block and parses every module record in
 * it. Sources exposes one watch source that follows the second slot to a module event block each
 * time it is evaluated. Every block starts with a signature and a version that must match exactly,
 * then a size that drives a second, full read; module records are parsed by the shared ReadModule.
 */
using System;
using System.Collections.Generic;
using System.Text;

class KernelDebugDataReader : IDependencyResolver
{
	const uint DebugDataSignature = 1195525195u;
	const int DebugDataVersion = 3;
	const int ModuleListVersion = 2;
	const int ModuleEventVersion = 1;
	const uint ModuleListSignature = 1414745165u;
	const uint ModuleEventSignature = 1414939981u;

	readonly int _PointerSize;
	readonly ulong _ModuleListPointer;
	readonly ulong _ModuleEventPointer;
	readonly ulong _EventCallbackAddress;

	/// <summary>
	/// Header layout: uint32 signature at 0, int32 pointer size at 4, int32 version at 8; bytes 12
	/// to 15 are not read. The pointer size must be 4 or 8 because it sets the width of every
	/// pointer field read later.
	/// </summary>
	public KernelDebugDataReader(IDebugSession session, ulong address)
	{
		uint error;
		byte[] header = session.ReadTrimmedMemory(address, 16, out error);
		if (header == null || header.Length < 16 || error != 0)
			throw new DebugDataBlockException();
		if (BitConverter.ToUInt32(header, 0) != DebugDataSignature)
			throw new Exception("Kernel debug data block is corrupt (wrong signature)");
		_PointerSize = BitConverter.ToInt32(header, 4);
		if (_PointerSize != 4 && _PointerSize != 8)
			throw new Exception("Unsupported pointer size: " + _PointerSize.ToString());
		int version = BitConverter.ToInt32(header, 8);
		if (version != DebugDataVersion)
			throw new Exception("Unsupported kernel debug data block version: " + version.ToString());

		// The slots sit back to back after the header: for address 0x1000 and 8-byte pointers the
		// list slot is 0x1010, the event slot 0x1018 and the callback slot 0x1020. Only the
		// callback slot is dereferenced here; the other two are dereferenced afresh on each use.
		_ModuleListPointer = address + (uint)header.Length;
		_ModuleEventPointer = _ModuleListPointer + (uint)_PointerSize;
		ulong callbackPointer = _ModuleEventPointer + (uint)_PointerSize;
		if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression(string.Format("*((void **)(0x{0:x}))", callbackPointer), -1, -1, true), out _EventCallbackAddress) || _EventCallbackAddress == 0)
			throw new Exception("Cannot find kernel module event callback");
	}

	/// <summary>
	/// Reads the 12-byte list header (signature, version, total size), then rereads size bytes from
	/// the same address, so size includes the header and parsing starts at offset 12.
	/// </summary>
	public List<KernelModuleInfo> GetDependencies(IDebugSession session)
	{
		ulong listAddress;
		if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression(string.Format("*((void **)(0x{0:x}))", _ModuleListPointer), -1, -1, true), out listAddress) || listAddress == 0)
			throw new Exception("Cannot find kernel module list block");

		uint error;
		byte[] block = session.ReadTrimmedMemory(listAddress, 12, out error);
		if (block == null || block.Length < 12 || error != 0)
			throw new Exception("Cannot read kernel module list block header");
		if (BitConverter.ToUInt32(block, 0) != ModuleListSignature)
			throw new Exception("Kernel module list block is corrupt (wrong signature)");
		int version = BitConverter.ToInt32(block, 4);
		if (version != ModuleListVersion)
			throw new Exception("Unsupported kernel module list block version: " + version.ToString());
		int size = BitConverter.ToInt32(block, 8);
		if (size <= 0)
			throw new Exception("Invalid module list block size: " + size.ToString());

		block = session.ReadTrimmedMemory(listAddress, size, out error);
		if (block == null || block.Length < size || error != 0)
			throw new Exception("Cannot read kernel module list block");
		return ParseModuleList(block);
	}

	/// <summary>
	/// Record layout: module pointer, address pointer, uint32 length, uint32 section count, two
	/// skipped uint32 fields, NUL-terminated name and section strings, then section-count pairs of
	/// pointer and string. With 4-byte pointers the fixed part is 24 bytes. offset ends past the
	/// record so records can be read back to back.
	/// </summary>
	static KernelModuleInfo ReadModule(byte[] data, ref int offset, int pointerSize)
	{
		KernelModuleInfo module = new KernelModuleInfo();
		module.ModuleAddress = ReadPointer(data, ref offset, pointerSize);
		module.Address = ReadPointer(data, ref offset, pointerSize);
		module.Length = ReadUInt32(data, ref offset);
		uint sectionCount = ReadUInt32(data, ref offset);
		ReadUInt32(data, ref offset);
		ReadUInt32(data, ref offset);
		module.Name = ReadString(data, ref offset);
		module.Section = ReadString(data, ref offset);
		// The file name comes only from the module name, e.g. "foo" becomes "foo.ko".
		module.FileName = module.Name + ".ko";
		module.SectionAddresses = new NamedAddress[sectionCount];
		for (uint i = 0; i < sectionCount; i++)
		{
			ulong sectionAddress = ReadPointer(data, ref offset, pointerSize);
			string sectionName = ReadString(data, ref offset);
			module.SectionAddresses[i] = new NamedAddress(sectionName, sectionAddress);
		}
		return module;
	}

	List<KernelModuleInfo> ParseModuleList(byte[] data)
	{
		int offset = 12;
		List<KernelModuleInfo> result = new List<KernelModuleInfo>();
		// Reads records until the offset reaches the buffer end, so the block must end on a record
		// boundary; a truncated trailing record makes BitConverter throw.
		while (offset < data.Length)
		{
			KernelModuleInfo module = ReadModule(data, ref offset, _PointerSize);
			result.Add(module);
		}
		return result;
	}

	/// <summary>
	/// Reads 4 or 8 bytes in BitConverter's host byte order, widens 32-bit pointers to ulong, and
	/// advances offset by the pointer size.
	/// </summary>
	static ulong ReadPointer(byte[] data, ref int offset, int pointerSize)
	{
		ulong result;
		if (pointerSize == 4)
			result = BitConverter.ToUInt32(data, offset);
		else if (pointerSize == 8)
			result = BitConverter.ToUInt64(data, offset);
		else
			throw new Exception("Unsupported pointer size: " + pointerSize.ToString());
		offset += pointerSize;
		return result;
	}

	static uint ReadUInt32(byte[] data, ref int offset)
	{
		uint result = BitConverter.ToUInt32(data, offset);
		offset += 4;
		return result;
	}

	/// <summary>
	/// Decodes UTF-8 up to the next NUL and steps past it; if no NUL remains, the rest of the
	/// buffer is returned and offset stops at data.Length.
	/// </summary>
	static string ReadString(byte[] data, ref int offset)
	{
		int start = offset;
		while (offset < data.Length)
		{
			if (data[offset] == 0)
				break;
			offset++;
		}
		string result = Encoding.UTF8.GetString(data, start, offset - start);
		if (offset < data.Length)
			offset++;
		return result;
	}

	public bool TryResolve(IDebugSession session, KernelModuleInfo module, SectionCallbackDelegate callback, bool flag)
	{
		return false;
	}

	/// <summary>
	/// Each get builds a new ModuleEventBlock, so a breakpoint stored in one instance's Snapshot is
	/// not seen by another.
	/// </summary>
	public IWatchSource[] Sources
	{
		get
		{
			return new IWatchSource[] { new ModuleEventBlock(_EventCallbackAddress, _ModuleEventPointer, _PointerSize) };
		}
	}

	public class DebugDataBlockException : Exception
	{
		public DebugDataBlockException()
			: base("Cannot read kernel debug data block")
		{
		}
	}

	/// <summary>
	/// Name gives the callback address in GDB's "*0x..." address form, and Snapshot holds whatever
	/// breakpoint the caller assigns.
	/// </summary>
	class ModuleEventBlock : IWatchSource
	{
		readonly ulong _CallbackAddress;
		readonly ulong _EventPointer;
		readonly int _PointerSize;
		DebuggerSession.BreakpointManager.Breakpoint2 _Breakpoint;

		public ModuleEventBlock(ulong callbackAddress, ulong eventPointer, int pointerSize)
		{
			_CallbackAddress = callbackAddress;
			_EventPointer = eventPointer;
			_PointerSize = pointerSize;
		}

		public string Name
		{
			get { return string.Format("*0x{0:x}", _CallbackAddress); }
		}

		public string[] Keys
		{
			get { return new string[0]; }
		}

		/// <summary>
		/// Follows the event slot, reads a 16-byte header (signature, version, event type, total
		/// size), rereads the whole block and parses one module record from offset 16. handled is
		/// always left false.
		/// </summary>
		public ModuleHookResult Evaluate(IDebugSession session, out bool handled)
		{
			handled = false;
			ulong blockAddress;
			if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression(string.Format("*((void **)(0x{0:x}))", _EventPointer), -1, -1, true), out blockAddress) || blockAddress == 0)
				throw new Exception("Cannot find kernel module event block");

			uint error;
			byte[] block = session.ReadTrimmedMemory(blockAddress, 16, out error);
			if (block == null || block.Length < 16 || error != 0)
				throw new Exception("Cannot read kernel module event block header");
			if (BitConverter.ToUInt32(block, 0) != ModuleEventSignature)
				throw new Exception("Kernel module event block is corrupt (wrong signature)");
			int version = BitConverter.ToInt32(block, 4);
			if (version != ModuleEventVersion)
				throw new Exception("Unsupported kernel module event block version: " + version.ToString());
			int eventType = BitConverter.ToInt32(block, 8);
			int size = BitConverter.ToInt32(block, 12);
			if (size <= 0)
				throw new Exception("Invalid module list event size: " + size.ToString());

			block = session.ReadTrimmedMemory(blockAddress, size, out error);
			if (block == null || block.Length < size || error != 0)
				throw new Exception("Cannot read kernel module event block");

			int offset = 16;
			KernelModuleInfo module = ReadModule(block, ref offset, _PointerSize);
			ModuleHookResult result = new ModuleHookResult { Module = module, ModuleAddress = module.ModuleAddress };
			// The event type is compared with character codes: 'L' maps to None, 'U' to First, 'I'
			// to Second and 'T' to Third; any other value returns null.
			if (eventType == 'L')
				result.Kind = LaunchMode.None;
			else if (eventType == 'U')
				result.Kind = LaunchMode.First;
			else if (eventType == 'I')
				result.Kind = LaunchMode.Second;
			else if (eventType == 'T')
				result.Kind = LaunchMode.Third;
			else
				return null;
			return result;
		}

		public DebuggerSession.BreakpointManager.Breakpoint2 Snapshot
		{
			get { return _Breakpoint; }
			set { _Breakpoint = value; }
		}
	}
}
