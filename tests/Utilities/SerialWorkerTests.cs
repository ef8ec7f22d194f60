/*
 * Drives the SerialWorker type, reached by name through reflection. Each call goes through
 * Execute, which must run the function on one dedicated thread and hand results and exceptions
 * back to the caller. Execute must also drop a call whose timeout passes. Dispose ends the worker
 * and raises Stopped. GetInstance returns one shared worker and gives a disposer only to the
 * caller that created it.
 */
using System;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Core.Tests.Utilities
{
    public class SerialWorkerTests
    {
        /// <summary>
        /// Passing true makes GetType throw when the type is missing, so a rename fails at type
        /// initialization instead of with a null reference later.
        /// </summary>
        static readonly Type WorkerType = typeof(CollectionUtilities).Assembly.GetType("SerialWorker", true);

        /// <summary>
        /// Turns a Func&lt;T&gt; into the worker's own WorkFunction`1 delegate type, using the same
        /// target and method, because Invoke needs the declared delegate type; a null function is
        /// passed on as null. Reflection wraps anything thrown by Execute in
        /// TargetInvocationException, so the inner exception is rethrown to let Assert.Throws see
        /// the real type. Rethrowing it this way resets its stack trace.
        /// </summary>
        static T Execute<T>(object worker, Func<T> function, int timeout = -1)
        {
            var fnType = WorkerType.GetNestedType("WorkFunction`1", BindingFlags.Public | BindingFlags.NonPublic).MakeGenericType(typeof(T));
            try
            {
                return (T)WorkerType.GetMethod("Execute").MakeGenericMethod(typeof(T)).Invoke(worker, new object[] { function == null ? null : Delegate.CreateDelegate(fnType, function.Target, function.Method), timeout });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        [Fact]
        public void CallsRunOneAfterAnotherOnTheWorkersOwnThread()
        {
            // The true argument lets Activator use a non-public constructor.
            object worker = Activator.CreateInstance(WorkerType, true);
            var stopped = new ManualResetEvent(false);
            ThreadStart onStopped = () => stopped.Set();
            // The handler is built as a ThreadStart because AddEventHandler needs the event's own
            // delegate type.
            WorkerType.GetEvent("Stopped").AddEventHandler(worker, onStopped);

            try
            {
                int caller = Thread.CurrentThread.ManagedThreadId;
                int first = Execute(worker, () => Thread.CurrentThread.ManagedThreadId);
                // The first call must run on a thread other than the test's and the second on that
                // same thread, which shows that one long-lived worker thread serves the calls.
                Assert.NotEqual(caller, first);
                Assert.Equal(first, Execute(worker, () => Thread.CurrentThread.ManagedThreadId));
                Assert.Equal("ok", Execute(worker, () => "ok"));
            }
            finally
            {
                ((IDisposable)worker).Dispose();
            }
            // After Dispose, waits up to ten seconds for Stopped to be raised.
            Assert.True(stopped.WaitOne(10000));
        }

        [Fact]
        public void FailuresReachTheCallerAndTimedOutCallsAreSkipped()
        {
            object worker = Activator.CreateInstance(WorkerType, true);
            var gate = new ManualResetEvent(false);
            try
            {
                // A null function is rejected with InvalidOperationException, and an exception
                // thrown inside the function reaches the caller unchanged.
                Assert.Throws<InvalidOperationException>(() => Execute<int>(worker, null));
                Assert.Throws<FormatException>(() => Execute<int>(worker, () => int.Parse("x")));

                bool lateRan = false;
                // The first call blocks the worker on gate and times out after 50 ms. The second
                // call, queued behind it, also times out and must never run; lateRan confirms this
                // once the gate opens and a later call with a long timeout has finished.
                Assert.Throws<OperationCanceledException>(() => Execute(worker, () => gate.WaitOne(), 50));
                Assert.Throws<OperationCanceledException>(() => Execute(worker, () => lateRan = true, 50));
                gate.Set();
                Assert.Equal(5, Execute(worker, () => 5, 10000));
                Assert.False(lateRan);
            }
            finally
            {
                // Setting gate again here frees the worker thread if an assertion failed while it
                // was still blocked.
                gate.Set();
                ((IDisposable)worker).Dispose();
            }
        }

        [Fact]
        public void OnlyTheCallerThatCreatesTheSharedWorkerGetsItsDisposer()
        {
            var getInstance = WorkerType.GetMethod("GetInstance");
            // GetInstance has one out parameter, which Invoke fills in through the args array.
            var firstArgs = new object[1];
            var secondArgs = new object[1];
            object first = getInstance.Invoke(null, firstArgs);
            object second = getInstance.Invoke(null, secondArgs);
            Assert.Same(first, second);
            // Only the creating caller gets a disposer, so this test expects to be the first in
            // the process to call GetInstance; otherwise firstArgs[0] would be null.
            Assert.NotNull(firstArgs[0]);
            Assert.Null(secondArgs[0]);
            ((ThreadStart)firstArgs[0])();
        }
    }
}
