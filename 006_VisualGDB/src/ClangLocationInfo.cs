/// <summary>
/// What the code browser found at a position of a file: the index entries there, with the file,
/// zero-based line and column they were looked up at.
/// </summary>
public class ClangLocationInfo
{
	public readonly BrowserIndexData Data;
	public readonly string FilePath;
	public readonly int Line;
	public readonly int Column;

	public ClangLocationInfo(BrowserIndexData data, string filePath, int line, int column)
	{
		Data = data;
		FilePath = filePath;
		Line = line;
		Column = column;
	}

	public override string ToString() => FilePath + ":" + (Line + 1) + ":" + (Column + 1);
}
