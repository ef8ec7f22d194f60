using System;

/// <summary>2D floating point rectangle</summary>
public struct Bounds2
{
	public double MinX, MaxX, MinY, MaxY;
	public override string ToString() { return string.Format("X: {0} .. {1}; Y: {2} .. {3}", MinX, MaxX, MinY, MaxY); }
	public Bounds2(double minX, double maxX, double minY, double maxY) { MinX = minX; MaxX = maxX; MinY = minY; MaxY = maxY; }
	/// <summary>
	/// A single NaN coordinate makes the whole rectangle undefined.
	/// </summary>
	public bool IsDefined { get { return !double.IsNaN(MinX) && !double.IsNaN(MaxX) && !double.IsNaN(MinY) && !double.IsNaN(MaxY); } }
	/// <summary>Special empty value that is reverse to Undefined, to be sure it gets updated as Include() is called</summary>
	public static Bounds2 Inverted() { return new Bounds2(double.MaxValue, double.MinValue, double.MaxValue, double.MinValue); }
	/// <summary>Width of the rectangle (X difference)</summary>
	public double Width { get { return MaxX - MinX; } }
	/// <summary>Height of the rectangle (Y difference)</summary>
	public double Height { get { return MaxY - MinY; } }
	/// <summary>Expands the rectangle bounds to contain the given Point</summary>
	public void Include(double x, double y)
	{
		// Math.Min and Math.Max return NaN if either argument is NaN, so an Undefined rectangle
		// stays NaN after Include.
		MinX = Math.Min(MinX, x);
		MaxX = Math.Max(MaxX, x);
		MinY = Math.Min(MinY, y);
		MaxY = Math.Max(MaxY, y);
	}
	/// <summary>Returns the rectangle bounds containing both given rectangles</summary>
	public static Bounds2 Union(Bounds2 a, Bounds2 b)
	{
		return new Bounds2(Math.Min(a.MinX, b.MinX), Math.Max(a.MaxX, b.MaxX), Math.Min(a.MinY, b.MinY), Math.Max(a.MaxY, b.MaxY));
	}
	/// <summary>Shrink or stretch the given X value to fit the rectangle</summary>
	public double ClampX(double X)
	{ if (X < MinX) X = MinX; if (X > MaxX) X = MaxX; return X; }
	/// <summary>Shrink or stretch the given Y value to fit the rectangle</summary>
	public double ClampY(double Y)
	{ if (Y < MinY) Y = MinY; if (Y > MaxY) Y = MaxY; return Y; }
	/// <summary>Special value for all "not known"</summary>
	public static readonly Bounds2 Undefined = new Bounds2(double.NaN, double.NaN, double.NaN, double.NaN);
}
