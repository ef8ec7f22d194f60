using System;

/// <summary>
/// What the parser found a token at an offset to be (a local variable, a field, a type...); the
/// editor colors the token by it. default(ColorizeResult) means nothing is known.
/// </summary>
[Serializable]
public struct ColorizeResult
{
	public SymbolKind Kind;
	/// <summary>The offset of the token in the parsed text.</summary>
	public int Offset;
}
