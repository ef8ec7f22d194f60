/*
 * Holds bindable state for a progress view: a title, a status line, a failure flag, a numeric
 * progress value, a log and a list of tracked tasks. Setters that notify raise PropertyChanged for
 * their own name on every assignment, even when the value is unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace VisualGDB.Common_GUI.WPF
{
    public class ItemizedProgressContext : INotifyPropertyChanged
    {
        public string Title { get; set; }
        private bool _HasFailed;
        private string _ProgressLine;
        public string ProgressLine
        {
            get { return _ProgressLine; }
            set
            {
                _ProgressLine = value; ;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressLine"));
            }
        }
        public bool HasFailed
        {
            get { return _HasFailed; }
            set
            {
                _HasFailed = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasFailed"));
            }
        }

        private double _Progress = 0;
        public double Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Progress"));
                // NoProgress is derived from _Progress, so it is announced here as well; otherwise
                // views bound to it would keep a stale value.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NoProgress"));
            }
        }

        public ObservableCollection<TrackableTask> Tasks { get; } = new ObservableCollection<TrackableTask>();

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// NaN marks progress as unknown; any number, including 0, counts as known progress.
        /// </summary>
        public bool NoProgress { get { return double.IsNaN(_Progress); } }

        private FastColorizedLog _Log;
        public FastColorizedLog Log
        {
            get { return _Log; }
            set
            {
                _Log = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Log"));
            }
        }

        /// <summary>
        /// Does nothing here; subclasses may override it.
        /// </summary>
        public virtual void Cancel()
        {
        }
    }
}
