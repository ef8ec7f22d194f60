/// <summary>
/// Where a visible line of an editor is drawn: its 0-based number, top and height.
/// </summary>
public struct LineLayout
{
    public int LineNumber;
    public double Top;
    public double Height;
}
