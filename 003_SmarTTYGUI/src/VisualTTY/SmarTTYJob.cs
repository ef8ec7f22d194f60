namespace VisualTTY
{
	/// <summary>
	/// A job file given on the command line (/job:file): the connection to open at start, and the
	/// command to run in its first terminal (echoed there when EchoInitialCommand is set).
	/// </summary>
	public class SmarTTYJob
	{
		public SSHConnectionSettings Settings;
		public string Command;
		public bool EchoInitialCommand;
	}
}
