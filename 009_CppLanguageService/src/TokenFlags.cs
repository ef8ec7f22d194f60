using System;

/// <summary>
/// Flags of one found reference: what kind of use it is and how it is shown.
/// </summary>
[Flags]
public enum TokenFlags : uint
{
	None = 0,
	/// <summary>The referenced entity is static (a static field or property).</summary>
	Static = 0x100,
	/// <summary>The reference comes from a macro expansion.</summary>
	MacroReference = 0x200,
	/// <summary>The reference lies in code that the preprocessor excludes.</summary>
	Excluded = 0x400,
}
