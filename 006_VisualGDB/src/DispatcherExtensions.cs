/*
 * Queues actions asynchronously on a WPF dispatcher and catches any exception they throw. The
 * exception is logged only when an error context is given.
 */
using System;
using System.Windows.Threading;

internal static class DispatcherExtensions
{
    public static void InvokeSafely(this Dispatcher dispatcher, Action action, string errorContext = null)
    {
        dispatcher.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception e) { if (errorContext != null) { Logger.Logger6.HandleException(e, errorContext); } }
        }));
    }

    /// <summary>
    /// Same as InvokeSafely, but queued at the given priority instead of the default.
    /// </summary>
    public static void InvokeSafelyWithPriority(this Dispatcher dispatcher, Action action, DispatcherPriority priority, string errorContext = null)
    {
        dispatcher.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception e) { if (errorContext != null) { Logger.Logger6.HandleException(e, errorContext); } }
        }), priority);
    }
}
