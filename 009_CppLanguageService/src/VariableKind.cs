using System;

/// <summary>
/// What kind of variable a declaration to be generated is.
/// </summary>
[Flags]
public enum VariableKind
{
	Local = 0,
	Member = 1,
	Static = 2,
}
