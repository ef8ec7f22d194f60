using System;
using System.Collections.ObjectModel;
using VisualGDB.Add_In.Tool_Windows.WPF;

/// <summary>
/// The chronometer of a debugging session: it is told of every stop of the program (EnterBreakMode)
/// and records the time of each as an event, so that the delay between the last two stops can be
/// shown. SimulatedTime is the target's clock now, in ticks.
/// </summary>
public interface IStopObserver
{
	void EnterBreakMode(DebuggerSession session, StopRecord stop);

	ulong SimulatedTime { get; }

	ObservableCollection<ChronometerEvent> Events { get; }

	/// <summary>
	/// The event whose source line shows the delay label; null when there is none.
	/// </summary>
	ChronometerEvent LastEventToShow { get; }

	/// <summary>
	/// The time between the last two stops, in ticks; 0 before the second stop.
	/// </summary>
	ulong LastMeasurementDelay { get; }

	bool IsSuspended { get; set; }

	bool ShowAbsoluteTime { get; set; }

	bool ShowPhysicalTime { get; set; }

	/// <summary>
	/// The delay as text, in the units the settings above choose.
	/// </summary>
	string FormatTimestampDelta(ulong delta, bool precise);

	/// <summary>
	/// The unit that turns a number of cycles into a physical time; null when the clock rate is
	/// unknown.
	/// </summary>
	VisualGDB.Backend.AdvancedAnalysis.IRealTimeTimeUnit Chronometer { get; }

	event EventHandler EventsUpdated;
}
