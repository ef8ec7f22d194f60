using System;

/// <summary>
/// Access flags of a symbol reference. The low 6 bits hold a kind: a SemanticReference when the
/// Semantic bit is set, a reference kind (ErrorKind) otherwise; the higher bits are flags.
/// </summary>
[Flags]
public enum SemanticFlags : int
{
	/// <summary>The low 6 bits are a semantic kind.</summary>
	Semantic = 0x40,
	/// <summary>The file is a header rather than a translation unit of its own.</summary>
	Header = 0x80,
}
