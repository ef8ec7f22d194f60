/// <summary>
/// A point of a plotted series in data values, before it is turned into pixels.
/// </summary>
public struct SamplePoint
{
	public double X;
	public double Y;

	public SamplePoint(double x, double y)
	{
		X = x;
		Y = y;
	}

	public override string ToString() => "(" + X + ", " + Y + ")";
}
