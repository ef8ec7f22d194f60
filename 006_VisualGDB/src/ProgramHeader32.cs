/// <summary>
/// Holds one 32-bit segment header whose sequential field order fixes its marshalled byte layout,
/// and exposes it through IRegisterSet: Eax and Ebx carry type and flags, and Rax through Rdi carry
/// offset, virtual and physical address, file size, memory size and alignment.
/// </summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class ProgramHeader32 : IRegisterSet
{
	public uint SegmentType;

	public uint SegmentOffset;

	public uint SegmentVirtualAddress;

	public uint SegmentPhysicalAddress;

	public uint SegmentFileSize;

	public uint SegmentMemorySize;

	public uint SegmentFlags;

	public uint SegmentAlignment;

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
			// Values above 32 bits are truncated here and in the other ulong setters: writing
			// 0x1_0000_0010 stores 0x10.
			SegmentOffset = (uint)value;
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
			SegmentVirtualAddress = (uint)value;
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
			SegmentPhysicalAddress = (uint)value;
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
			SegmentFileSize = (uint)value;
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
			SegmentMemorySize = (uint)value;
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
			SegmentAlignment = (uint)value;
		}
	}

	public IRegisterSet Clone()
	{
		// Every field is a value type, so this shallow copy is fully independent of the original.
		return (ProgramHeader32)MemberwiseClone();
	}
}
