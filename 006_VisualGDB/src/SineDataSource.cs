/*
 * Generates a sine wave on request and stores nothing, so discarding data does nothing. It gives a
 * sample every 100 time units across the requested range with value sin(time/1000), inside the
 * default range of -1 to 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using System.Windows.Media;

class SineDataSource : IScalarRealtimeDataSource
{
    public string EmptyMessage => null;
    public Color AccentColor => Colors.Red;
    public double MaximumValue { get { return _MaximumValue; } set { _MaximumValue = value; } }
    double _MaximumValue = 1;

    private readonly TimeBounds _Bounds = TimeBounds.MaxRange;
    public TimeBounds Bounds => _Bounds;

    public double MinimumValue
    {
        get { return _MinimumValue; }
        set { _MinimumValue = value; }
    }
    double _MinimumValue = -1;

    public Brush NormalBrush => new SolidColorBrush(Colors.Red);

    public ScalarDataDisplayStyle DisplayStyle { get; set; }
    public bool IsEnabled { get; set; } = false;

    public event EventHandler DataUpdated;
    public event PropertyChangedEventHandler PropertyChanged;

    public void DiscardCollectedData()
    {
    }

    public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong minTime, ulong maxTime)
    {
        // The start is rounded down to a multiple of 1000 while the step is 100. For minTime 1250
        // the first samples are 1000, 1100 and 1200, with values sin(1.0), sin(1.1) and sin(1.2).
        for (var time = minTime / 1000 * 1000; time < minTime + maxTime + 1000; time += 100)
            yield return new ScalarRealtimeRecord() { Timestamp = time, Value = Math.Sin((double)time / 1000d) };
    }
}
