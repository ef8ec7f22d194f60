using System;

/// <summary>
/// What a symbol lookup at a position is for; the engine narrows or widens the candidates by it.
/// </summary>
[Flags]
public enum CodeCompletionMode
{
	None = 0,
	Default = 1,
	Definition = 2,
	References = 4,
	Navigation = 8,
	/// <summary>The lookup is for a member after '.' or '->'.</summary>
	Member = 0x10,
	/// <summary>Macro expansions are not offered as targets.</summary>
	HideMacroExpansions = 0x20,
	/// <summary>A second, looser lookup is allowed when the exact one finds nothing.</summary>
	AllowFallback = 0x40,
}
