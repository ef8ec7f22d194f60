using System.Diagnostics;

/// <summary>Measures the time since it was made.</summary>
public class StopWatch
{
	readonly Stopwatch _Watch = Stopwatch.StartNew();

	public long ElapsedMilliseconds()
	{
		return _Watch.ElapsedMilliseconds;
	}
}
