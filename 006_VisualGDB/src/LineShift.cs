/// <summary>Line offset representation: number of lines relative to previous offset, and number of characters in the last line</summary>
public struct LineShift
{
	/// <summary>
	/// Columns counts characters in the last line only; it is not added to the previous column when
	/// Lines is nonzero.
	/// </summary>
	public int Columns;
	public int Lines;

	public override string ToString() =>
		string.Format("{0} lines at previous + {1}", Lines, Columns);
}
