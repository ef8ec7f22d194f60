/*
 * Checks that MiResultParser splits a result record into its kind character, its class name and
 * its results. Values are reached by dotted paths into tuples, as numbers, text or 0x-prefixed hex
 * addresses. List items are read by path, and a path that goes below a plain value gives null.
 */
using Xunit;

namespace Core.Tests.GDBController
{
    public class MiResultParserTests
    {
        [Fact]
        public void BreakpointResultIsReadByDottedPaths()
        {
            var record = new MiResultParser().ParseRecord("^done,bkpt={number=\"1\",type=\"breakpoint\",addr=\"0x0000000000401136\",original-location=\"main.c:5\"},thread-groups=[\"i1\"]", false, false);

            Assert.Equal('^', record.Kind);
            Assert.Equal("done", record.Payload);
            Assert.Equal(1, record.Results.GetIntOrDefault("bkpt.number", 0));
            Assert.Equal("breakpoint", record.Results.GetValueText("bkpt.type"));
            Assert.Equal("main.c:5", record.Results.GetValueText("bkpt.original-location"));
            Assert.Equal(0x401136UL, record.Results.GetULong("bkpt.addr"));
            Assert.Equal("i1", Assert.Single(record.Results.GetItemsByPath("thread-groups")).AsString());
            Assert.Null(record.Results.GetValueText("bkpt.addr.low"));
        }
    }
}
