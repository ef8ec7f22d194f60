/// <summary>
/// Command handler that turns a context, a parameter and a handler array into a new handler array.
/// </summary>
public interface IItemProcessor : CommandHandlerBase
{
    void Process(CommandContext context, object parameter, CommandHandlerBase[] handlers, out CommandHandlerBase[] result);
}
