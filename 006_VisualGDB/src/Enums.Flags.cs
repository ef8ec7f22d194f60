/*
 * Declares small enums; only AccessFlags7 and OptionFlags2 carry [Flags], so only their members
 * are meant to be combined bitwise, e.g. Read | Write gives 3.
 */
using System;

[Flags]
public enum AccessFlags7
{
	None  = 0,
	Read  = 1,
	Write = 2,
}

public enum ScanMode
{
	None  = 0,
	Quick = 1,
	Full  = 2,
	Deep  = 3,
}

public enum Priority4
{
	Lowest  = 0,
	Low     = 1,
	Normal  = 2,
	High    = 3,
	Highest = 4,
}

public enum SortOrder2
{
	Ascending  = 0,
	Descending = 1,
	Unsorted   = 2,
}

[Flags]
public enum OptionFlags2
{
	None     = 0,
	Basic    = 1,
	Extended = 2,
}

public enum BitMask : uint
{
	HighBit   = 0x80000000u,
	SecondBit = 0x40000000u,
	ThirdBit  = 0x20000000u,
	/// <summary>
	/// LowMask covers bits 0 to 27, so it overlaps none of the three high-bit members above it.
	/// </summary>
	LowMask   = 0x0FFFFFFFu,
}

internal enum Mode2
{
	Off = 0,
	On  = 1,
}
