/// <summary>
/// One block of consecutive lines (e.g. a comment block) in a list of blocks stored relative to
/// each other: Gap lines after the end of the previous block (or after line 0 for the first), the
/// block spans Length lines.
/// </summary>
public struct LineSpan
{
	public int Gap;
	public int Length;

	public LineSpan(int gap, int length)
	{
		Gap = gap;
		Length = length;
	}

	// Short names under which some callers reach the members above.
	public int a { get { return Gap; } set { Gap = value; } }
	public int b { get { return Length; } set { Length = value; } }
}
