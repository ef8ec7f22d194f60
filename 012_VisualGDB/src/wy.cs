/// <summary>
/// A command handler that can run a command for several selected items at once (for instance
/// removing them together); it reports which of the handlers it took care of.
/// </summary>
public interface wy : IItemCommandHandler
{
	void a_2(ISelectionCommandTarget target, object command, IItemCommandHandler[] handlers, out IItemCommandHandler[] processed);
}
