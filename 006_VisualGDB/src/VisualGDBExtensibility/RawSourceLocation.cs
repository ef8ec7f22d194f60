namespace VisualGDBExtensibility
{
	/// <summary>
	/// A line of a source file in the debugger's terms; default means no location.
	/// </summary>
	public struct RawSourceLocation
	{
		public readonly RawSourceFilePath File;
		public readonly int OneBasedLine;

		public RawSourceLocation(RawSourceFilePath file, int oneBasedLine)
		{
			File = file;
			OneBasedLine = oneBasedLine;
		}

		public int ZeroBasedLine => OneBasedLine - 1;

		public bool IsValid => !string.IsNullOrEmpty(File.Path) && OneBasedLine > 0;

		public override string ToString() => File.Path + ":" + OneBasedLine;
	}
}
