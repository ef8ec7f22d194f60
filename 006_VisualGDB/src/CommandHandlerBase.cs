/// <summary>
/// Handles the commands of a tree item or a tool window. The host asks QueryCommandState whether a
/// command is offered (null leaves the decision to other handlers) and passes the command to
/// HandleCommand when it is invoked.
/// </summary>
public interface CommandHandlerBase
{
    void HandleCommand(CommandContext context, object command);

    bool? QueryCommandState(object command);
}
