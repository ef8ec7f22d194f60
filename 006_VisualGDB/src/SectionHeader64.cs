/*
 * Holds one 64-bit section header in marshalled order, where flags, addresses, sizes and alignment
 * are ulong and only name, type, link and info stay uint. It implements BreakpointSource with the
 * same member-to-field pairing as the 32-bit header but without truncation, so callers can treat
 * both widths alike.
 */
using Microsoft.Win32;
using System;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class SectionHeader64 : BreakpointSource
{
	public uint SectionName;

	public uint SectionType;

	public ulong SectionFlags;

	public ulong SectionAddress;

	public ulong SectionOffset;

	public ulong SectionSize;

	public uint SectionLink;

	public uint SectionInfo;

	public ulong SectionAlignment;

	public ulong SectionEntrySize;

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
			SectionFlags = value;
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
			SectionAddress = value;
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
			SectionOffset = value;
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
			SectionSize = value;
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
			SectionAlignment = value;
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
			SectionEntrySize = value;
		}
	}

	/// <summary>
	/// The literal 1 is promoted to ulong, so only bit 0x1 is tested and the upper 32 flag bits
	/// cannot affect the result.
	/// </summary>
	public bool IsWritable => (SectionFlags & 1) != 0;

	/// <summary>
	/// Same rule as the 32-bit header: only type 8 reports no file data.
	/// </summary>
	public bool HasFileData => SectionType != 8;
}
