using System;

namespace VisualGDB.Common_GUI.WPF
{
    /// <summary>
    /// A status line shown by windows and overlays: a severity, its text and, for progress
    /// messages, a fraction done (negative while the amount is unknown).
    /// </summary>
    public class BasicStatusMessage
    {
        public StatusReportType MessageType { get; }
        public string Text { get; }
        public double Progress { get; }

        public BasicStatusMessage(StatusReportType type, string text, Exception exception = null)
        {
            MessageType = type;
            // Without text of its own, a message that carries an exception shows the exception.
            Text = text ?? exception?.Message;
            Progress = -1;
        }

        /// <summary>
        /// A progress message; -1 stands for progress of unknown length.
        /// </summary>
        public BasicStatusMessage(string text, double progress = -1)
        {
            MessageType = StatusReportType.Progress;
            Text = text;
            Progress = progress;
        }

        public BasicStatusMessage(Exception exception)
            : this(StatusReportType.Error, null, exception)
        {
        }

        public override string ToString() => Text;
    }
}
