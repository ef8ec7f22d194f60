using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// One named line of the remote file system statistics, already formatted for display.
	/// </summary>
	public class RemoteFSServerStatisticalMetric
	{
		public readonly string Name;
		public readonly string Value;

		public RemoteFSServerStatisticalMetric(string name, string value)
		{
			Name = name;
			Value = value;
		}

		/// <summary>
		/// Shows how often an event happened and when it last did; a counter that never fired has
		/// no time to show.
		/// </summary>
		public static string FormatCountAndTime(long count, DateTime lastTime)
		{
			if (count == 0)
				return "0";
			return string.Format("{0} (last at {1:T})", count, lastTime);
		}
	}
}
