/// <summary>
/// How the engine resolves the expression under a position: to the entity itself, to its
/// definition, to all its references, or only by an exact name match.
/// </summary>
public enum ExpressionMode
{
	Default,
	Definition,
	References,
	Full,
	Exact,
}
