using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

/// <summary>
/// Stores the events a real-time watch reports (a timestamp and a message each) for the event
/// view. Bounds and GetRecords assume AddEvent is called in ascending timestamp order.
/// </summary>
class RecordedEventSource : IRealtimeEventSource
{
	readonly List<RealtimeEventRecord> _Records = new List<RealtimeEventRecord>();
	readonly string _Title;

	public event EventHandler DataUpdated;
	public event PropertyChangedEventHandler PropertyChanged;

	/// <param name="title">Shown while no event has been recorded.</param>
	public RecordedEventSource(string title)
	{
		_Title = title;
	}

	public string EmptyMessage
	{
		get
		{
			lock (_Records)
				if (_Records.Count > 0)
					return null;
			return _Title;
		}
	}

	public TimeBounds Bounds
	{
		get
		{
			lock (_Records)
				if (_Records.Count > 0)
					return new TimeBounds(_Records[0].Timestamp, _Records[_Records.Count - 1].Timestamp);
			return default(TimeBounds);
		}
	}

	public void AddEvent(ulong timestamp, string message)
	{
		lock (_Records)
			_Records.Add(new RealtimeEventRecord { Timestamp = timestamp, Message = message });
		DataUpdated?.Invoke(this, EventArgs.Empty);
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
	}

	public void DiscardCollectedData()
	{
		lock (_Records)
			_Records.Clear();
		DataUpdated?.Invoke(this, EventArgs.Empty);
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
	}

	/// <summary>
	/// The events from start to start + size (a span of time, not a count).
	/// </summary>
	public IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size)
	{
		var result = new List<RealtimeEventRecord>();
		ulong end = start + size < start ? ulong.MaxValue : start + size;
		lock (_Records)
			foreach (RealtimeEventRecord record in _Records)
				if (record.Timestamp >= start && record.Timestamp <= end)
					result.Add(record);
		return result;
	}
}
