using System;
using System.Linq;
using Xunit;

namespace Core.Tests.Utilities
{
    public class NumbersTests
    {
        // A clock-sync record: type 2, three unused bytes, then the time delta, the value and the
        // sequence number. The delta moves the running timestamp.
        [Fact]
        public void ClockSyncRecordsAddTheirDeltaToTheTimestampAndKeepTheirValue()
        {
            var parser = new Numbers();
            byte[] Record(int delta, uint value, uint sequence) => new byte[] { 2, 0, 0, 0 }
                .Concat(BitConverter.GetBytes(delta)).Concat(BitConverter.GetBytes(value)).Concat(BitConverter.GetBytes(sequence)).ToArray();
            byte[] data = Record(100, 7, 1).Concat(Record(50, 9, 2)).ToArray();
            parser.AppendData(data, 0, data.Length);

            var first = Assert.IsType<Numbers.ReportRecord.ClockSyncRecord>(parser.ReadRecord());
            var second = Assert.IsType<Numbers.ReportRecord.ClockSyncRecord>(parser.ReadRecord());
            Assert.Equal(new ulong[] { 100, 7, 1 }, new[] { first.Timestamp, first.Value, first.Sequence });
            Assert.Equal(new ulong[] { 150, 9, 2 }, new[] { second.Timestamp, second.Value, second.Sequence });
        }
    }
}
