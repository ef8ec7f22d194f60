using System;

namespace VisualGDB.Interactive_Common
{
    /// <summary>
    /// Carries an exception raised during a background operation to its handlers; a handler that
    /// has reported it sets Handled.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public Exception ex;
        public bool Handled;
    }
}
