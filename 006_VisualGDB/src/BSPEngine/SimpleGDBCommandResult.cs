namespace BSPEngine
{
	/// <summary>
	/// What a gdb command gave: its result record as gdb printed it (e.g. "^done"), the console lines
	/// printed with it and the lines the gdb stub printed meanwhile.
	/// </summary>
	public struct SimpleGDBCommandResult
	{
		public string MainStatus;
		public string[] AdditionalOutput;
		public string[] StubOutput;
	}
}
