/*
 * Synthetic sources that compute records on demand instead of storing them: a sine wave and a
 * regular event stream. Both report a time range up to ulong.MaxValue and never raise their
 * events. GetRecords is a lazy iterator that starts at the multiple of 1000 at or below start and
 * continues until 1000 past the window's end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
    class DummySineSource : IScalarRealtimeDataSource
    {
        public string EmptyMessage { get { return null; } }
        public event EventHandler DataUpdated;
        public event PropertyChangedEventHandler PropertyChanged;
#pragma warning disable 0067
        public void DiscardCollectedData() { }

        public ulong MinTime { get; set; }

        public ulong MaxTime { get; set; } = ulong.MaxValue;
#pragma warning restore 0067

        public IEnumerable<ScalarRealtimeRecord> GetRecords(ulong start, ulong size)
        {
            // Example: start 2500 and size 1000 produce timestamps 2000 through 4400 in steps of
            // 100, each with value sin(ts / 1000).
            ulong ts = (start / 1000) * 1000;
            while (ts < start + size + 1000)
            {
                yield return new ScalarRealtimeRecord() { Timestamp = ts, Value = Math.Sin(ts / 1000.0) };
                ts += 100;
            }
        }

        public System.Windows.Media.Color GraphColor
        {
            get {
                return System.Windows.Media.Colors.Red;
            }
        }

        public double MinimumValue { get; set; } = -1.0;

        public double MaximumValue { get; set; } = 1.0;

        public System.Windows.Media.Brush NormalBrush
        {
            get {
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }

        public bool ShowAsBarDiagram { get; set; }
        public bool ShowAsGraph { get; set; }
    }

    class DummyEventSource : IRealtimeEventSource
    {
        public string EmptyMessage { get { return null; } }

        public event EventHandler DataUpdated;
        public event PropertyChangedEventHandler PropertyChanged;


#pragma warning disable 0067
        public void DiscardCollectedData() { }
        public ulong MinTime { get; set; }
        public ulong MaxTime { get; set; } = ulong.MaxValue;

        public IEnumerable<RealtimeEventRecord> GetRecords(ulong start, ulong size)
        {
            // Example: start 2500 and size 1000 produce events at 2000, 3000 and 4000, each with a
            // message built from its timestamp.
            ulong ts = (start / 1000) * 1000;
            while (ts < start + size + 1000)
            {
                yield return new RealtimeEventRecord() { Timestamp = ts, Message = "Event @" + ts };
                ts += 1000;
            }
        }
#pragma warning restore 0067
    }
}
