using System;

/// <summary>
/// A mouse event on a chart, at the given point of the chart control (in pixels).
/// </summary>
public class ChartMouseEventArgs : EventArgs
{
	public readonly int X;
	public readonly int Y;

	public ChartMouseEventArgs(int x, int y)
	{
		X = x;
		Y = y;
	}
}
