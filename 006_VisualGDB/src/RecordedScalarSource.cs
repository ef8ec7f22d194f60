/*
 * Holds scalar samples added while running and serves them to a plot. AddRecord appends a sample
 * under a lock on the list, widens the running minimum and maximum, and raises DataUpdated and a
 * change of EmptyMessage. DiscardCollectedData clears all of these. GetRecords takes the same lock
 * and copies the matching samples into a new list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using VisualGDB.Backend.AdvancedAnalysis;

using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using System.Windows.Media;

class RecordedScalarSource : IScalarRealtimeDataSource
{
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
            // The bounds run from the first stored sample's timestamp to the last one's. An empty
            // list gives the default bounds.
            lock (_Records)
                if (_Records.Count > 0)
                    return new TimeBounds(_Records[0].Timestamp, _Records[_Records.Count - 1].Timestamp);
            return default(TimeBounds);
        }
    }

    public Brush NormalBrush => new SolidColorBrush(_Color) { Opacity = 0.50 };

    List<ScalarRealtimeRecord> _Records = new List<ScalarRealtimeRecord>();

    public double MinimumValue
    {
        get
        {
            // NaN in explicitMinimum means no override was set. The MaxValue sentinel means no
            // sample has arrived yet, which gives 0.
            if (!double.IsNaN(explicitMinimum))
                return this.explicitMinimum;
            return _MinimumValue != double.MaxValue ? _MinimumValue : 0;
        }
    }

    double _MinimumValue = double.MaxValue;
    public double MaximumValue
    {
        get
        {
            if (!double.IsNaN(explicitMaximum))
                return explicitMaximum;
            // With no override and no samples this falls back to 1, so an empty plot shows the
            // range 0 to 1.
            return _MaximumValue != double.MinValue ? _MaximumValue : 1;
        }
    }

    double _MaximumValue = double.MinValue;

    public ScalarDataDisplayStyle DisplayStyle
    {
        get { return _DisplayStyle; }
        set { _DisplayStyle = value; }
    }

    ScalarDataDisplayStyle _DisplayStyle = ScalarDataDisplayStyle.Bar;

    public event EventHandler DataUpdated;
    public event PropertyChangedEventHandler PropertyChanged;

    string _Title;
    Color _Color;
    public double explicitMaximum = double.NaN, explicitMinimum = double.NaN;

    public RecordedScalarSource(string title, Color col)
    {
        _Title = title;
        _Color = col;
    }

    public void AddRecord(ulong timestamp, double value, string tg)
    {
        lock (_Records)
            _Records.Add(new ScalarRealtimeRecord() { Timestamp = timestamp, Value = value, OptionalValueMessage = tg });
        _MaximumValue = Math.Max(_MaximumValue, value);
        _MinimumValue = Math.Min(_MinimumValue, value);

        DataUpdated?.Invoke(this, EventArgs.Empty);
        // EmptyMessage changes from the title to null once a sample exists, so listeners are told
        // to read it again.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
    }

    public void DiscardCollectedData()
    {
        lock (_Records)
            _Records.Clear();
        // Going back to the sentinels makes the next added value both the minimum and the maximum.
        _MinimumValue = Double.MaxValue;
        _MaximumValue = Double.MinValue;
        DataUpdated?.Invoke(this, EventArgs.Empty);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EmptyMessage"));
    }

    IEnumerable<ScalarRealtimeRecord> IScalarRealtimeDataSource.GetRecords(ulong minTime, ulong maxTime)
    {
        List<ScalarRealtimeRecord> result = new List<ScalarRealtimeRecord>();
        lock (_Records)
            for (int i = 0; i < _Records.Count; i++)
            {
                // A sample is kept when the next one is at or after minTime, so the last sample
                // before the window is also returned. Timestamps 0, 10, 20, 30 with minTime 15 and
                // maxTime 5 give 10, 20 and 30. The loop breaks after 30, the first kept sample
                // past 20.
                if (i + 1 >= _Records.Count || _Records[i + 1].Timestamp >= minTime)
                {
                    result.Add(_Records[i]);
                    if (_Records[i].Timestamp > minTime + maxTime)
                        break;
                }
            }
        return result;
    }
}
