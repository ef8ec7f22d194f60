/*
 * Declares what the real-time watch GUI needs from a debugging backend. This covers parsing a
 * watch request into a data provider, raw time units, and session stop, resume and end events. It
 * also covers preferences with a ReadyToSavePreferences event, an overflow event source, an
 * overhead report, dynamic presets and a completion provider. CriticalErrorHandler, declared
 * beside it, passes the sender and an error string to CriticalErrorDetected subscribers.
 */
using System;
using System.Collections.Generic;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.Embedded.Tracing;
using ZalmeZa;
using VisualGDB.Backend.AdvancedAnalysis;
using VelmeNex.WPF.SmartTextEditors;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.RealTimeWatch
{
	interface IRealTimeWatchBackend
	{
		IRealTimeTimeUnit[] RawTimeUnits { get; }
		bool RealTimeWatchEnabled { get; }
		/// <summary>
		/// The nonStopParse flag is passed to the backend, which decides how it affects parsing;
		/// the result is a disposable provider.
		/// </summary>
		IRealtimeDataProvider ParseExpression(AdvancedWatchRequest request, bool nonStopParse);
		event EventHandler SessionStopped;
		event EventHandler SessionResumed;
		event EventHandler SessionEnded;

		IResourceOccupancyDataSource OverflowEventDataSource { get; }
		RealTimeWatchPreferences Preferences { get; set; }
		event EventHandler ReadyToSavePreferences;
		event TicksCalibratedHandler TicksCalibrated;
		event CriticalErrorHandler CriticalErrorDetected;
		event EventHandler InitCompleted;

		RawOverheadReport OverheadReport
		{
			get;
		}

		IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets { get; }
		/// <summary>
		/// Write-only: callers set the measuring period but cannot read it back.
		/// </summary>
		ulong UtilizationMeasuringPeriod { set; }
		IBasicCompletionProvider CompletionProvider { get; }
		bool StopOnOverflow { get; set; }
		event ReparseFailedWatchesHandler ReparseFailedWatches;
	}

	public delegate void CriticalErrorHandler(object sender, string error);
}
