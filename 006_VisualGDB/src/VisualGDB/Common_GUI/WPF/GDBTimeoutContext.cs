/*
 * Carries the state of one GDB command timeout: a start time fixed at construction, callbacks and
 * a wait handle set by the caller, and a warning text copied from an interrupt-warning object.
 */
using System;
using System.Threading;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Common_GUI.WPF
{
    public class GDBTimeoutContext : NotifyPropertyChangedImpl
    {
        public GDBTimeoutType Type { get; set; }
        public string CommandName { get; set; }
        public DateTime StartTime = DateTime.Now;

        /// <summary>
        /// Computed on each read and rounded to whole seconds, so 12.6 s elapsed gives "13
        /// seconds"; no change notification is raised for it.
        /// </summary>
        public string ElapsedTime { get { return string.Format("{0:f0} seconds", (DateTime.Now - StartTime).TotalSeconds); } }

        public ThreadStart PingAction;
        public Func<GDBController.GDBTimeoutDecision> ShouldTerminateNow;
        public EventWaitHandle CompletedEvent;
        public GDBController.GDBTimeoutDecision Decision;
        internal ProjectContext4.InterruptWarning BreakInWarningContext;

        private string _ExtraWarning;
        public string ExtraWarning
        {
            get { return _ExtraWarning; }
            set
            {
                if (_ExtraWarning == value)
                    return;
                _ExtraWarning = value;
                OnPropertyChanged("ExtraWarning");
            }
        }

        public void UpdateWarning()
        {
            // Clears the warning to null when no warning context is attached.
            ExtraWarning = BreakInWarningContext?.Message;
        }
    }
}
