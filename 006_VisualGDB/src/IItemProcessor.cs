/// <summary>
/// Returns the processed handler list through result instead of changing the array it was given.
/// </summary>
public interface IItemProcessor : CommandHandler
{
    void Process(CommandContext context, object parameter, CommandHandler[] handlers, out CommandHandler[] result);
}
