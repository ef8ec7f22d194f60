using System;

/// <summary>
/// Which results a multi-word division computes: b asks for the quotient, c for the remainder.
/// A result not asked for comes back as null.
/// </summary>
[Flags]
public enum MergeOptions
{
	None = 0,
	/// <summary>Compute the quotient.</summary>
	b = 1,
	/// <summary>Compute the remainder.</summary>
	c = 2,
}
