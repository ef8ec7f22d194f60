using System;

namespace VisualGDB.Interactive_Common
{
    /// <summary>
    /// Reports on a background operation: its progress (a message and a position out of a
    /// maximum, or Done when it has finished), or an exception it raised; a handler that has
    /// reported the exception sets Handled.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public Exception ex;
        public bool Handled;

        public string ProgressMessage;
        public int Current;
        public int Maximum;
        public bool Done;
    }
}
