/*
 * Runs a Java helper process that watches an Android app by package name and process ID and
 * resumes it, collecting every line the helper prints. Output handling records the debug port
 * announced for the watched process and notes when the attach marker appears. When the helper
 * exits, ResumeCompleted reports success only if the exit code is zero and the marker was seen.
 * Start launches the helper once. Dispose asks it to exit and kills it if it is still running
 * after a second.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;

internal class JavaDebugPortManager : IDisposable
{
    public delegate void ResumeCompletedHandler(bool success, string errorMessage);
    private Process process;
    private LoggingRouter.DebugLog log;
    private string arguments;
    private string javaPath;
    private int port;
    private int processId;
    private bool attached = false;
    private bool started = false;
    private string output = "";
    private object syncRoot = new object();
    public JavaDebugPortManager(string javaPath, string toolsJar, string[] ddmlibJars, string appToolJar, string adbDirectory, string packageName, int processId)
    {
        this.javaPath = javaPath;
        this.processId = processId;
        // Builds a semicolon-joined classpath, then passes the adb directory, package name,
        // process ID and two fixed trailing values that the helper reads.
        arguments = string.Format("-classpath \"{0};{1};{2}\" ddmsstub.Main autoresume \"{3}\" {4} {5} 60000 3", toolsJar, String.Join(";", ddmlibJars), appToolJar, adbDirectory, packageName, processId);
        log = Logger.ServiceContainer.CreateDebugLog();
    }
    public void Start()
    {
        if (started)
            return;
        // The flag turns repeated Start calls into no-ops, so only one helper process is launched.
        started = true;
        this.StartProcess();
    }
    public int Port
    {
        get { return port; }
    }
    public string Output
    {
        get
        {
            lock(output)
            {
                return output;
            }
        }
    }
    public bool IsExited
    {
        get { return process.HasExited; }
    }
    private void StartProcess()
    {
        process = new Process();
        process.StartInfo.FileName = this.javaPath;
        process.StartInfo.Arguments = arguments;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.RedirectStandardOutput = true;
        // Standard input is redirected so Dispose can send the exit command.
        process.StartInfo.RedirectStandardInput = true;
        // Without this the Exited event would not fire, and ResumeCompleted would never be raised.
        process.EnableRaisingEvents = true;
        process.ErrorDataReceived += new DataReceivedEventHandler(OnDataReceived);
        process.OutputDataReceived += new DataReceivedEventHandler(OnDataReceived);
        process.Exited += new EventHandler(OnProcessExited);
        process.Start();
        // Both streams feed the same handler, so error and normal lines are interleaved in one log
        // and one Output string.
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();

    }
    public event ResumeCompletedHandler ResumeCompleted;
    private void OnProcessExited(object sender, EventArgs e)
    {
        ResumeCompletedHandler handler = ResumeCompleted;
        if (handler == null)
            return;
        // A zero exit code alone is not success: the attach marker must also have been seen,
        // otherwise the exit is reported as a timeout.
        // Waits until the redirected output has been fully read, so the attach marker is seen.
        this.process.WaitForExit();
        if (this.process.ExitCode != 0)
            handler(false, "VisualGDB cannot resume the app process: error code " + this.process.ExitCode.ToString());
        else if (!this.attached)
            handler(false, "VisualGDB cannot resume the app process: timed out.");
        else
            handler(true, null);
    }
    private void OnDataReceived(object sender, DataReceivedEventArgs e)
    {
        // Null data marks the end of a redirected stream.
        if (e.Data == null)
            return;
        if(log != null)
            log.WriteLine("Java Debug Port Manager: " + e.Data);
        // Each line is prefixed with CRLF, so Output starts with a line break once anything has
        // been read.
        output += "\r\n" + e.Data;
        if (e.Data.StartsWith("AndroidAppEntry: "))
        {
            // A line such as "AndroidAppEntry: 1234 8700" splits into three parts. The port 8700
            // is kept only when 1234 equals the watched process ID, so entries for other processes
            // are ignored.
            string[] data = e.Data.Split(new char[] { ' ' });
            int appPid, debugPort;
            if (data != null && data.Length == 3 &&
                int.TryParse(data[1], out appPid) && int.TryParse(data[2], out debugPort) &&
                appPid == processId)
            {
                port = debugPort;
            }
        }
        else
        {
            if (e.Data == "**** Attaching ****")
                attached = true;
        }
    }
    public void Dispose()
    {
        lock (syncRoot)
        {
            try
            {
                if (!this.process.HasExited)
                {
                    // First asks the helper to quit through its input. A kill follows only if it
                    // has not exited within one second.
                    process.StandardInput.WriteLine("exit");
                    if (!process.WaitForExit(1000))
                        process.Kill();
                }
            }
            catch
            {
            }
        }
        // The log is closed even when stopping the process failed.
        if (log != null)
            log.Dispose();
    }
}
