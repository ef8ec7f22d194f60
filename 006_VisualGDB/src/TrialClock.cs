using System;

/// <summary>
/// State of the evaluation period shown to users without a licence.
/// </summary>
public static class TrialClock
{
    /// <summary>
    /// Notice shown in place of the licence text while no licence is installed.
    /// </summary>
    public const string TrialNotice = "No licence is installed.";

    /// <summary>
    /// True when the process runs without an interactive desktop window of its own, as build tools
    /// and other console programs do.
    /// </summary>
    public static bool IsConsoleProcess
    {
        get
        {
            return System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle == IntPtr.Zero;
        }
    }
}
