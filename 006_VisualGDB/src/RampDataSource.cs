/*
 * Generates a repeating ramp on request and stores nothing, so discarding data does nothing. Each
 * 1000-unit step in the requested range gets ten samples rising from 0 to 0.9, which fits the
 * default value range of 0 to 1.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using System.Windows.Media;

class RampDataSource : IScalarRealtimeDataSource
{
    public string EmptyMessage => null;
    public Color AccentColor => Colors.Red;
    public double MaximumValue { get { return _MaximumValue; } set { _MaximumValue = value; } }
    double _MaximumValue = 1;

    private readonly TimeBounds _Bounds = TimeBounds.MaxRange;
    public TimeBounds Bounds => _Bounds;

    public double MinimumValue { get { return _MinimumValue; } set { _MinimumValue = value; } }
    double _MinimumValue = 0;

    public Brush NormalBrush => new SolidColorBrush(Colors.Red);

    public ScalarDataDisplayStyle DisplayStyle { get; set; }
    public bool IsEnabled { get { return _IsEnabled; } set { _IsEnabled = value; } }
    bool _IsEnabled = false;

    public event EventHandler DataUpdated;
    public event PropertyChangedEventHandler PropertyChanged;

    public void DiscardCollectedData()
    {
    }

    public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong minTime, ulong maxTime)
    {
        // The start is rounded down to a multiple of 1000. Each step then adds samples at offsets
        // 0, 100 and so on up to 900, with value i/10. For time 3000 this gives 3000 with 0, 3500
        // with 0.5 and 3900 with 0.9.
        for (var time = minTime / 1000 * 1000; time < minTime + maxTime + 1000; time += 1000)
            for (int i = 0; i < 10; i++)
                yield return new ScalarRealtimeRecord() { Timestamp = time + (ulong)(i * 100), Value = (double)i / (double)10 };
    }
}
