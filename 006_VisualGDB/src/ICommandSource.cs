/// <summary>
/// A project that is a source of commands for the IDE's menus.
/// </summary>
public interface ICommandSource
{
}
