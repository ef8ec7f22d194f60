/// <summary>
/// What a note attached to a build message tells: the template instantiation it is required
/// from, the function it occurred in, where a symbol was first declared, or other context.
/// </summary>
public enum NoteKind
{
	Context,
	RequiredFrom,
	InOperator,
	Definition,
}
