using System;

/// <summary>
/// Flags of one found reference: what kind of use it is and how it is shown.
/// </summary>
[Flags]
public enum TokenFlags : uint
{
	None = 0,
	/// <summary>The low four bits: how the reference uses the entity (a ModifierKind).</summary>
	UsageKindMask = 0x0F,
	/// <summary>Bits 4 to 6: what the reference does with the entity's memory (a ReferenceKind).</summary>
	ReferenceKindMask = 0x70,
	/// <summary>The reference is the entity's definition.</summary>
	Definition = 0x80,
	/// <summary>The referenced entity is static (a static field or property).</summary>
	Static = 0x100,
	/// <summary>The reference comes from a macro expansion.</summary>
	MacroReference = 0x200,
	/// <summary>The reference lies in code that the preprocessor excludes.</summary>
	Excluded = 0x400,
}
