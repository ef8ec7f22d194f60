namespace VisualGDBExtensibility
{
	/// <summary>
	/// Describes a file and line number.
	/// </summary>
	public struct FileAndLine
	{
		/// <summary>
		/// Initializes a new instace of this structure.
		/// </summary>
		/// <param name="file">File name. Can be a relative path or full path.</param>
		/// <param name="line">1-baseed line number (1 selects the first line in the file).</param>
		public FileAndLine(string file, int line)
		{
			File = file;
			// Line is 1-based, so 0 does not name a valid line.
			Line = line;
		}

		/// <summary>
		/// File name. Can be a relative path or full path.
		/// </summary>
		public readonly string File;

		/// <summary>
		/// 1-baseed line number (1 selects the first line in the file).
		/// </summary>
		public readonly int Line;

		/// <summary>
		/// True when a file is named and the line is 1 or more.
		/// </summary>
		public bool IsValid => !string.IsNullOrEmpty(File) && Line > 0;
	}
}
