using System;

/// <summary>
/// Kinds of relations the global symbol cache records between entities, and the indexing options
/// that turn the recording of each kind off (the fl... bits).
/// </summary>
[Flags]
public enum RelationKind
{
	None = 0,
	Calls = 1,
	Overrides = 2,
	Derives = 4,
	RefersTo = 8,

	flNoSymbolDefinitions = 0x100,
	flNoSymbolReferences = 0x200,
	flNoInheritanceTree = 0x400,
	flNoOverrideTree = 0x800,
	flNoDataUses = 0x1000,
	flNoCallTree = 0x2000,
	flNoFunctionPointerAssignments = 0x4000,
	flNoTypeSourceBuffers = 0x8000,
	flNoLocalVariables = 0x10000,
	flNoTypeFields = 0x20000,
}
