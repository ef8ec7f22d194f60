using System.Threading;

/// <summary>
/// A command in progress on the debugger's input, for the input a multi-line command asks for.
/// </summary>
public interface IOutputChannel
{
	string[] OutputLines { get; }

	EventWaitHandle CompletionHandle { get; }

	bool WaitFor(int timeout);

	void WriteCommand(string command);

	void Cancel();
}
