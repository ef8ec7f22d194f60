using System.Diagnostics;

/// <summary>Measures the time since it was made, for giving up a wait after a while.</summary>
public class ElapsedTimer
{
	readonly Stopwatch _Watch = Stopwatch.StartNew();

	public long ElapsedMilliseconds()
	{
		return _Watch.ElapsedMilliseconds;
	}
}
