/// <summary>
/// The severity of a diagnostic reported by the engine's parser.
/// </summary>
public enum DiagnosticSeverity
{
	NOTE = 1,
	WARNING = 2,
	ERROR = 3,
	/// <summary>A fatal error: the parser stopped at it.</summary>
	HINT = 4,
}
