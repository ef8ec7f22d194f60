using System;

/// <summary>
/// What a disassembler is asked to cover: the code around an address, or the whole module.
/// </summary>
[Flags]
public enum DisassemblyFlags
{
	None = 0,
	WholeModule = 1,
}
