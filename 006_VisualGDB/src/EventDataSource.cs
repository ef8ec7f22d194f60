/*
 * Generates event records on request instead of storing any: one record at each multiple of 1000
 * in the requested range, with the timestamp in its message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend.AdvancedAnalysis;

using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using System.Windows.Media;
using System.Collections;

class EventDataSource : IRealtimeEventSource
{
    public string EmptyMessage => null;

    private readonly TimeBounds _Bounds = TimeBounds.MaxRange;
    public TimeBounds Bounds => _Bounds;

    public event EventHandler DataUpdated;
    public event PropertyChangedEventHandler PropertyChanged;

    public void DiscardCollectedData()
    {
    }

    public IEnumerable<RealtimeEventRecord> GetRecords(ulong minTime, ulong maxTime)
    {
        // The start is rounded down to a multiple of 1000. For minTime 2500 and maxTime 1000 this
        // yields 2000, 3000 and 4000, and stops once time reaches 4500.
        for (var time = minTime / 1000 * 1000; time < minTime + maxTime + 1000; time += 1000)
            yield return new RealtimeEventRecord() { Timestamp = time, Message = "Event @" + time.ToString() };
    }
}
