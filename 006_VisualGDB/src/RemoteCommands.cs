/// <summary>
/// The commands that the session host runs in a terminal on a remote host (IGdbSessionHost.Configure).
/// </summary>
public static class RemoteCommands
{
	/// <summary>Text typed into the terminal as it is (a line for a program already running there).</summary>
	public class RawCommand : DeploymentProfile
	{
		public readonly string Text;

		public RawCommand(string text)
		{
			Text = text;
		}

		public override string ToString() => Text;
	}

	/// <summary>A command line run by the remote user's shell.</summary>
	public class ShellCommand : DeploymentProfile
	{
		public readonly string CommandLine;

		public ShellCommand(string commandLine)
		{
			CommandLine = commandLine;
		}

		public override string ToString() => CommandLine;
	}
}
