/*
 * Checks that ServerWaitDialog.Run keeps calling its condition until it returns true, here exactly
 * three times and well before the 60-second timeout. A condition that never holds ends the wait
 * after about the 500 ms timeout.
 */
using System.Diagnostics;
using Xunit;

namespace Core.Tests.Forms
{
    public class ServerWaitDialogTests
    {
        [Fact]
        public void WaitEndsWhenTheConditionHoldsOrTheTimeoutPasses()
        {
            int checks = 0;
            var clock = Stopwatch.StartNew();
            ServerWaitDialog.Run(60000, () => ++checks >= 3);
            Assert.Equal(3, checks);
            Assert.True(clock.ElapsedMilliseconds < 30000);

            clock.Restart();
            ServerWaitDialog.Run(500, () => false, "waiting");
            Assert.InRange(clock.ElapsedMilliseconds, 400, 30000);
        }
    }
}
