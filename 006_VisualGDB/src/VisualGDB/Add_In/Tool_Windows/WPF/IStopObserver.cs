using System;
using System.Collections.ObjectModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Watches where the debugged program stops and when (the chronometer): the list of stop
	/// events, the time between the last two and how times are shown.
	/// </summary>
	public interface IStopObserver
	{
		ObservableCollection<ChronometerEvent> Events { get; }
		/// <summary>
		/// Raised (possibly off the UI thread) when an event is recorded.
		/// </summary>
		event EventHandler EventsUpdated;
		/// <summary>
		/// The last event shown in the code as the place the time was measured to; null when none.
		/// </summary>
		ChronometerEvent LastEventToShow { get; }
		/// <summary>
		/// Time between the last two events, in ticks of the target; 0 before the second event.
		/// </summary>
		ulong LastMeasurementDelay { get; }
		/// <summary>
		/// Current time of the target in ticks (the simulated time on a simulator).
		/// </summary>
		ulong SimulatedTime { get; }
		bool ShowAbsoluteTime { get; set; }
		bool ShowPhysicalTime { get; set; }
		bool IsSuspended { get; set; }
		string FormatTimestampDelta(ulong delta, bool isAbsolute);
	}
}
