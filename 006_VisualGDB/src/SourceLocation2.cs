/// <summary>
/// A source file and 1-based line that debug information gives for an address or symbol.
/// </summary>
public struct SourceLocation2
{
	public string FilePath;
	public int Line;

	public SourceLocation2(string filePath, int line)
	{
		FilePath = filePath;
		Line = line;
	}

	public string FileName => FilePath;

	/// <summary>
	/// False for the default value and for locations without a file or a positive line.
	/// </summary>
	public bool IsValid => !string.IsNullOrEmpty(FilePath) && Line > 0;

	public override string ToString() => FilePath + ":" + Line;
}
