/// <summary>
/// A line of a text view named by its number and text (e.g. the first line of a fold).
/// </summary>
public struct LineInfo
{
	public int Line;
	public string Text;

	public override string ToString() => $"{Line + 1}: {Text}";
}
