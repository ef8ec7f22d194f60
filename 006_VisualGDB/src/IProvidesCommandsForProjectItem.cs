/// <summary>
/// A project item that provides the commands shown for it in the tree's context menu.
/// </summary>
public interface IProvidesCommandsForProjectItem
{
}
