/// <summary>
/// A command handler that can run a command for several selected items at once (for instance
/// removing them together); it reports which of the handlers it took care of.
/// </summary>
public interface IGroupCommandHandler : IItemCommandHandler
{
	void Process(ISelectionCommandTarget target, object command, IItemCommandHandler[] handlers, out IItemCommandHandler[] processed);
}
