/// <summary>The kinds of CodeJumps searches a symbol can have (one plane each).</summary>
public enum JumpKind
{
	/// <summary>Calls made by a function and calls made to it.</summary>
	CrossReference,
	/// <summary>Methods a method overrides and methods overriding it.</summary>
	Reimplementations,
	/// <summary>Base classes and derived classes.</summary>
	BaseClass,
	/// <summary>Places where data is read or written.</summary>
	DataUse,
	/// <summary>Functions assigned to a function pointer, or pointers a function is assigned to.</summary>
	Implementations,
	/// <summary>Variables of a type (or of an enumeration).</summary>
	DataInstances,
	/// <summary>Places naming a type.</summary>
	TypeReferences,
	/// <summary>Places allocating or deleting objects.</summary>
	Allocators,
}
