/// <summary>
/// One quoted place in a source file: the 0-based line, the text of that line and the part of it
/// that is highlighted (a column and a length), e.g. a reference found by a search.
/// </summary>
public struct IncludeLocation
{
	public int Line;
	/// <summary>The text of the line without its line ending.</summary>
	public string LineText;
	/// <summary>The 0-based column where the highlighted part starts.</summary>
	public int Column;
	public int Length;

	/// <summary>
	/// The highlighted part of the line, or null when it does not lie within the line.
	/// </summary>
	public string GetFragment()
	{
		if (LineText == null || Column < 0 || Length < 0 || Column + Length > LineText.Length)
			return null;
		return LineText.Substring(Column, Length);
	}

	public string Text => LineText;
	/// <summary>The 0-based line, under the name inclusion points use.</summary>
	public int LineNumber => Line;
	public int Start => Column;
	public int End => Column + Length;
}
