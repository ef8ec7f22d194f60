/*
 * Every 100 ms, on a timer driven by the UI thread, sets the IDE main window title to a fixed
 * test-host text and, while no debug session runs, hides the GDB session tool window once the
 * active package instance reports it is initialized. Dispose stops this by disposing the timer and
 * can be called more than once.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using EnvDTE;
using VisualGDB.VSPackage;

/// <summary>
/// Keeps the IDE main window titled as a test host and hides the GDB session window while not debugging.
/// </summary>
internal class TestHostTitleUpdater : IDisposable
{
    private System.Windows.Forms.Timer timer;
    private readonly VisualGDBPackageCommon package;

    [DllImport("user32.dll", EntryPoint = "SetWindowText")]
    private static extern int SetWindowText(IntPtr hWnd, string text);

    public TestHostTitleUpdater(VisualGDBPackageCommon package)
    {
        this.package = package;
        timer = new System.Windows.Forms.Timer();
        timer.Interval = 100;
        timer.Tick += new EventHandler(OnTimerTick);
        timer.Enabled = true;
    }

    public void Dispose()
    {
        if (timer != null)
        {
            timer.Dispose();
            timer = null;
        }
    }

    private void OnTimerTick(object sender, EventArgs e)
    {
        // All failures, including a non-numeric version in int.Parse, are swallowed and the next
        // tick simply tries again.
        try
        {
            DTE dte = package.DTE;
            if (dte == null)
                return;

            Window mainWindow = dte.MainWindow;
            string version = dte.Version;
            // Only the major version is used: "16.0" gives 16, which takes the reflection path,
            // while versions below 10 use the Win32 SetWindowText call on the window handle.
            int dotIndex = version.IndexOf('.');
            if (dotIndex != -1)
                version = version.Substring(0, dotIndex);

            if (int.Parse(version) >= 10)
            {
                // Reads the non-public _impl field and its non-public Window property to reach the
                // object whose Title is set; a missing member throws and is swallowed below.
                object impl = mainWindow.GetType().GetField("_impl", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mainWindow);
                object wpfWindow = impl.GetType().GetProperty("Window", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(impl, new object[0]);
                PropertyInfo titleProperty = wpfWindow.GetType().GetProperty("Title");
                titleProperty.SetValue(wpfWindow, "Microsoft Visual Studio - Dravidor Test Host", new object[0]);
            }
            else
                SetWindowText(mainWindow.HWnd, "Microsoft Visual Studio - Dravidor Test Host");

            // Design mode means no debug session is running.
            if (dte.Debugger.CurrentMode == dbgDebugMode.dbgDesignMode)
            {
                if (VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.Initialized ?? false)
                {
                    // The tool window is looked up by its type's GUID wrapped in braces.
                    Window sessionWindow = dte.Windows.Item("{" + typeof(GDBSessionToolWindow).GUID.ToString() + "}");
                    if (sessionWindow != null && sessionWindow.Visible)
                        sessionWindow.Visible = false;
                }
            }
        }
        catch
        {
        }
    }
}
