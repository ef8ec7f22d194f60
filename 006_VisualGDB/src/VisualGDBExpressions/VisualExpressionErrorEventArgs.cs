/*
 * Event data that carries an exception together with free-text information to handlers of
 * expression errors.
 */
using System;

namespace VisualGDBExpressions
{
    public class VisualExpressionErrorEventArgs : EventArgs
    {
        public Exception Exception;
        public string Information;

        public VisualExpressionErrorEventArgs(Exception exception, string information)
        {
            this.Exception = exception;
            this.Information = information;
        }
    }
}
