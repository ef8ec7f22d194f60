/// <summary>
/// A span of text by line and column, as the language service passes it around (the counterpart
/// of the editor's TextSpan). StartCol/StartColumn and EndCol/EndColumn are the same values as
/// StartIndex and EndIndex.
/// </summary>
public class CommentSpanState
{
	public int StartLine;
	public int StartIndex;
	public int EndLine;
	public int EndIndex;

	public int StartCol
	{
		get { return StartIndex; }
		set { StartIndex = value; }
	}

	public int EndCol
	{
		get { return EndIndex; }
		set { EndIndex = value; }
	}

	public int StartColumn
	{
		get { return StartIndex; }
		set { StartIndex = value; }
	}

	public int EndColumn
	{
		get { return EndIndex; }
		set { EndIndex = value; }
	}

	public bool IsEmpty => StartLine == EndLine && StartIndex == EndIndex;

	public override string ToString()
	{
		return string.Format("{0}:{1}-{2}:{3}", StartLine, StartIndex, EndLine, EndIndex);
	}
}
