namespace BSPEngine
{
	/// <summary>
	/// The GDB commands for a register that has no address: the query command, the regex that takes
	/// the value from its reply, and the format of the command that sets it.
	/// </summary>
	public class HardwareRegisterExtension
	{
		public string QueryCommand;
		public string QueryRegex;
		public string SetFormat;
	}
}
