/// <summary>
/// A span from Start to End with an Offset; Length is End minus Start.
/// </summary>
public struct TextRange2
{
	public int Start;

	public int End;

	public int Offset;

	public int Length
	{
		get
		{
			return this.End - this.Start;
		}
	}
}
