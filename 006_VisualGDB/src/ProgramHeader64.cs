/// <summary>
/// Holds one 64-bit segment header and maps it onto IRegisterSet the same way the 32-bit header
/// does, so callers can read either width through the same members; the ulong fields pass through
/// without truncation.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class ProgramHeader64 : IRegisterSet
{
	public uint SegmentType;

	/// <summary>
	/// Flags sits second here, ahead of the 64-bit offset, unlike the 32-bit layout; with
	/// sequential layout this order is the byte layout, so moving it would shift every later field.
	/// </summary>
	public uint SegmentFlags;

	public ulong SegmentOffset;

	public ulong SegmentVirtualAddress;

	public ulong SegmentPhysicalAddress;

	public ulong SegmentFileSize;

	public ulong SegmentMemorySize;

	public ulong SegmentAlignment;

	uint IRegisterSet.Eax
	{
		get
		{
			return SegmentType;
		}
		set
		{
			SegmentType = value;
		}
	}

	uint IRegisterSet.Ebx
	{
		get
		{
			return SegmentFlags;
		}
		set
		{
			SegmentFlags = value;
		}
	}

	ulong IRegisterSet.Rax
	{
		get
		{
			return SegmentOffset;
		}
		set
		{
			SegmentOffset = value;
		}
	}

	ulong IRegisterSet.Rbx
	{
		get
		{
			return SegmentVirtualAddress;
		}
		set
		{
			SegmentVirtualAddress = value;
		}
	}

	ulong IRegisterSet.Rcx
	{
		get
		{
			return SegmentPhysicalAddress;
		}
		set
		{
			SegmentPhysicalAddress = value;
		}
	}

	ulong IRegisterSet.Rdx
	{
		get
		{
			return SegmentFileSize;
		}
		set
		{
			SegmentFileSize = value;
		}
	}

	ulong IRegisterSet.Rsi
	{
		get
		{
			return SegmentMemorySize;
		}
		set
		{
			SegmentMemorySize = value;
		}
	}

	ulong IRegisterSet.Rdi
	{
		get
		{
			return SegmentAlignment;
		}
		set
		{
			SegmentAlignment = value;
		}
	}

	public IRegisterSet Clone()
	{
		return (ProgramHeader64)MemberwiseClone();
	}
}
