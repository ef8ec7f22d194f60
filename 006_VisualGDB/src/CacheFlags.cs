using System;

/// <summary>
/// What a symbol cache is built from: the symbol table alone, the DWARF entries of every unit, and
/// the index of call frame descriptions.
/// </summary>
[Flags]
public enum CacheFlags
{
	Basic = 1,
	DebugInfo = 2,
	FrameIndex = 4,
}
