/// <summary>
/// Plain layout record: offset and size, a ratio, width, height, X and Y position, and a name.
/// </summary>
public struct LayoutInfo
{
    public long Offset;
    public long Size;
    public double Ratio;
    public int Width;
    public int Height;
    public int X;
    public int Y;
    public string Name;
}
