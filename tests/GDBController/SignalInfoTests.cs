/*
 * Checks SignalInfo.MergeWith in both modes. With true, fields set in the other signal are copied
 * in, and the result says whether anything changed, so repeating the same merge gives false. With
 * false, the receiver holds the debugger's settings and keeps only the fields where the other
 * signal differs, setting the rest to null.
 */
using Xunit;
using Signal = GdbSessionBase.SignalInfo;

namespace Core.Tests.GDBController
{
    public class SignalInfoTests
    {
        [Fact]
        public void PendingChangesCollectWhatDiffersFromTheDebugger()
        {
            // A pending change keeps earlier requests and takes the new ones.
            var pending = new Signal { Name = "SIGUSR1", Stop = false };
            Assert.True(pending.MergeWith(new Signal { Print = true }, true));
            Assert.Equal(false, pending.Stop);
            Assert.Equal(true, pending.Print);
            Assert.False(pending.MergeWith(new Signal { Print = true }, true));

            // Merged into what the debugger reports, only the differences remain.
            var current = new Signal { Name = "SIGUSR1", Stop = true, Print = true, Pass = true };
            // Stop differs (true against false), while Print matches and Pass was never requested,
            // so only Stop stays.
            Assert.True(current.MergeWith(pending, false));
            Assert.Equal(false, current.Stop);
            Assert.Null(current.Print);
            Assert.Null(current.Pass);
            // ToString prints a null flag as empty text.
            Assert.Equal("SIGUSR1: stop = False, print = , pass = ", current.ToString());

            var unchanged = new Signal { Name = "SIGINT", Stop = true, Pass = false };
            // Stop matches and Pass has no request, so nothing differs, both become null, and
            // MergeWith returns false.
            Assert.False(unchanged.MergeWith(new Signal { Stop = true }, false));
            Assert.Null(unchanged.Stop);
            Assert.Null(unchanged.Pass);
        }
    }
}
