using System;

/// <summary>
/// The relation a symbol search follows from a symbol: to its definitions, references, callees,
/// base types and so on. Reverse turns a relation around (callers instead of callees, derived
/// types instead of base types).
/// </summary>
[Flags]
public enum CodeMapRelationKind
{
	None = 0,
	Definition = 1,
	Definitions = 2,
	Declarations = 3,
	DefinitionReferences = 4,
	BaseTypes = 5,
	Calls = 6,
	Overrides = 7,
	References = 8,
	MacroExpansions = 9,
	CachedRecords = 11,
	Reverse = 0x100,
	OverriddenBy = Overrides | Reverse,
}
