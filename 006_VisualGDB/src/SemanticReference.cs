/// <summary>
/// Semantic kind of a symbol reference, as the code engine reports it in the low 6 bits of its
/// access flags (see SemanticFlags.Semantic) or in SymbolReference.SemanticKind. The values are
/// the engine's own numbers and are only passed through.
/// </summary>
public enum SemanticReference : byte
{
}
