/// <summary>
/// A command handler that gives the command items of a project node.
/// </summary>
public interface ICommandItemProvider
{
}
