using System.Threading;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// A wait that runs Operation on a background thread and ends when it returns.
    /// </summary>
    public class OperationWaitContext : SimpleWaitContext
    {
        public ThreadStart Operation;

        volatile bool m_Finished;

        public override bool IsDone
        {
            get { return m_Finished; }
        }

        protected override void DoStart()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    Operation?.Invoke();
                }
                finally
                {
                    m_Finished = true;
                    WaitConditionMet.Set();
                }
            }) { IsBackground = true, Name = "Waited operation" };
            thread.Start();
        }
    }
}
