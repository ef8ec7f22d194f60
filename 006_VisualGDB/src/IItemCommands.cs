/// <summary>
/// A project item or handler that offers item commands (add, rename, remove) for the tree.
/// </summary>
public interface IItemCommands
{
}
