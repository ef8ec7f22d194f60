/// <summary>
/// Semantic kind of a symbol reference, as the code engine reports it in the low 6 bits of its
/// access flags (see SemanticFlags.Semantic) or in SymbolReference.SemanticKind. The values are
/// the engine's own numbers; only the ones this code tests are named.
/// </summary>
public enum SemanticReference : byte
{
	/// <summary>The file is compiled as a translation unit.</summary>
	Source = 1,
}
