using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// What one polling pass over the live variables did.
	/// </summary>
	public class LiveVariablesStatistics
	{
		public int TotalVariables;
		/// <summary>Time between the end of the previous pass and the start of this one.</summary>
		public TimeSpan WaitTime;
		public TimeSpan TotalQueryTime;
		public int TotalBytes;
		public int TotalBlocks;
		/// <summary>Set when polling was held because the target is stopped.</summary>
		public bool IsSuspended;
	}
}
