using System.Collections.Generic;

/// <summary>
/// Counts how often the features of the debugger are used, in this process only: the counts
/// are kept in memory and each first use is written to the diagnostics log. Nothing is sent
/// anywhere.
/// </summary>
internal static class Telemetry
{
	static readonly Dictionary<string, int> _Counts = new Dictionary<string, int>();

	/// <summary>Counts one use of a feature.</summary>
	public static void Record(string feature)
	{
		if (string.IsNullOrEmpty(feature))
			return;
		int count;
		lock (_Counts)
		{
			_Counts.TryGetValue(feature, out count);
			_Counts[feature] = ++count;
		}
		if (count == 1)
			Diagnostics2.Log.b("First use of " + feature);
	}

	/// <summary>Counts one occurrence of an event (the same as Record).</summary>
	public static void Report(string eventName)
	{
		Record(eventName);
	}

	/// <summary>The counter of one feature: each Record counts one use of it.</summary>
	public sealed class FeatureCounter
	{
		public readonly string Feature;

		public FeatureCounter(string feature)
		{
			Feature = feature;
		}

		public void Record()
		{
			Telemetry.Record(Feature);
		}
	}

	/// <summary>How many times a feature was counted so far.</summary>
	public static int GetCount(string feature)
	{
		lock (_Counts)
			return _Counts.TryGetValue(feature, out var count) ? count : 0;
	}
}
