/// <summary>
/// A point of a plotted series in pixel coordinates of the plot area.
/// </summary>
public struct PlotPoint
{
	public int X;
	public int Y;

	public PlotPoint(int x, int y)
	{
		X = x;
		Y = y;
	}

	public override string ToString() => "(" + X + ", " + Y + ")";
}
