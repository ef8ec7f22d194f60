using System.Diagnostics;

/// <summary>
/// The moment of some activity, taken when the object is created; tells how long ago it was.
/// </summary>
public class ActivityTimestamp
{
	readonly Stopwatch sinceCreated = Stopwatch.StartNew();

	public double SecondsElapsed => sinceCreated.Elapsed.TotalSeconds;

	/// <summary>The milliseconds that have passed since the activity.</summary>
	public long GetElapsedMilliseconds()
	{
		return sinceCreated.ElapsedMilliseconds;
	}
}
