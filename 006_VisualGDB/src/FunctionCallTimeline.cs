/*
 * Collects call records for one watched expression and serves them to a realtime timeline view.
 * AddRecord appends to a shared list while holding a lock on that list. It then raises
 * PropertyChanged for EmptyMessage when the list goes from empty to non-empty, and it raises
 * DataUpdated on every add. Bounds, EmptyMessage and GetRecords read the same list under the same
 * lock, so a writer thread and reader threads never see it half-changed. Events are subscribed
 * through lock-free compare-exchange loops, and every event is raised after any held lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using VisualGDB.Backend.AdvancedAnalysis;

public class FunctionCallTimeline : IRealtimeDataProvider, INotifyPropertyChanged, IDisposable, IResourceOccupancyDataSource, IRealTimeWatchDataSource, ITimedDataSource
{
    /// <summary>
    /// Backing delegate for Disposed, changed only through the compare-exchange loop in its
    /// accessors.
    /// </summary>
    private EventHandler DisposedEvents;
    /// <summary>
    /// Name published through SupportedSources as the only selectable source; it stays null until a
    /// caller assigns it.
    /// </summary>
    public string dataSourceName;
    private string OriginalExpressionField;
    private EventHandler PausedEvents;
    private bool PausedState;
    private PropertyChangedEventHandler PropertyChangedEvents;
    private EventHandler DataUpdatedEvents;

    public event EventHandler Disposed
    {
        // The loop builds the combined delegate from the value it read, and CompareExchange
        // installs it only if the field still holds that value. If another thread changed the
        // field in between, the loop retries with the newer value, so no subscription is lost. The
        // other three events below use the same pattern.
        add
        {
            EventHandler oldHandler = this.DisposedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.DisposedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
        remove
        {
            EventHandler oldHandler = this.DisposedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.DisposedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
    }
    /// <summary>
    /// Record list, which is also the lock object for every read and write of it in this class.
    /// </summary>
    private List<ResourceOccupancyRecord> RecordsField = new List<ResourceOccupancyRecord>();

    /// <summary>
    /// Gives the span from the first record's Start to the last record's End, which matches the
    /// data only when records are added in time order. For example, records 10..20 and 30..45 give
    /// bounds 10..45. An empty list gives a default TimeBounds.
    /// </summary>
    public TimeBounds Bounds
    {
        get
        {
            bool lockTaken = false;
            try
            {
                // Enter sets lockTaken only once the lock is held, so the finally block releases
                // only a lock that was acquired.
                Monitor.Enter(this.RecordsField, ref lockTaken);
                if (this.RecordsField.Count != 0)
                {
                    ulong start = this.RecordsField[0].Start;
                    ResourceOccupancyRecord last = this.RecordsField[this.RecordsField.Count - 1];

                    return new TimeBounds(start, last.End);
                }
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this.RecordsField);
            }
            return new TimeBounds();
        }
    }
    protected Color brushColor = Colors.Brown;

    /// <summary>
    /// Each getter creates a new brush from brushColor: 0.75 opacity for normal bars and 0.5 for
    /// merged ones.
    /// </summary>
    public Brush NormalBrush
    {
        get
        {
            return new SolidColorBrush(brushColor) { Opacity = 0.75 };
        }
    }
    public Brush MergedBrush
    {
        get
        {
            return new SolidColorBrush(brushColor) { Opacity = 0.5 };
        }
    }
    public Brush TextBrush
    {
        get
        {
            return new SolidColorBrush(Colors.White);
        }
    }
    public string OriginalExpression
    {
        get
        {
            return this.OriginalExpressionField;
        }
        private set
        {
            this.OriginalExpressionField = value;
        }
    }
    /// <summary>
    /// The object is its own and only data source, so the index is always 0 and assignments to it
    /// are ignored.
    /// </summary>
    public IRealTimeWatchDataSource SelectedDataSource
    {
        get
        {
            return this;
        }
    }
    public int SelectedSourceIndex
    {
        get
        {
            return 0;
        }
        set
        {
        }
    }
    public RealtimeDataSourceType[] SupportedSources
    {
        get
        {
            return new RealtimeDataSourceType[] {
                new RealtimeDataSourceType()
                {
                    Name = this.dataSourceName,
                }
            };
        }
    }
    public string emptyText = "No calls were recorded for this function yet";

    /// <summary>
    /// Returns emptyText while no records exist and null otherwise. AddRecord, RaiseUpdated and
    /// DiscardCollectedData raise change notifications under this property name.
    /// </summary>
    public string EmptyMessage
    {
        get
        {
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this.RecordsField, ref lockTaken);
                if (this.RecordsField.Count == 0)
                    return this.emptyText;
            }
            finally
            {
                if (lockTaken)
                    Monitor.Exit(this.RecordsField);
            }

            return null;
        }
    }

    public event EventHandler PausedChanged
    {
        add
        {
            EventHandler oldHandler = this.PausedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.PausedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
        remove
        {
            EventHandler oldHandler = this.PausedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.PausedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
    }
    /// <summary>
    /// Raises PausedChanged on every assignment, even when the value does not change. It does not
    /// stop AddRecord from storing records.
    /// </summary>
    public virtual bool Paused
    {
        get
        {
            return this.PausedState;
        }
        set
        {
            this.PausedState = value;
            if (this.PausedEvents != null)
                this.PausedEvents(this, EventArgs.Empty);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged
    {
        add
        {
            PropertyChangedEventHandler oldHandler = this.PropertyChangedEvents;
            PropertyChangedEventHandler assumed;
            do
            {
                assumed = oldHandler;
                PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Combine(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.PropertyChangedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
        remove
        {
            PropertyChangedEventHandler oldHandler = this.PropertyChangedEvents;
            PropertyChangedEventHandler assumed;
            do
            {
                assumed = oldHandler;
                PropertyChangedEventHandler newHandler = (PropertyChangedEventHandler)Delegate.Remove(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.PropertyChangedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
    }

    public event EventHandler DataUpdated
    {
        add
        {
            EventHandler oldHandler = this.DataUpdatedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Combine(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.DataUpdatedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
        remove
        {
            EventHandler oldHandler = this.DataUpdatedEvents;
            EventHandler assumed;
            do
            {
                assumed = oldHandler;
                EventHandler newHandler = (EventHandler)Delegate.Remove(assumed, value);
                oldHandler = Interlocked.CompareExchange(ref this.DataUpdatedEvents, newHandler, assumed);
            } while (oldHandler != assumed);
        }
    }

    public FunctionCallTimeline(string OriginalExpression)
    {
        this.OriginalExpression = OriginalExpression;
    }

    /// <summary>
    /// Only notifies Disposed subscribers; the records stay in the list and no handlers are
    /// detached.
    /// </summary>
    public virtual void Dispose()
    {
        if (this.DisposedEvents != null)
            this.DisposedEvents(this, EventArgs.Empty);
    }

    /// <summary>
    /// Skips leading records that end before start, then takes records while Start is below start +
    /// duration. Example with start=100 and duration=50, on records 10..20, 90..110, 140..160 and
    /// 150..170: the first is skipped, the next two are taken, and the scan stops at 150 because it
    /// is not below 150. ToArray copies the result inside the lock, so callers enumerate a snapshot
    /// after the lock is released.
    /// </summary>
    public virtual IEnumerable<ResourceOccupancyRecord> GetRecords(ulong start, ulong duration)
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(this.RecordsField, ref lockTaken);
            return this.RecordsField.SkipWhile((x) => x.End < start).TakeWhile((x) => x.Start < start + duration).ToArray();
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(this.RecordsField);
        }
    }

    public void AddRecord(ResourceOccupancyRecord record)
    {
        // Captured inside the lock, so only the add that stores the first record triggers the
        // EmptyMessage change.
        bool wasEmpty = false;

        bool lockTaken = false;
        try
        {
            Monitor.Enter(this.RecordsField, ref lockTaken);
            wasEmpty = (this.RecordsField.Count == 0);
            this.RecordsField.Add(record);
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(this.RecordsField);
        }

        // Both notifications are raised after the lock is released, so handlers do not run while
        // the list is held.
        if (wasEmpty && this.PropertyChangedEvents != null)
            this.PropertyChangedEvents(this, new PropertyChangedEventArgs("EmptyMessage"));

        if (this.DataUpdatedEvents != null)
            this.DataUpdatedEvents(this, EventArgs.Empty);
    }

    /// <summary>
    /// Lets derived classes raise both notifications unconditionally, whether or not the record
    /// count changed.
    /// </summary>
    protected void RaiseUpdated()
    {
        if (this.PropertyChangedEvents != null)
            this.PropertyChangedEvents(this, new PropertyChangedEventArgs("EmptyMessage"));

        if (this.DataUpdatedEvents != null)
            this.DataUpdatedEvents(this, EventArgs.Empty);
    }

    /// <summary>
    /// Clears every record under the lock, then notifies listeners that EmptyMessage and the data
    /// have changed, so views return to the empty text.
    /// </summary>
    public void DiscardCollectedData()
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(this.RecordsField, ref lockTaken);
            this.RecordsField.Clear();
        }
        finally
        {
            if (lockTaken)
                Monitor.Exit(this.RecordsField);
        }

        if (this.PropertyChangedEvents != null)
            this.PropertyChangedEvents(this, new PropertyChangedEventArgs("EmptyMessage"));

        if (this.DataUpdatedEvents != null)
            this.DataUpdatedEvents(this, EventArgs.Empty);
    }
}
