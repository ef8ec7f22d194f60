/// <summary>The commands a project tree item handles.</summary>
public interface IItemCommandHandler
{
	/// <summary>Whether the item handles the command: true (enabled), false (hidden), null when it does not know it.</summary>
	bool? QueryCommandState(object command);

	/// <summary>
	/// The context menu the item shows: a menu id (an int, or a value of a command set enum whose
	/// GUID is the menu group); null or 0 for the hierarchy's default menu of the item's kind.
	/// </summary>
	object GetContextMenu();

	/// <summary>Runs the command on the item; target is the command target of the selected items.</summary>
	void HandleCommand(ISelectionCommandTarget target, object command);
}
