/// <summary>Simplified replacement for Point with more frendly public member names</summary>
public struct DataPoint
{
	public double X, Y;
	public int Tag;
	/// <summary>
	/// A tag of -1 means untagged, and ToString leaves the tag out in that case.
	/// </summary>
	public DataPoint(double x, double y, int tag = -1)
	{
		this.X = x;
		this.Y = y;
		this.Tag = tag;
	}
	public override string ToString()
	{
		if (Tag == -1)
			return string.Format("(X={0}, Y={1})", X, Y);
		else
			return string.Format("(X={0}, Y={1}, tag={2})", X, Y, Tag);
	}
}
