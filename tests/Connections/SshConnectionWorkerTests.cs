using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests.Connections
{
    public class SshConnectionWorkerTests
    {
        // A work queue that does one piece of work per pass until it has done 'pieces', then finishes.
        class Queue : IThreadWorkQueue
        {
            public int Pieces = int.MaxValue, Calls, ActionsRun, BufferSize;
            public bool Busy = true;
            public readonly ManualResetEvent Called = new ManualResetEvent(false), Finished = new ManualResetEvent(false);

            public void Process(ref byte[] buffer, ref bool finished, ref int workDone, List<ThreadStart> pendingActions)
            {
                Calls++;
                BufferSize = buffer.Length;
                Called.Set();
                if (Calls > Pieces)
                {
                    finished = true;
                    Finished.Set();
                }
                else if (Busy)
                {
                    workDone++;
                    pendingActions.Add(() => ActionsRun++);
                }
            }
        }

        [Fact]
        public void WorkerServesARegisteredQueueUntilItFinishes()
        {
            var queue = new Queue { Pieces = 2 };
            var worker = new SshConnectionWorker(null, "localhost", 22, false, false);
            worker.RegisterListener(queue);
            Assert.True(queue.Finished.WaitOne(10000));
            // The worker has stopped by itself, so Dispose finds its thread ending.
            Assert.True(Task.Run(() => worker.Dispose()).Wait(10000));

            Assert.Equal(3, queue.Calls);
            Assert.Equal(2, queue.ActionsRun);
            Assert.Equal(262144, queue.BufferSize);
        }

        [Fact]
        public void AnIdleQueueIsPolledWithoutSpinning()
        {
            var queue = new Queue { Busy = false };
            var worker = new SshConnectionWorker(null, "localhost", 22, false, false);
            worker.RegisterListener(queue);
            Thread.Sleep(1000);
            Assert.True(Task.Run(() => worker.Dispose()).Wait(10000));
            // A pass that does nothing is answered "would block"; the worker must then wait for
            // activity instead of passing over the queue again at once.
            Assert.InRange(queue.Calls, 1, 1000);
        }
    }
}
