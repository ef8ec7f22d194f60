/*
 * Holds one 32-bit section header of ten uint fields in marshalled order and exposes it through
 * BreakpointSource, widening Flags, Address, Offset, Size, Alignment and EntrySize to ulong while
 * Name, Type, Link and Info stay uint. Two properties are derived from the raw fields, and
 * ToString prints address and size.
 */
using System;
using System.Windows;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class SectionHeader32 : BreakpointSource
{
	public uint SectionName;

	public uint SectionType;

	public uint SectionFlags;

	public uint SectionAddress;

	public uint SectionOffset;

	public uint SectionSize;

	public uint SectionLink;

	public uint SectionInfo;

	public uint SectionAlignment;

	public uint SectionEntrySize;

	uint BreakpointSource.Name
	{
		get
		{
			return SectionName;
		}
		set
		{
			SectionName = value;
		}
	}

	uint BreakpointSource.Type
	{
		get
		{
			return SectionType;
		}
		set
		{
			SectionType = value;
		}
	}

	ulong BreakpointSource.Flags
	{
		get
		{
			return SectionFlags;
		}
		set
		{
			// Keeps only the low 32 bits, as the other widened setters do.
			SectionFlags = (uint)value;
		}
	}

	ulong BreakpointSource.Address
	{
		get
		{
			return SectionAddress;
		}
		set
		{
			SectionAddress = (uint)value;
		}
	}

	ulong BreakpointSource.Offset
	{
		get
		{
			return SectionOffset;
		}
		set
		{
			SectionOffset = (uint)value;
		}
	}

	ulong BreakpointSource.Size
	{
		get
		{
			return SectionSize;
		}
		set
		{
			SectionSize = (uint)value;
		}
	}

	uint BreakpointSource.Link
	{
		get
		{
			return SectionLink;
		}
		set
		{
			SectionLink = value;
		}
	}

	uint BreakpointSource.Info
	{
		get
		{
			return SectionInfo;
		}
		set
		{
			SectionInfo = value;
		}
	}

	ulong BreakpointSource.Alignment
	{
		get
		{
			return SectionAlignment;
		}
		set
		{
			SectionAlignment = (uint)value;
		}
	}

	ulong BreakpointSource.EntrySize
	{
		get
		{
			return SectionEntrySize;
		}
		set
		{
			SectionEntrySize = (uint)value;
		}
	}

	/// <summary>
	/// Bit 0x1 of the flags marks the section as writable.
	/// </summary>
	public bool IsWritable => (SectionFlags & 1u) != 0;

	/// <summary>
	/// Only type 8 yields false; every other value, including unrecognized ones, counts as having
	/// file data.
	/// </summary>
	public bool HasFileData => SectionType != 8;

	public override string ToString()
	{
		// Both values pad to eight hex digits: address 0x8048000 with size 0x1a prints as "Section
		// at 0x08048000, size=0x0000001a".
		return $"Section at 0x{SectionAddress:x8}, size=0x{SectionSize:x8}";
	}
}
