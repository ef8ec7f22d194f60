/*
 * Routes timestamped report records from a debugged target to per-watch data providers keyed by a
 * target address, and also turns WPF brushes into length-prefixed compressed bytes and back.
 * CreateProvider builds a DataProvider for one watch type and registers it under its address.
 * RouteRecord finds the provider whose address equals the record's Sequence and passes the record
 * on. The provider sends it to the one data source its type created. Providers write a single byte
 * at their address to pause, resume or disable reporting, and remove themselves from the shared
 * dictionary when disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Text;
using System.IO.Compression;
using System.Security;
using System.ComponentModel;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;
using VisualGDB.Backend.AdvancedAnalysis;


internal class RealtimeWatchRegistry
{
    public enum WatchType
    {
        Unknown,
        ExecutionTime,
        ScalarGraph,
        EventStream,
    }

    /// <summary>
    /// Registering at an address that is already in use replaces the older provider in the
    /// dictionary, so records for that address go only to the newest one.
    /// </summary>
    public VisualGDB.Backend.AdvancedAnalysis.IRealtimeDataProvider CreateProvider(DebuggerSession session, string expression, uint address, WatchType type)
    {
        var p = new DataProvider(expression, type, session, address, this);
        lock (_Providers)
            _Providers[address] = p;

        return p;
    }

    /// <summary>
    /// Both the bare type name and its "struct "-prefixed form are accepted. Any other name gives
    /// Unknown, and a provider built with Unknown creates no data source.
    /// </summary>
    public WatchType ParseWatchType(string typeName)
    {
        switch(typeName)
        {
            case "RunTimeWatch":
            case "struct RunTimeWatch":
                return WatchType.ExecutionTime;
            case "ScalarRealTimeWatch":
            case "struct ScalarRealTimeWatch":
                return WatchType.ScalarGraph;
            case "EventStreamWatch":
            case "struct EventStreamWatch":
                return WatchType.EventStream;
            default:
                return WatchType.Unknown;
        }
    }

    /// <summary>
    /// The constructor creates at most one of the three source fields, chosen by type. The others
    /// stay null, and every method checks for null before using a source.
    /// </summary>
    private class DataProvider : IRealtimeDataProvider, INotifyPropertyChanged, IDisposable
    {
        private WatchType _Type;
        private DebuggerSession _GDBSession;
        private uint _Address;
        private bool _Paused;
        private readonly FunctionCallTimeline _OccupancyData;
        private readonly RecordedScalarSource _ScalarData;
        private readonly RecordedEventSource _EventData;
        private RealtimeWatchRegistry _Monitor;
        private Numbers.ReportRecord.FlaggedRecord _LastResourceTakenRecord;

        public string OriginalExpression { get; private set; }

        public DataProvider(string expression, WatchType type, DebuggerSession session, uint address, RealtimeWatchRegistry monitor)
        {
            OriginalExpression = expression;
            _Type = type;
            _GDBSession = session;
            _Address = address;
            _Monitor = monitor;

            switch (type)
            {
                case WatchType.EventStream:
                    _EventData = new RecordedEventSource("This watch has not reported any events");
                    break;
                case WatchType.ExecutionTime:
                    _OccupancyData = new FunctionCallTimeline(expression) { emptyText = "This watch has not reported any run time" };
                    break;
                case WatchType.ScalarGraph:
                    _ScalarData = new RecordedScalarSource("This watch has not reported any data", Colors.Red) { DisplayStyle = ScalarDataDisplayStyle.Graph };
                    break;
            }        
        }

        public bool Paused
        {
            get { return _Paused; }
            set 
            {
                _Paused = value;
                // Writes 0 when paused and 1 when running. The 0 is the same byte that Dispose
                // writes as its disable flag.
                _GDBSession.WriteMemory(_Address, new byte[] { value? (byte)0 : (byte)1}, 1);
            }
        }
        public IRealTimeWatchDataSource SelectedDataSource
        {
            get
            {
                // Returns whichever source the constructor created, or null for an Unknown watch.
                return _EventData ?? ((IRealTimeWatchDataSource)_OccupancyData ?? _ScalarData);
            }
        }
        /// <summary>
        /// Only one source is ever offered, so the index is always 0 and assignments are ignored.
        /// </summary>
        public int SelectedSourceIndex
        {
            get { return 0; }
            set { }
        }

        public RealtimeDataSourceType[] SupportedSources
        {
            get { return new[] { new RealtimeDataSourceType {Name = TypeLabel}}; }
        }

        private string TypeLabel
        {
            get
            {
                switch(_Type)
                {
                    case WatchType.EventStream: return "Custom events";
                    case WatchType.ExecutionTime: return "Execution time";
                    case WatchType.ScalarGraph: return "Custom graph";
                    default: return "Error";
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged; //(unused)
        public void DiscardCollectedData()
        {
            if (_EventData != null)
                _EventData.DiscardCollectedData();
            if (_OccupancyData != null)
                _OccupancyData.DiscardCollectedData();
            if (_ScalarData != null)
                _ScalarData.DiscardCollectedData();
        }

        /// <summary>
        /// Each step swallows its own exceptions, so disposal never throws, and a failed memory
        /// write does not stop the removal from the registry.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _GDBSession.WriteMemory(_Address, new byte[1], 1); //Send disable flag
            }
            catch
            {
            }

            try
            {
                lock (_Monitor._Providers)
                {
                    DataProvider p;
                    // The identity check keeps a newer provider that replaced this one at the same
                    // address registered.
                    if (_Monitor._Providers.TryGetValue(_Address, out p) && p == this)
                        _Monitor._Providers.Remove(_Address);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flagged records come in enable/disable pairs that become occupancy intervals. For
        /// example, enabled at 100 and then disabled at 130 adds Start 100, Length 30. A disable
        /// with no stored enable adds nothing. A second enable before a disable overwrites the
        /// first start.
        /// </summary>
        public void HandleRecord(Numbers.ReportRecord.TimestampedRecord rec)
        {
            var flagged = rec as Numbers.ReportRecord.FlaggedRecord;
            if (flagged != null)
            {
                if (flagged.IsEnabled)
                    _LastResourceTakenRecord = flagged;
                else
                {
                    if (_LastResourceTakenRecord != null)
                    {
                        if (_OccupancyData != null)
                        {
                            _OccupancyData.AddRecord(new ResourceOccupancyRecord {Start = _LastResourceTakenRecord.Timestamp, Length = flagged.Timestamp - _LastResourceTakenRecord.Timestamp});
                        }
                    }
                    _LastResourceTakenRecord = null;
                }

                return;
            }

            // Numeric records reach only a scalar-graph watch; for other watch types they are
            // dropped.
            var numeric = rec as Numbers.ReportRecord.NumericRecord;
            if (numeric != null)
            {
                if (_ScalarData != null)
                    _ScalarData.AddRecord(numeric.Timestamp, numeric.NumericValue2, numeric.TextValue);
                return;
            }

            // String records are shown only by an event-stream watch.
            var custom = rec as Numbers.ReportRecord.StringRecord;
            if (custom != null)
            {
                if (_EventData != null)
                    _EventData.AddEvent(custom.Timestamp, custom.Text);
            }
        }
    }

    /// <summary>
    /// Maps each watch address to its provider. It is also the lock object for CreateProvider,
    /// RouteRecord and Dispose.
    /// </summary>
    private Dictionary<uint, DataProvider> _Providers = new Dictionary<uint, DataProvider>();

    public void RouteRecord(Numbers.ReportRecord.TimestampedRecord record)
    {
        DataProvider p;
        lock(_Providers)
        {
            if (!_Providers.TryGetValue(record.Sequence, out p))
                return;
        }

        // Handling runs outside the lock, so a provider that is being disposed at the same moment
        // can still receive this one record.
        p.HandleRecord(record);
    }
}

internal static class BrushSerialization
{

    /// <summary>
    /// Writes the whole array in one call.
    /// </summary>
    public static void WriteBytes(this FileStream stream, byte[] data)
    {
        stream.Write(data, 0, data.Length);
    }

    /// <summary>
    /// Layout is a 4-byte length from BitConverter followed by gzip-compressed UTF-8 XAML. A null
    /// brush becomes four zero bytes, which FromBytes reads as length 0 and turns back into null.
    /// </summary>
    public static byte[] ToBytes(this Brush brush)
    {
        if (brush == null)
            return new byte[4];

        var x = Encoding.UTF8.GetBytes(XamlWriter.Save(brush));
        using (var s = new MemoryStream())
        {
            // leaveOpen is true so that s can still be read after the gzip stream is disposed.
            // Disposing it writes the final compressed block before ToArray is called.
            using (var gs = new GZipStream(s, CompressionMode.Compress, true))
            {
                gs.Write(x, 0, x.Length);
                gs.Flush();
            }

            var data = s.ToArray();
            return BitConverter.GetBytes(data.Length).Concat(data).ToArray();
        }
    }

    public static Brush FromBytes(byte[] buffer, ref int position)
    {
        // The position moves past the prefix and then past the payload before decompression. For
        // example, starting at 10 with length 20, the stream covers bytes 14 to 33 and position
        // ends at 34, even if loading later fails.
        var len = BitConverter.ToInt32(buffer, position);
        position += 4;

        if (len == 0)
            return null;

        using (var s = new MemoryStream(buffer, position, len, false))
        {
            position += len;

            using (var gs = new GZipStream(s, CompressionMode.Decompress))
            {
                return (Brush)XamlReader.Load(gs);
            }
        }
    }

    /// <summary>
    /// A single Read that returns fewer bytes than requested throws, with no retry for partial
    /// reads.
    /// </summary>
    public static byte[] ReadBytes(this FileStream stream, int count)
    {
        var data = new byte[count];

        if (stream.Read(data, 0, count) != count)
            throw new Exception("Failed to read file stream");

        return data;
    }
}
