/// <summary>
/// Takes CommandRequest objects through Handle and offers a Reset without arguments.
/// </summary>
public interface ICommandSink
{
	void Handle(CommandRequest command);
	void Reset();
}
