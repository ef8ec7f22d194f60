/*
 * One tracked task line, with a text and a status, as held in ItemizedProgressContext.Tasks. Both
 * setters raise PropertyChanged for their own name on every assignment, without checking whether
 * the value changed.
 */
using System.ComponentModel;

namespace VisualGDB.Common_GUI.WPF
{
    public class TrackableTask : INotifyPropertyChanged
    {
        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                _Text = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Text"));
            }
        }

        private TrackableTaskStatus _Status;
        public TrackableTaskStatus Status
        {
            get { return _Status; }
            set
            {
                _Status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Status"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
