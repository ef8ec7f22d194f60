/// <summary>Window size changes for SSH channels of any kind.</summary>
public static class SshChannelExtensions
{
	/// <summary>
	/// Tells the channel the size (in characters, and pixels when known) of the terminal that shows
	/// its output; channels that have no terminal keep no size.
	/// </summary>
	public static void ResizeWindow(this ISshChannel channel, int columns, int rows, int width, int height)
	{
		if (channel is SshCommandChannel command)
			command.ResizeWindow(columns, rows, width, height);
		else if (channel is SSH.Channel shell)
			shell.ResizeTerminal(columns, rows, width, height);
	}
}
