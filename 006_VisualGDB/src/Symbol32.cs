/*
 * Holds one 32-bit symbol entry of 16 bytes (three uints, two bytes and one ushort, with no
 * padding) and exposes it through IRegisterValues.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
internal class Symbol32 : IRegisterValues
{
	public uint SymbolName;

	public uint SymbolValue;

	public uint SymbolSize;

	public byte SymbolInfo;

	public byte SymbolOther;

	public ushort SectionIndex;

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

	/// <summary>
	/// Mask maps to SymbolValue and Value maps to SymbolSize, so code going through the interface
	/// must use these pairings; this setter truncates to 32 bits.
	/// </summary>
	ulong IRegisterValues.Mask
	{
		get
		{
			return SymbolValue;
		}
		set
		{
			SymbolValue = (uint)value;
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
			SymbolSize = (uint)value;
		}
	}
}
