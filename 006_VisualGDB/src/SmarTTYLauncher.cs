/*
 * Starts SmarTTY.exe from this assembly's folder and passes it an XML job file holding the SSH
 * settings and an optional initial command. It waits for the process to exit while this process's
 * console window is hidden.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using BSPEngine;
using VisualTTY;

public static class SmarTTYLauncher
{
    /// <summary>
    /// nCmdShow values passed to ShowWindow.
    /// </summary>
    const int SW_HIDE = 0;
    const int SW_SHOW = 5;

    [DllImport("kernel32.dll")]
    static extern IntPtr GetConsoleWindow();

    [DllImport("User32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    public class ConsoleWindowHider : IDisposable
    {
        IntPtr _hWnd;

        /// <summary>
        /// Hides the console window on construction and shows it again on Dispose. Failures while
        /// setting up WinForms rendering are ignored.
        /// </summary>
        public ConsoleWindowHider()
        {
            _hWnd = GetConsoleWindow();
            ShowWindow(_hWnd, SW_HIDE);
            try
            {
                System.Windows.Forms.Application.EnableVisualStyles();
                System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            ShowWindow(_hWnd, SW_SHOW);
        }
    }

    static public void LaunchSmarTTYJob(SshConnectionWorker worker, SSHConnectionSettings settings, string initialCommand = null, bool showInitialCommand = false)
    {
        using (new ConsoleWindowHider())
        {
            string fileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "SmarTTY.exe");

            // The temp file is disposed only after WaitForExit, so the job file exists for the
            // whole lifetime of SmarTTY.
            using (var tempFile = HostHelpers.CreateTempFile())
            {
                XmlTools.SaveObject(new SmarTTYJob
                {
                    Command = initialCommand,
                    EchoInitialCommand = showInitialCommand,
                    Settings = settings,
                }, tempFile.FilePath);

                // The whole "/job:path" argument is quoted so that a path containing spaces stays
                // one argument.
                var process = System.Diagnostics.Process.Start(fileName, "\"/job:" + tempFile.FilePath + "\"");
                process.WaitForExit();
            }
        }
    }
}
