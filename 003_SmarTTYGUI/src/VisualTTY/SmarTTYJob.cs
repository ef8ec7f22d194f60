namespace VisualTTY
{
	/// <summary>
	/// A job file given on the command line (/job:file): the connection to open at start.
	/// </summary>
	public class SmarTTYJob
	{
		public SSHConnectionSettings Settings;
	}
}
