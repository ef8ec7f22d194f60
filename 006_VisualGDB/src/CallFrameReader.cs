using System.Collections.Generic;
using System.IO;

/// <summary>
/// Reads the entries of a .debug_frame section one after another: common information entries
/// (CIEs) and the frame description entries (FDEs) that point at them.
/// </summary>
public class CallFrameReader
{
	private readonly DiagnosticSink _sink;
	private readonly ObjectFile.BinaryReadHelper _section;
	private readonly int _addressSize;
	private readonly Dictionary<long, CommonInformationEntry> _cies = new Dictionary<long, CommonInformationEntry>();

	/// <summary>
	/// addressSize is the size of an address in the compilation units; where it is 0 the file's
	/// pointer size is used. A CIE of version 4 gives its own.
	/// </summary>
	public CallFrameReader(DiagnosticSink sink, ObjectFile.BinaryReadHelper section, int addressSize, int bytesInPointer)
	{
		_sink = sink;
		_section = section;
		_section.Position = 0;
		_addressSize = addressSize != 0 ? addressSize : bytesInPointer;
	}

	public bool EndOfData => _section.EndOfStream;

	public class FrameEntry
	{
		/// <summary>
		/// Offset of the entry in the section.
		/// </summary>
		public long Offset;
		/// <summary>
		/// Bytes of code the entry describes; 0 for a CIE.
		/// </summary>
		public ulong RangeLength;
	}

	public class CommonInformationEntry : FrameEntry
	{
		public byte Version;
		public string Augmentation;
		public int AddressSize;
	}

	public class FrameDescriptionEntry : FrameEntry
	{
		public long CIEOffset;
		public ulong InitialLocation;
	}

	/// <summary>
	/// Reads the entry at the current position and moves past it; null at the end of the data.
	/// With skipCommonEntries, CIEs are passed over and the next FDE is returned.
	/// </summary>
	public FrameEntry ReadNext(bool skipCommonEntries)
	{
		while (!EndOfData)
		{
			FrameEntry entry = ReadAt(_section.Position, out long next);
			_section.Position = next;
			if (entry == null || (skipCommonEntries && entry is CommonInformationEntry))
				continue;
			return entry;
		}
		return null;
	}

	private FrameEntry ReadAt(long offset, out long next)
	{
		var r = _section;
		r.Position = offset;
		ulong length = r.ReadAddress(4);
		int offsetSize = 4;
		if (length == 0xffffffff)
		{
			offsetSize = 8;
			length = r.ReadAddress(8);
		}
		next = r.Position + (long)length;
		if (next > r.GetData().Length)
			throw new InvalidDataException(string.Format("Frame entry at 0x{0:x} runs past the end of the section", offset));
		// A zero length is padding.
		if (length == 0)
			return null;

		ulong id = r.ReadAddress(offsetSize);
		if (id == (offsetSize == 4 ? 0xffffffffUL : ulong.MaxValue))
		{
			var cie = new CommonInformationEntry { Offset = offset, Version = r.ReadByte(), AddressSize = _addressSize };
			cie.Augmentation = r.ReadString();
			if (cie.Version >= 4)
			{
				cie.AddressSize = r.ReadByte();
				r.ReadByte();
			}
			_cies[offset] = cie;
			return cie;
		}

		var fde = new FrameDescriptionEntry { Offset = offset, CIEOffset = (long)id };
		CommonInformationEntry owner = FindCIE(fde.CIEOffset);
		int addressSize = owner?.AddressSize ?? _addressSize;
		fde.InitialLocation = r.ReadAddress(addressSize);
		fde.RangeLength = r.ReadAddress(addressSize);
		return fde;
	}

	/// <summary>
	/// The CIE at the given offset, read there when it was not met yet; one that cannot be read is
	/// reported to the sink and gives null.
	/// </summary>
	private CommonInformationEntry FindCIE(long offset)
	{
		if (_cies.TryGetValue(offset, out var cie))
			return cie;
		long saved = _section.Position;
		try
		{
			return ReadAt(offset, out _) as CommonInformationEntry;
		}
		catch (System.Exception ex)
		{
			_sink?.ReportException(ex, string.Format("Failed to read CIE at 0x{0:x}", offset));
			return null;
		}
		finally
		{
			_section.Position = saved;
		}
	}
}
