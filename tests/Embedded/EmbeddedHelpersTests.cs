/*
 * Checks three small helpers: KConfigValueCollection.ParseLine for sdkconfig lines, ReportWriter
 * as a readable stream of test-report packets, and SizeFormatter.UnquoteAndSplitCommandLine.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.TestEngine.TestReportingProtocolReader;
using Xunit;

namespace Core.Tests.Embedded
{
    public class EmbeddedHelpersTests
    {


        [Fact]
        public void SdkconfigLinesGiveNameAndRawValue()
        {
            // The CONFIG_ prefix is removed and the value is kept raw, quotes included. A "#
            // CONFIG_X is not set" line reads as X=n, and any other comment gives a pair whose Key
            // is null.
            Assert.Equal(new KeyValuePair<string, string>("PARTITION_TABLE_FILENAME", "\"partitions.csv\""), KConfigValueCollection.ParseLine("CONFIG_PARTITION_TABLE_FILENAME=\"partitions.csv\""));
            Assert.Equal(new KeyValuePair<string, string>("APP_ROLLBACK", "n"), KConfigValueCollection.ParseLine("# CONFIG_APP_ROLLBACK is not set"));
            Assert.Null(KConfigValueCollection.ParseLine("# Espressif IoT Development Framework").Key);
        }


        [Fact]
        public void ReportWriterStreamsTheFramedPacketsUntilDisposed()
        {
            // Packets posted before Dispose are read back as the concatenation of their Synthesize
            // bytes. The 3-byte buffer makes reads split packets, and Read returns 0 once
            // everything posted has been drained.
            var writer = new ReportWriter();
            var start = new TestStartingPacket { TestName = "t1" };
            var end = new TestEndedPacket();
            writer.Post(start);
            writer.Post(end);
            writer.Dispose();

            var read = new MemoryStream();
            var buffer = new byte[3];
            int done;
            while ((done = writer.Read(buffer, 0, buffer.Length)) > 0)
                read.Write(buffer, 0, done);
            Assert.Equal(start.Synthesize().Concat(end.Synthesize()).ToArray(), read.ToArray());
            writer.VerifyTestExecutionEnd();
        }

        [Fact]
        public void CommandLineSplitsIntoProgramAndArguments()
        {
            // The quotes around the program path are removed, while the arguments stay exactly as
            // written, inner quotes included.
            var split = SizeFormatter.UnquoteAndSplitCommandLine("\"C:/tools/avrdude.exe\" -C \"a b.conf\" -v");
            Assert.Equal("C:/tools/avrdude.exe", split.Program);
            Assert.Equal("-C \"a b.conf\" -v", split.Arguments);
        }
    }
}
