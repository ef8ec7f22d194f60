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

		/// <summary>True when the debugger gave a path (frames without debug information have none).</summary>
		public bool IsValid => !string.IsNullOrEmpty(Path);

		public override string ToString() => Path;
	}
}
