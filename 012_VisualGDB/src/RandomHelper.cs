using System;

/// <summary>
/// One random number source for the debugger objects that sample how often they record usage.
/// Next is safe to call from any thread.
/// </summary>
internal static class RandomHelper
{
	/// <summary>A Random whose Next may be called from several threads.</summary>
	public sealed class SharedRandom
	{
		readonly Random _Random = new Random();

		/// <summary>A number from 0 to maxValue - 1.</summary>
		public int Next(int maxValue)
		{
			lock (_Random)
				return _Random.Next(maxValue);
		}
	}

	public static readonly SharedRandom Shared = new SharedRandom();

	/// <summary>The same source under the name the breakpoint objects use.</summary>
	public static SharedRandom Random => Shared;
}
