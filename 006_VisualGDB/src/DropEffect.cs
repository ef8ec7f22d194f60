/// <summary>
/// What dropping the dragged nodes onto a project tree node would do. The short names are the ones
/// older node classes use: a and c accept the drop as a move, b and d refuse it.
/// </summary>
public enum DropEffect
{
	None = 0,
	Move = 1,
	AllItemsMatch = Move,
	NoItemsMatch = None,
	a = Move,
	b = None,
	c = Move,
	d = None,
}
