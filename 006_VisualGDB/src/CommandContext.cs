/// <summary>
/// The window or tree item on which a command was invoked. Command handlers receive it together
/// with the command and pass it on to the handlers they delegate to.
/// </summary>
public class CommandContext
{
}
