using System;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// A wait that ends when IsCompleted returns true, the time limit passes or the alternate event
    /// is set. Once started, a background thread polls the condition and sets WaitConditionMet.
    /// </summary>
    public class ConditionWaitContext : SimpleWaitContext
    {
        public Func<bool> IsCompleted;

        public override bool IsDone
        {
            get
            {
                if (TimedOut || CancelPressed)
                    return true;
                if (AlternateWaitConditionEvent != null && AlternateWaitConditionEvent.WaitOne(0))
                    return true;
                return IsCompleted != null && IsCompleted();
            }
        }

        protected override void DoStart()
        {
            var thread = new Thread(() =>
            {
                while (!IsDone)
                    Thread.Sleep(ConditionCheckInterval);
                WaitConditionMet.Set();
            }) { IsBackground = true, Name = "Wait condition poller" };
            thread.Start();
        }
    }
}
