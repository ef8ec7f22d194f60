/// <summary>
/// Commands the session host types into the terminal of a remote host
/// (IGdbSessionHost.ShowRemoteHostTool).
/// </summary>
public static class RemoteCommands
{
	/// <summary>
	/// Text typed as it is (for example keys the user sends to the shell); nothing is appended.
	/// </summary>
	public class RawCommand : TerminalTextRequest
	{
		public RawCommand(string text)
			: base(text)
		{
		}
	}

	/// <summary>
	/// A shell command line; it is typed with a line end, so the shell runs it.
	/// </summary>
	public class ShellCommand : TerminalTextRequest
	{
		public readonly string CommandLine;

		public ShellCommand(string commandLine)
			: base(commandLine == null ? null : commandLine + "\n")
		{
			CommandLine = commandLine;
		}
	}
}
