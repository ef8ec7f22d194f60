using System.Diagnostics;

/// <summary>
/// Marks a moment of activity; e() tells how many milliseconds have passed since.
/// </summary>
public class ActivityClock
{
	private readonly Stopwatch _Watch = Stopwatch.StartNew();

	public long e()
	{
		return _Watch.ElapsedMilliseconds;
	}
}
