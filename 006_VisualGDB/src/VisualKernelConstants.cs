using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Counts how often the product's features are used (wizards finished or cancelled, debug
/// sessions started), per feature name. The counts stay on this computer, in a file of the
/// user's local application data; nothing is sent anywhere.
/// </summary>
internal static class VisualKernelConstants
{
	static readonly object _Lock = new object();

	static string CounterFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VisualGDB", "UsageCounters.txt");

	/// <summary>
	/// Adds one to the counter of the named feature. Failing to read or write the file never
	/// stops the feature: the count is lost then.
	/// </summary>
	public static void IncrementUsageCounter(string name)
	{
		if (string.IsNullOrEmpty(name))
			return;
		lock (_Lock)
		{
			try
			{
				var counters = ReadCounters();
				counters.TryGetValue(name, out long count);
				counters[name] = count + 1;
				Directory.CreateDirectory(Path.GetDirectoryName(CounterFilePath));
				var lines = new List<string>();
				foreach (var kv in counters)
					lines.Add(kv.Key + "=" + kv.Value);
				File.WriteAllLines(CounterFilePath, lines);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// The counts recorded so far; lines that are not "name=number" are skipped.
	/// </summary>
	public static Dictionary<string, long> ReadCounters()
	{
		var result = new Dictionary<string, long>();
		if (!File.Exists(CounterFilePath))
			return result;
		foreach (var line in File.ReadAllLines(CounterFilePath))
		{
			int eq = line.IndexOf('=');
			if (eq > 0 && long.TryParse(line.Substring(eq + 1), out long value))
				result[line.Substring(0, eq)] = value;
		}
		return result;
	}
}
