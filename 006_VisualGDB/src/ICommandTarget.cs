/// <summary>
/// A tree node or handler that takes the commands of its node. CommandKey names the command group
/// it answers for (null for a node that takes any command it knows); QueryCommandStatus returns
/// null to leave a command to other handlers.
/// </summary>
internal interface ICommandTarget
{
	object CommandKey { get; }

	void ExecuteCommand(CommandContext host, object command);

	bool? QueryCommandStatus(object command);
}
