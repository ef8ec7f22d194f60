namespace VisualTTY
{
	/// <summary>
	/// A place in a text file: line and column, both from 0. The default value is the start of
	/// the file.
	/// </summary>
	public struct TextLocation
	{
		public int Line;
		public int Column;

		public TextLocation(int line, int column)
		{
			Line = line;
			Column = column;
		}

		public override string ToString() => $"{Line + 1}:{Column + 1}";
	}
}
