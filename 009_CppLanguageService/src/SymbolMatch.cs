using System;

/// <summary>
/// The engine's answer for one name asked about in the context of a translation unit: the name
/// and whether the parser knows it there (e.g. a macro the compiler flags define).
/// </summary>
[Serializable]
public struct SymbolMatch
{
	public string Name;
	public bool IsDefined;
}
