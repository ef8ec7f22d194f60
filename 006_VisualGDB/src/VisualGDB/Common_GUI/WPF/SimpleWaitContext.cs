/*
 * Base for a wait whose completion a subclass reports through IsDone, with timing measured from
 * when Start is called. Start must run before Progress or TimedOut is read, because both subtract
 * the recorded start time. Before Start, that time is the default DateTime, so Progress reads 1
 * and TimedOut reads true for any nonzero limit.
 */
using System;
using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    public abstract class SimpleWaitContext : IDisposable
    {
        public ThreadStart CancelHandler;
        public bool CancelPressed;

        public string HyperlinkText { get; set; }
        public string HyperlinkTarget { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int ConditionCheckInterval = 100;
        public int TimeLimit { get; set; }
        public bool IsCancellable { get; set; } = true;
        public ManualResetEvent WaitConditionMet = new ManualResetEvent(false);
        public EventWaitHandle AlternateWaitConditionEvent;

        private DateTime _StartTime;

        public void Start()
        {
            _StartTime = DateTime.Now;
            DoStart();
        }

        protected abstract void DoStart();

        public abstract bool IsDone { get; }

        public void Dispose()
        {
        }

        public double Progress
        {
            get
            {
                // A TimeLimit of 0 means no limit: progress stays 0 and TimedOut stays false. With
                // TimeLimit 5000 and 2500 ms elapsed, progress is 0.5, clamped to the range 0 to
                // 1.
                if (TimeLimit == 0)
                    return 0;

                var elapsed = DateTime.Now - _StartTime;
                var rc = elapsed.TotalMilliseconds / TimeLimit;

                if (rc < 0)
                    rc = 0;
                if (rc > 1)
                    rc = 1;

                return rc;
            }
        }

        public bool TimedOut
        {
            get
            {
                return TimeLimit == 0 ? false : (DateTime.Now - _StartTime).TotalMilliseconds > TimeLimit;
            }
        }
    }
}
