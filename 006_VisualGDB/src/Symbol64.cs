/*
 * Holds one 64-bit symbol entry with the same IRegisterValues pairings as the 32-bit entry, but in
 * a different field order that puts the two ulongs last.
 */
using System.Windows;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class Symbol64 : IRegisterValues
{
	public uint SymbolName;

	public byte SymbolInfo;

	public byte SymbolOther;

	public ushort SectionIndex;

	/// <summary>
	/// The uint, two bytes and ushort before this fill exactly 8 bytes, so this ulong starts
	/// aligned and the entry totals 24 bytes.
	/// </summary>
	public ulong SymbolValue;

	public ulong SymbolSize;

	uint IRegisterValues.Offset
	{
		get
		{
			return SymbolName;
		}
		set
		{
			SymbolName = value;
		}
	}

	byte IRegisterValues.Width
	{
		get
		{
			return SymbolInfo;
		}
		set
		{
			SymbolInfo = value;
		}
	}

	byte IRegisterValues.Shift
	{
		get
		{
			return SymbolOther;
		}
		set
		{
			SymbolOther = value;
		}
	}

	ushort IRegisterValues.Id
	{
		get
		{
			return SectionIndex;
		}
		set
		{
			SectionIndex = value;
		}
	}

	ulong IRegisterValues.Mask
	{
		get
		{
			return SymbolValue;
		}
		set
		{
			SymbolValue = value;
		}
	}

	ulong IRegisterValues.Value
	{
		get
		{
			return SymbolSize;
		}
		set
		{
			SymbolSize = value;
		}
	}
}
