/// <summary>
/// A command handler that answers the status queries of the commands it handles.
/// </summary>
public interface ICommandQueryHandler
{
}
