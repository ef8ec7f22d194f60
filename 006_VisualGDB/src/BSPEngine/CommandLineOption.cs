namespace BSPEngine
{
	/// <summary>
	/// An option of a tool's command line, such as "-f" followed by a file name.
	/// </summary>
	public struct CommandLineOption
	{
		public string Name;
		public CommandLineOptionType Type;
	}
}
