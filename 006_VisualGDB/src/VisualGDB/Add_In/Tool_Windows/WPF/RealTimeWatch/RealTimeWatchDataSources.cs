/*
 * Three in-memory stores for real-time watch data: scalar samples, occupancy intervals, and point
 * events. Each store appends records to a list and locks on that same list. It reports the first
 * and last stored timestamps as its time range and hands a viewer a snapshot of one time window
 * through GetRecords. After appends and after DiscardCollectedData it raises DataUpdated and a
 * PropertyChanged for "EmptyMessage". Reading the range from the first and last entries, and
 * stopping a window scan at the first record past its end, is only correct when records arrive in
 * nondecreasing time order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    /// <summary>
    /// Stores scalar samples and tracks the running minimum and maximum, which serve as the graph's
    /// vertical bounds unless fixed bounds are set.
    /// </summary>
    class DynamicScalarDataSource : IScalarRealtimeDataSource
    {
        private string _EmptyMessage;
        private System.Windows.Media.Color _Color;
        /// <summary>
        /// The list is also the lock object, and every read or write of it in this class takes that
        /// lock.
        /// </summary>
        private List<ScalarRealtimeRecord> _Data = new List<ScalarRealtimeRecord>();

        public bool ShowAsBarDiagram { get; set; } = true;

        public DynamicScalarDataSource(string emptyMessage, System.Windows.Media.Color color)
        {
            _EmptyMessage = emptyMessage;
            _Color = color;
        }

        public string EmptyMessage
        {
            get
            {
                // Returns null as soon as any sample exists, so the placeholder text disappears;
                // the configured message is returned only while the list is empty.
                lock (_Data)
                    if (_Data.Count > 0)
                        return null;
                return _EmptyMessage;
            }
        }

        public ulong MaxTime
        {
            get
            {
                // The last appended sample's timestamp, or 0 when there are no samples.
                lock(_Data)
                    if (_Data.Count > 0)
                        return _Data[_Data.Count - 1].Timestamp;
                return 0;
            }
        }

        public System.Windows.Media.Brush NormalBrush
        {
            get
            {
                // A new half-transparent brush of the constructor's color is built on every
                // access.
                return new System.Windows.Media.SolidColorBrush(_Color) { Opacity = 0.5 };
            }
        }

        public ulong MinTime
        {
            get
            {
                lock (_Data)
                    if (_Data.Count > 0)
                        return _Data[0].Timestamp;
                return 0;
            }
        }

        /// <summary>
        /// MaxValue and MinValue are sentinels meaning "no sample yet"; because AppendData applies
        /// Math.Min and Math.Max, the first sample replaces both.
        /// </summary>
        private double _DynamicMinimumValue = Double.MaxValue;

        private double _DynamicMaximumValue = Double.MinValue;

        /// <summary>
        /// NaN means unset; any other value overrides the running bound of the same side.
        /// </summary>
        public double FixedMaximumValue = Double.NaN;
        public double FixedMinimumValue = Double.NaN;

        /// <summary>
        /// Precedence is fixed bound, then running minimum, then 0. Example: fixed NaN and samples
        /// 3 and -2 give -2; with no samples the result is 0.
        /// </summary>
        public double MinimumValue
        {
            get
            {
                if (!Double.IsNaN(FixedMinimumValue))
                    return FixedMinimumValue;
                if (_DynamicMinimumValue != Double.MaxValue)
                    return _DynamicMinimumValue;
                return 0;
            }
        }

        /// <summary>
        /// Same precedence as MinimumValue, but the fallback is 1, so an empty source with no fixed
        /// bounds reports the range 0..1.
        /// </summary>
        public double MaximumValue
        {
            get
            {
                if (!Double.IsNaN(FixedMaximumValue))
                    return FixedMaximumValue;
                if (_DynamicMaximumValue != Double.MinValue)
                    return _DynamicMaximumValue;
                return 1;
            }
        }

        /// <summary>
        /// Adds the sample under the lock, widens the running range, then notifies listeners of
        /// both data and EmptyMessage on every call, not only the first.
        /// </summary>
        public void AppendData(ulong timestamp, double value, string message)
        {
            lock (_Data)
                _Data.Add(new ScalarRealtimeRecord()
                {
                    Timestamp = timestamp,
                    Value = value,
                    OptionalValueMessage = message
                });

            _DynamicMaximumValue = Math.Max(_DynamicMaximumValue, value);
            _DynamicMinimumValue = Math.Min(_DynamicMinimumValue, value);
            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
        }


        public void DiscardCollectedData()
        {
            lock (_Data)
                _Data.Clear();

            // Restoring the sentinels makes MinimumValue and MaximumValue fall back to 0 and 1
            // until new samples arrive.
            _DynamicMinimumValue = Double.MaxValue;
            _DynamicMaximumValue = Double.MinValue;

            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
        }

        public event EventHandler DataUpdated;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns the window plus one neighbouring sample on each side, so lines can be drawn
        /// across the window edges. Example: timestamps 10,20,30,40,50 with start 25 and size 10
        /// yield 20 (its successor 30 is at or after start), then 30, then 40, where the scan stops
        /// because 40 &gt; 35.
        /// </summary>
        IEnumerable<ScalarRealtimeRecord> IScalarRealtimeDataSource.GetRecords(ulong start, ulong size)
        {
            List<ScalarRealtimeRecord> ret = new List<ScalarRealtimeRecord>();
            lock (_Data)
                for (int i = 0; i < _Data.Count; i++)
                {
                    // The last sample always passes through the first test, which also keeps i + 1
                    // inside the list.
                    if (i >= _Data.Count - 1 || _Data[i + 1].Timestamp >= start)
                    {
                        ret.Add(_Data[i]);
                        if (_Data[i].Timestamp > start + size)
                            break;
                    }
                }

            // The result is a fresh list, so the caller enumerates it without holding the lock.
            return ret;
        }
    }

    /// <summary>
    /// Stores time intervals and acts as both the provider and its single data source.
    /// </summary>
    class DynamicOccupancyDataProvider : IRealtimeDataProvider, IDisposable, IResourceOccupancyDataSource
    {
        public event EventHandler Disposed;
        private List<ResourceOccupancyRecord> _Data = new List<ResourceOccupancyRecord>();

        /// <summary>
        /// Protected so derived classes can change it; the brushes below are rebuilt from it on
        /// each access.
        /// </summary>
        protected System.Windows.Media.Color BaseColor = System.Windows.Media.Colors.Brown;

        public string MessageWhenEmpty = "No calls were recorded for this function yet";
        public string DataSourceName;

        public DynamicOccupancyDataProvider(string expression)
        {
            OriginalExpression = expression;
        }

        /// <summary>
        /// Start of the first interval, or 0 when empty.
        /// </summary>
        public ulong MinTime
        {
            get
            {
                lock (_Data)
                    if (_Data.Count == 0)
                        return 0;
                    else
                        return _Data[0].Start;
            }
        }

        public System.Windows.Media.Brush NormalBrush
        {
            get
            {
                return new System.Windows.Media.SolidColorBrush(BaseColor) { Opacity = 0.75 };
            }
        }

        public System.Windows.Media.Brush MergedBrush
        {
            get
            {
                return new System.Windows.Media.SolidColorBrush(BaseColor) { Opacity = 0.5 };
            }
        }

        public System.Windows.Media.Brush TextBrush
        {
            get {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            }
        }

        /// <summary>
        /// End (Start + Length) of the last appended interval, or 0 when empty.
        /// </summary>
        public ulong MaxTime
        {
            get
            {
                lock (_Data)
                    if (_Data.Count == 0)
                        return 0;
                    else
                        return _Data[_Data.Count - 1].End;
            }
        }

        public string OriginalExpression { get; private set; }
        /// <summary>
        /// The provider exposes itself as its only data source, which matches the fixed index of 0
        /// below.
        /// </summary>
        public IRealTimeWatchDataSource SelectedDataSource
        {
            get { return this; }
        }

        /// <summary>
        /// Always 0; assignments are ignored because there is only one source.
        /// </summary>
        public int SelectedSourceIndex
        {
            get { return 0; }
            set { }
        }

        /// <summary>
        /// One entry named by DataSourceName; a new array is built on each call.
        /// </summary>
        public RealtimeDataSourceType[] SupportedSources
        {
            get { return new RealtimeDataSourceType[] { new RealtimeDataSourceType() { Name = DataSourceName } }; }
        }

        public string EmptyMessage
        {
            get
            {
                lock (_Data)
                    if (_Data.Count == 0)
                        return MessageWhenEmpty;

                return null;
            }
        }

        public event EventHandler PausedChanged;

        bool _Paused;
        /// <summary>
        /// The setter raises PausedChanged even when the value does not change.
        /// </summary>
        public virtual bool Paused
        {
            get
            {
                return _Paused;
            }
            set
            {
                _Paused = value;
                if (PausedChanged != null)
                    PausedChanged(this, EventArgs.Empty);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler DataUpdated;

        /// <summary>
        /// Only raises Disposed; collected data stays in the list.
        /// </summary>
        public virtual void Dispose()
        {
            if (Disposed != null)
                Disposed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Skips intervals that end before start and takes those that begin before start + size.
        /// Example: [0,10), [10,20), [30,40) with start 15 and size 10 give only [10,20). An
        /// interval ending exactly at start is kept. ToArray copies the result while the lock is
        /// held.
        /// </summary>
        public virtual IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong size)
        {
            lock (_Data)
                return _Data.SkipWhile(r => r.End < start).TakeWhile(r => r.Start < start + size).ToArray();
        }

        /// <summary>
        /// EmptyMessage changes only on the transition from empty to non-empty, so that
        /// notification fires only for the first record; DataUpdated fires for every record.
        /// </summary>
        public void AppendRecord(ResourceOccupancyRecord rec)
        {
            bool empty;
            lock (_Data)
            {
                // The emptiness check happens inside the same lock as the add, so it reflects the
                // list state just before this record.
                empty = _Data.Count == 0;
                _Data.Add(rec);
            }

            if (empty)
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("EmptyMessage"));

            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);
        }

        /// <summary>
        /// Lets derived classes raise both notifications; unlike AppendRecord, it always signals
        /// EmptyMessage.
        /// </summary>
        protected void RaiseDataUpdatedEvent()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("EmptyMessage"));
            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);
        }

        public void DiscardCollectedData()
        {
            lock (_Data)
                _Data.Clear();

            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("EmptyMessage"));
            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Stores timestamped messages without values, so it has no vertical range.
    /// </summary>
    class DynamicEventDataSource : IRealtimeEventSource
    {
        private string _EmptyMessage;

        private List<RealtimeEventRecord> _Data = new List<RealtimeEventRecord>();

        public DynamicEventDataSource(string emptyMessage)
        {
            _EmptyMessage = emptyMessage;
        }

        public string EmptyMessage
        {
            get
            {
                lock (_Data)
                    if (_Data.Count > 0)
                        return null;
                return _EmptyMessage;
            }
        }

        public ulong MaxTime
        {
            get
            {
                lock (_Data)
                    if (_Data.Count > 0)
                        return _Data[_Data.Count - 1].Timestamp;
                return 0;
            }
        }

        public ulong MinTime
        {
            get
            {
                lock (_Data)
                    if (_Data.Count > 0)
                        return _Data[0].Timestamp;
                return 0;
            }
        }

        public void AppendData(ulong timestamp, string message)
        {
            lock (_Data)
                _Data.Add(new RealtimeEventRecord()
                {
                    Timestamp = timestamp,
                    Message = message
                });

            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
        }

        public void DiscardCollectedData()
        {
            lock (_Data)
                _Data.Clear();

            if (DataUpdated != null)
                DataUpdated(this, EventArgs.Empty);

            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
        }

        /// <summary>
        /// Both ends are inclusive and nothing outside the window is returned. Example: events at
        /// 5, 10 and 15 with start 10 and size 5 give 10 and 15.
        /// </summary>
        public IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size)
        {
            lock(_Data)            
                return _Data.SkipWhile(r => r.Timestamp < start).TakeWhile(r => r.Timestamp <= start + size).ToArray();
        }

        public event EventHandler DataUpdated;
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
