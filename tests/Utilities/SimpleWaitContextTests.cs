/*
 * Checks that Start calls DoStart once and that Progress runs from 0 to 1 across TimeLimit, while
 * a wait without a limit keeps Progress at 0 and TimedOut false.
 */
using System.Threading;
using VisualGDB.Common_GUI.WPF;
using Xunit;

namespace Core.Tests.Utilities
{
    public class SimpleWaitContextTests
    {
        class Wait : SimpleWaitContext
        {
            public int Starts;
            protected override void DoStart() => Starts++;
            /// <summary>
            /// IsDone stays false, so only the time limit can end the wait.
            /// </summary>
            public override bool IsDone => false;
        }

        [Fact]
        public void ProgressRunsFromStartToTheTimeLimit()
        {
            var unlimited = new Wait();
            unlimited.Start();
            Assert.Equal(1, unlimited.Starts);
            Assert.Equal(0, unlimited.Progress);
            Assert.False(unlimited.TimedOut);

            // The 150 limit runs out within the 200 ms sleep below, after which Progress must be 1
            // and TimedOut true.
            var wait = new Wait { TimeLimit = 150 };
            wait.Start();
            Assert.InRange(wait.Progress, 0, 0.9);
            Assert.False(wait.TimedOut);
            Thread.Sleep(200);
            Assert.Equal(1, wait.Progress);
            Assert.True(wait.TimedOut);
        }
    }
}
