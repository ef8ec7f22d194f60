using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Raised after each polling pass: the variables polled, those whose bytes changed, and the
	/// pass statistics.
	/// </summary>
	public class LiveVariablesUpdatedEventArgs : EventArgs
	{
		public readonly int Generation;
		public readonly ILiveVariable[] AllVariables;
		public readonly ILiveVariable[] ChangedVariables;
		public readonly LiveVariablesStatistics Statistics;

		public LiveVariablesUpdatedEventArgs(int generation, ILiveVariable[] allVariables, ILiveVariable[] changedVariables, LiveVariablesStatistics statistics)
		{
			Generation = generation;
			AllVariables = allVariables ?? new ILiveVariable[0];
			ChangedVariables = changedVariables ?? new ILiveVariable[0];
			Statistics = statistics;
		}
	}
}
