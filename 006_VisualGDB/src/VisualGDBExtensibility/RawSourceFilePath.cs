namespace VisualGDBExtensibility
{
	/// <summary>
	/// A source path as the debugger reports it, before it is mapped to a local file.
	/// </summary>
	public struct RawSourceFilePath
	{
		public readonly string Path;

		public RawSourceFilePath(string path)
		{
			Path = path;
		}

		public override string ToString() => Path;
	}
}
