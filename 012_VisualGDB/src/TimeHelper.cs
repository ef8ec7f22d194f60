using System;

/// <summary>Time checks of the package's caches.</summary>
internal static class TimeHelper
{
	/// <summary>True when more than the given number of milliseconds passed since the time (always for a time never set).</summary>
	public static bool HasElapsed(DateTime since, int milliseconds)
	{
		if (since == default(DateTime))
			return true;
		return (DateTime.Now - since).TotalMilliseconds > milliseconds;
	}
}
