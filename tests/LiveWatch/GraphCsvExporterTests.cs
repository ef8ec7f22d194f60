/*
 * Checks the CSV export of live-watch graphs. The exporter is a non-public type reached by
 * reflection; it merges the series into one row per distinct sample time, and each cell holds that
 * series' latest value at or before that time, formatted by the series' formatter.
 */
using System;
using System.IO;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

namespace Core.Tests.LiveWatch
{
    public class GraphCsvExporterTests
    {
        /// <summary>
        /// Prints the first byte of a sample as a decimal number.
        /// </summary>
        class ByteFormatter : ILiveWatchFormatter
        {
            public string ID => "byte";
            public string FormatValue(byte[] value) => value[0].ToString();
        }

        class Series : IScalarVariableGraphData
        {
            readonly SimpleGraphValue[] _Values;
            public Series(params SimpleGraphValue[] values) { _Values = values; }
            public SimpleGraphValue[] ExportAllData() => _Values;
            public ILiveWatchFormatter Formatter { get; } = new ByteFormatter();
        }

        [Fact]
        public void RowsHoldEachSeriesLatestValueAtEverySampleTime()
        {
            // Passing true to GetType makes it throw if the type is missing, and passing true to
            // CreateInstance allows a non-public constructor.
            var type = typeof(SimpleGraphValue).Assembly.GetType("GraphCsvExporter", true);
            object exporter = Activator.CreateInstance(type, true);
            Func<string, IScalarVariableGraphData, bool> add = (name, data) => (bool)type.GetMethod("TryAddSeries").Invoke(exporter, new object[] { name, data });

            // A's samples are given out of time order (10 before 0), and the export still writes
            // rows in time order.
            Assert.True(add("A", new Series(new SimpleGraphValue(10, new byte[] { 3 }), new SimpleGraphValue(0, new byte[] { 1 }))));
            Assert.True(add("B", new Series(new SimpleGraphValue(5, new byte[] { 2 }))));
            // A series with no samples is rejected and gets no column.
            Assert.False(add("Empty", new Series()));

            string file = Path.GetTempFileName();
            try
            {
                type.GetMethod("ExportCsv").Invoke(exporter, new object[] { file, null, null });
                // Trace: at 0 A is 1 and B has no sample yet, so its cell is empty; at 5 A still
                // holds 1 and B is 2; at 10 A is 3 and B keeps 2.
                Assert.Equal(new[] { "Time,A,B", "0,1,", "5,1,2", "10,3,2" }, File.ReadAllLines(file));
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
