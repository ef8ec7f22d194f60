/*
 * Exposes the time bounds of the collected data and raises DataUpdated when the data changes.
 */
using System;


namespace VisualGDB.Backend.AdvancedAnalysis
{
	public interface ITimedDataSource
	{
		TimeBounds Bounds { get; }
		event EventHandler DataUpdated;
	}
}
