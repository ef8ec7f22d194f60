/*
 * Defines the contracts between real-time watch views and a debugging backend. The backend raises
 * session and lifecycle events, turns a watch request into a data provider, and exposes
 * preferences, overhead figures, presets and completion items. Each provider offers one or more
 * source types and exposes the selected one as a data source. Scalar, event and occupancy sources
 * share time bounds, an update event and an empty-state message, and each returns records for a
 * requested start and size. Plain structs carry the records and what is saved for each watch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public delegate void TicksCalibratedHandler(object sender, long ticksPerSecond);
	public delegate void CriticalErrorHandler(object sender, string error);

	public interface IRealTimeTimeUnit
	{
		string SelectableName { get; }
		string FormatValue(long rawValue);
	}

	public delegate void ReparseFailedWatchesHandler(object sender, bool nonStopOnly);

	interface IRealTimeWatchBackend
	{
		IRealTimeTimeUnit[] RawTimeUnits { get; }

		bool RealTimeWatchEnabled { get; }

		event EventHandler SessionStopped;
		event EventHandler SessionResumed;
		event EventHandler SessionEnded;

		event EventHandler ReadyToSavePreferences;
		event TicksCalibratedHandler TicksCalibrated;
		event CriticalErrorHandler CriticalErrorDetected;
		event EventHandler InitCompleted;
		event ReparseFailedWatchesHandler ReparseFailedWatches;

		/// <summary>
		/// Takes the request type rather than a raw string, so a request kept in SavedRealTimeWatch
		/// can be passed here again.
		/// </summary>
		IRealtimeDataProvider ParseExpression(VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch.RealtimeWatchRequest request, bool nonStopParse);

		IResourceOccupancyDataSource OverflowEventDataSource { get; }
		RealTimeWatchPreferences Preferences { get; set; }
		RawOverheadReport OverheadReport { get; }
		IEnumerable<DynamicRealTimeWatchPreset> DynamicPresets { get; }
		ulong UtilizationMeasuringPeriod { set; }
		ICompletionPopupContentProvider CompletionItems { get; }

		bool StopOnOverflow { get; set; }
	}

	public struct ScalarRealtimeRecord
	{
		public ulong Timestamp;
		public double Value;
		public string OptionalValueMessage;
	}

	public struct RealtimeEventRecord
	{
		public ulong Timestamp;
		public string Message;
	}

	/// <summary>
	/// Base of the scalar, event and resource occupancy source interfaces below, each of which adds
	/// its own GetRecords over a start and size range.
	/// </summary>
	public interface IRealTimeWatchDataSource : INotifyPropertyChanged
	{
		ulong MinTime { get; }
		ulong MaxTime { get; }

		event EventHandler DataUpdated;
		string EmptyMessage { get; }
		void DiscardCollectedData();
	}

	public interface IScalarRealtimeDataSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size);
		double MinimumValue { get; }
		double MaximumValue { get; }
		Brush NormalBrush { get; }
		bool ShowAsBarDiagram { get; }
	}

	public interface IRealtimeEventSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size);
	}

	public interface IResourceOccupancyDataSource : IRealTimeWatchDataSource, INotifyPropertyChanged
	{
		IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size);
		Brush NormalBrush { get; }
		Brush MergedBrush { get; }
		Brush TextBrush { get; }
	}

	public interface IRealtimeDataProvider : INotifyPropertyChanged, IDisposable
	{
		string OriginalExpression { get; }
		RealtimeDataSourceType[] SupportedSources { get; }
		int SelectedSourceIndex { get; set; }
		IRealTimeWatchDataSource SelectedDataSource { get; }
		bool Paused { get; set; }
		void DiscardCollectedData();
	}

	public enum WatchControlVisualState
	{
		Active,
		Inactive,
		NotInitialized
	}

	/// <summary>
	/// Pairs a watch's request with its display height and the name of its chosen data source.
	/// </summary>
	public struct SavedRealTimeWatch
	{
		public RealtimeWatchRequest Request;
		public double Height;
		public string DataSourceName;
	}
}
