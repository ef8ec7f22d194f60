/*
 * Drives the internal BackgroundWorkQueue through reflection. Jobs sharing a label run one at a
 * time in queue order, and a throwing job reaches its error callback without stopping the jobs
 * after it. Unlabelled jobs run side by side, and a label can be used again after its queue has
 * drained.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Core.Tests.Utilities
{
    public class BackgroundWorkQueueTests
    {
        /// <summary>
        /// The type is looked up in the assembly that holds CollectionUtilities, and its static
        /// Enqueue is called with the job, an optional error callback and an optional label.
        /// </summary>
        static void Enqueue(Action job, Action<Exception> onError = null, object label = null) =>
            typeof(CollectionUtilities).Assembly.GetType("BackgroundWorkQueue", true).GetMethod("Enqueue").Invoke(null, new object[] { job, onError, label });

        [Fact]
        public void JobsWithOneLabelRunOneAtATimeInTheOrderTheyWereQueued()
        {
            var label = new object();
            var order = new List<int>();
            var errors = new List<string>();
            // running counts the jobs in progress, and overlaps records each time a second job
            // with this label was already inside.
            int running = 0, overlaps = 0;
            var done = new ManualResetEvent(false);
            for (int i = 0; i < 20; i++)
            {
                int n = i;
                Enqueue(() =>
                {
                    if (Interlocked.Increment(ref running) > 1)
                        overlaps++;
                    // Job 0 sleeps longest so that later jobs would overtake it if the label did
                    // not serialise them.
                    Thread.Sleep(n == 0 ? 50 : 1);
                    lock (order)
                        order.Add(n);
                    Interlocked.Decrement(ref running);
                    // Job 7 throws after recording itself, so the error callback must receive it
                    // and jobs 8 to 19 must still run.
                    if (n == 7)
                        throw new InvalidOperationException("job 7");
                    // Jobs run in order, so job 19 setting done means every job has finished.
                    if (n == 19)
                        done.Set();
                }, ex => { lock (errors) errors.Add(ex.Message); }, label);
            }

            Assert.True(done.WaitOne(10000));
            Assert.Equal(0, overlaps);
            Assert.Equal(new[] { "job 7" }, errors);
            lock (order)
                for (int i = 0; i < 20; i++)
                    Assert.Equal(i, order[i]);
        }

        [Fact]
        public void UnlabelledJobsRunSideBySideAndALabelIsFreedWhenItsQueueEmpties()
        {
            var gate = new ManualResetEvent(false);
            var second = new ManualResetEvent(false);
            // The first job blocks until the gate opens, so the second can only finish if
            // unlabelled jobs are not held behind it.
            Enqueue(() => gate.WaitOne(10000));
            Enqueue(() => second.Set());
            Assert.True(second.WaitOne(10000));
            gate.Set();

            var label = "label";
            var first = new ManualResetEvent(false);
            Enqueue(() => first.Set(), null, label);
            Assert.True(first.WaitOne(10000));
            // The pause lets the label's queue drain, so the next job uses the freed label rather
            // than joining an existing queue.
            Thread.Sleep(50);
            var again = new ManualResetEvent(false);
            Enqueue(() => again.Set(), null, label);
            Assert.True(again.WaitOne(10000));
        }
    }
}
