namespace VisualGDBExtensibility
{
	/// <summary>
	/// The result of a command run to its end: its exit code and its output and error lines, each
	/// in arrival order.
	/// </summary>
	public class CommandOutput
	{
		public int ExitCode;
		public string[] Output;
		public string[] ErrorOutput;
	}
}
