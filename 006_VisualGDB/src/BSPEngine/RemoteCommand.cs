namespace BSPEngine
{
	/// <summary>
	/// A command run on a remote host: one shell command line, or a script of several lines.
	/// </summary>
	public abstract class RemoteCommand
	{
		public class Shell : RemoteCommand
		{
			public readonly string CommandLine;

			public Shell(string commandLine)
			{
				CommandLine = commandLine;
			}
		}

		public class Script : RemoteCommand
		{
			public readonly string Text;

			public Script(string text)
			{
				Text = text;
			}
		}
	}
}
