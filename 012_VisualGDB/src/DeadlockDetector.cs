/*
 * Detects a stalled UI thread by heartbeat: a Windows Forms timer on the constructing thread
 * refreshes lastActivity every 100 ms, and a separate watchdog thread periodically compares that
 * timestamp's age with the DeadlockCheckTimeout setting. After two consecutive over-timeout checks
 * it suspends the main thread, captures its stack and shows a DeadlockReportWindow built around
 * that trace. The detector has to be constructed on the thread it watches, since that thread is
 * recorded as mainThread and runs the timer. Dispose signals stopEvent, which ends the watchdog
 * loop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using VisualGDB.Common_GUI.WPF;

/// <summary>
/// Watches the UI thread from a background thread and shows a report when it stops responding.
/// </summary>
internal class DeadlockDetector : IDisposable, IDeadlockInfoProvider
{
    private System.Windows.Forms.Timer activityTimer;
    private Thread watchdogThread;
    private readonly Thread mainThread;

    public ActivityTimestamp LastActivityTime
    {
        get
        {
            return lastActivity;
        }
    }

    private ActivityTimestamp lastActivity = new ActivityTimestamp();
    private ManualResetEvent stopEvent = new ManualResetEvent(false);

    public DeadlockDetector()
    {
        mainThread = Thread.CurrentThread;
        activityTimer = new System.Windows.Forms.Timer();
        activityTimer.Interval = 100;
        activityTimer.Tick += new EventHandler(OnTimerTick);
        activityTimer.Enabled = true;
        // The watchdog creates a WPF window, which requires an STA thread.
        watchdogThread = new Thread(new ThreadStart(WatchdogThreadBody)) { ApartmentState = ApartmentState.STA };
        watchdogThread.Start();
    }

    private static StackTrace CaptureStackTrace(Thread thread)
    {
        StackTrace trace = null;
        try
        {
            // The thread is suspended so its stack can be captured; the trace is kept only if the
            // thread can be resumed afterwards.
            thread.Suspend();
            try
            {
                try
                {
                    trace = new StackTrace(thread, false);
                }
                catch
                {
                }
            }
            finally
            {
                try
                {
                    thread.Resume();
                }
                catch
                {
                    // A failed Resume discards the trace, and any other failure also leaves null
                    // to be returned.
                    trace = null;
                }
            }
        }
        catch
        {
        }
        return trace;
    }

    private void WatchdogThreadBody()
    {
        int hangCount = 0;
        // Poll interval is a quarter of the timeout clamped to 100–1000 ms: 2000 gives 500 ms,
        // 10000 gives 1000 ms, and 0 gives 100 ms.
        while (!stopEvent.WaitOne(Math.Max(100, Math.Min(1000, ServiceLocator.SettingsAccess.p1().Common.Other.DeadlockCheckTimeout / 4))))
        {
            // A timeout of 0 turns checking off while the thread keeps polling.
            if (ServiceLocator.SettingsAccess.p1().Common.Other.DeadlockCheckTimeout != 0)
            {
                if (lastActivity.GetElapsedMilliseconds() > ServiceLocator.SettingsAccess.p1().Common.Other.DeadlockCheckTimeout)
                {
                    // Needs two consecutive over-timeout checks; hangCount is reset only by a
                    // fresh heartbeat, so each further check during the same stall captures and
                    // reports again.
                    if (++hangCount >= 2)
                    {
                        StackTrace trace = GetUpdatedStackTrace();
                        // With the ignore setting on, stacks without any frame from an assembly in
                        // this add-in's directory are not reported.
                        if (trace != null && (!ServiceLocator.SettingsAccess.p1().Common.Other.IgnoreDeadlocksWithNoDravidorFrames || ContainsOwnFrames(trace)))
                        {
                            using (DeadlockReportWindow.Controller controller = new DeadlockReportWindow.Controller(trace, this))
                            {
                                DeadlockReportWindow window = new DeadlockReportWindow() { DataContext = controller };
                                ServiceLocator.s(window);
                            }
                        }
                    }
                }
                else
                    hangCount = 0;
            }
        }
    }

    /// <summary>
    /// Matches frames by assembly location under this assembly's directory, ignoring case; any
    /// exception, such as a frame whose method has no declaring type, counts as a match so the
    /// report is still shown.
    /// </summary>
    private bool ContainsOwnFrames(StackTrace trace)
    {
        try
        {
            string ownDirectory = Path.GetDirectoryName(typeof(DeadlockDetector).Assembly.Location);
            for (int i = 0; i < trace.FrameCount; i++)
            {
                StackFrame frame = trace.GetFrame(i);
                MethodBase method = frame.GetMethod();
                if (method != null)
                {
                    Assembly assembly = method.DeclaringType.Assembly;
                    if (assembly.Location.StartsWith(ownDirectory, StringComparison.InvariantCultureIgnoreCase))
                        return true;
                }
            }
            return false;
        }
        catch
        {
            return true;
        }
    }

    public void Dispose()
    {
        stopEvent.Set();
    }

    /// <summary>
    /// Tries up to 10 captures, sleeping 100 ms after each failure, and returns null if all of them
    /// fail.
    /// </summary>
    public StackTrace GetUpdatedStackTrace()
    {
        StackTrace trace = null;
        for (int i = 0; i < 10; i++)
        {
            trace = CaptureStackTrace(mainThread);
            if (trace != null)
                break;
            Thread.Sleep(100);
        }
        return trace;
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // Runs only while the UI thread pumps messages, so a blocked thread stops refreshing this
        // timestamp.
        lastActivity = new ActivityTimestamp();
    }
}
