/// <summary>
/// What a note attached to a build message tells: the template instantiation it is required
/// from, the function it occurred in, where a symbol was first declared, or other context; or a
/// plain info, warning, error or hint.
/// </summary>
public enum NoteKind
{
	Context,
	RequiredFrom,
	InOperator,
	Definition,
	Info,
	Warning,
	Error,
	Hint,
}
