using System;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// A wait that is done when IsCompleted returns true or the alternate event is set. Once
    /// started, a background thread polls the condition and sets WaitConditionMet when it is done,
    /// the time limit has passed or the user cancelled.
    /// </summary>
    public class ConditionWaitContext : SimpleWaitContext
    {
        public Func<bool> IsCompleted;

        public override bool IsDone
        {
            get
            {
                if (AlternateWaitConditionEvent != null && AlternateWaitConditionEvent.WaitOne(0))
                    return true;
                return IsCompleted != null && IsCompleted();
            }
        }

        protected override void DoStart()
        {
            var thread = new Thread(() =>
            {
                while (!IsDone && !TimedOut && !CancelPressed)
                    Thread.Sleep(ConditionCheckInterval);
                WaitConditionMet.Set();
            }) { IsBackground = true, Name = "Wait condition poller" };
            thread.Start();
        }
    }
}
