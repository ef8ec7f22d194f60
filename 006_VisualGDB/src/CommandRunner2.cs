/*
 * Starts an external program hidden and logs each launch. It can optionally block until the
 * program exits, and any launch exception is logged rather than thrown.
 */
using System;
using System.Diagnostics;

internal class CommandRunner2
{
    public static void RunCommand(string fileName, string arguments, bool waitForExit = false)
    {
        try
        {
            Process process = new Process();
            Logger.Instance.Log("Running " + fileName + " " + arguments + "...");
            process.StartInfo.FileName = fileName;
            process.StartInfo.Arguments = arguments;
            // On OS major version 6 or later, the runas verb asks for elevated rights.
            if (Environment.OSVersion.Version.Major >= 6)
                process.StartInfo.Verb = "runas";
            process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            process.Start();
            if (waitForExit)
                process.WaitForExit();
        }
        catch (Exception ex)
        {
            Logger.Instance.LogException(ex, "failed to run command");
        }
    }
}
