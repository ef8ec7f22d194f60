using System;
using System.Diagnostics;
using ZalmeZa.Commands;

/// <summary>
/// A process started on this computer. Its output lines and its exit go to the controller. When
/// a launcher is given, the process runs through it, so that a break (Ctrl-C, or Ctrl-Break with
/// useCtrlBreak) can be sent to it with TryOpen.
/// </summary>
public class DeviceSession : IConnection
{
    protected readonly Process process = new Process();
    readonly ControllerBase controller;
    bool redirectOutput;
    readonly bool viaLauncher;
    readonly ConsoleInterrupts.IInterruptHandler interruptHandler;
    readonly object startLock = new object();
    bool started, disposed;

    /// <summary>
    /// The action's process, its output lines going to the controller; started at once with
    /// autoStart, else by Start or StartAndForget.
    /// </summary>
    public DeviceSession(CommandLineAction action, ControllerBase controller, string launcher = null, bool useCtrlBreak = false, ConsoleInterrupts.IInterruptTarget interruptTarget = null, bool autoStart = true)
        : this(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, controller, launcher, useCtrlBreak, interruptTarget, true)
    {
        if (autoStart)
            Start();
    }

    /// <summary>
    /// Makes the process run in a console window of its own, where the user sees its output and
    /// can type its input; its output then does not go to the controller (only its exit does).
    /// Throws once the process has been started.
    /// </summary>
    public void RunInConsoleWindow()
    {
        if (started)
            throw new InvalidOperationException("The process has already been started");
        redirectOutput = false;
        var info = process.StartInfo;
        info.CreateNoWindow = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = false;
    }

    /// <summary>
    /// Starts the process without waiting for it: its output and exit reach the controller as
    /// they come (see Start).
    /// </summary>
    public void StartAndForget() => Start();

    /// <summary>
    /// With redirectOutput, stdin, stdout and stderr are redirected and the output is passed to
    /// the controller line by line; otherwise the process uses its own console. background
    /// starts it through the launcher without a console of its own.
    /// </summary>
    public DeviceSession(string command, string arguments, string workingDirectory, ModifiedEnvirionment environment, ControllerBase controller, string launcher, bool useCtrlBreak, ConsoleInterrupts.IInterruptTarget interruptTarget, bool redirectOutput, bool background = false)
    {
        this.controller = controller;
        this.redirectOutput = redirectOutput;
        var info = process.StartInfo;
        info.FileName = command;
        info.Arguments = arguments ?? "";
        if (!string.IsNullOrEmpty(workingDirectory))
            info.WorkingDirectory = workingDirectory;
        info.UseShellExecute = false;
        info.CreateNoWindow = redirectOutput;
        info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = redirectOutput;

        if (environment?.Records != null)
            foreach (var record in environment.Records)
            {
                // A null value removes the variable; %NAME% references are expanded from this
                // process's environment.
                if (record.Value == null)
                    info.EnvironmentVariables.Remove(record.VariableName);
                else
                    info.EnvironmentVariables[record.VariableName] = Environment.ExpandEnvironmentVariables(record.Value);
            }

        viaLauncher = ConsoleInterrupts.PrependLauncher(launcher, background, info);
        if (interruptTarget != null)
            interruptHandler = ConsoleInterrupts.CreateInterruptHandler(useCtrlBreak, interruptTarget);
        process.EnableRaisingEvents = true;
        process.Exited += (sender, e) => OnExited();
    }

    /// <summary>
    /// Throws if the process cannot be started or has been started already.
    /// </summary>
    public void Start()
    {
        if (started)
            throw new InvalidOperationException("The process has already been started");
        started = true;
        // The exit handler waits on this lock, so it never runs before the readers exist.
        lock (startLock)
        {
            process.Start();
            if (redirectOutput)
                StartReaders();
        }
    }

    protected virtual void StartReaders()
    {
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) ReportLine(ReceiveSource.Stdout, e.Data); };
        process.ErrorDataReceived += (sender, e) => { if (e.Data != null) ReportLine(ReceiveSource.Stderr2, e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    /// <summary>
    /// Returns once the process has exited and all its output has been passed on.
    /// </summary>
    public virtual void WaitForStreams()
    {
        process.WaitForExit();
    }

    /// <summary>Raised for each output line, after the controller got it.</summary>
    public event Action<ReceiveSource, string> LineReceived;

    /// <summary>Raised once the process has exited and its output was passed on, with its exit code (null when unknown).</summary>
    public event Action<int?> ProcessExited;

    protected void ReportLine(ReceiveSource source, string line)
    {
        controller?.OnTextReceived(this, source, line);
        LineReceived?.Invoke(source, line);
    }

    void OnExited()
    {
        // A session disposed before its exit was seen reports nothing: its process object is gone.
        lock (startLock)
            if (disposed)
                return;
        if (redirectOutput)
            WaitForStreams();
        interruptHandler?.OnProcessExited();
        int? exitCode = null;
        try { exitCode = process.ExitCode; } catch (InvalidOperationException) { }
        controller?.OnPipeClosed(this, exitCode);
        ProcessExited?.Invoke(exitCode);
    }

    /// <summary>
    /// Sends a break to the process; false when it was not started through a launcher or has
    /// exited.
    /// </summary>
    public bool TryOpen()
    {
        if (!IsOpen || !viaLauncher)
            return false;
        if (!ConsoleInterrupts.SendBreakSignal(process.Id))
            return false;
        interruptHandler?.OnSignalSent();
        return true;
    }

    public void Send(string text)
    {
        process.StandardInput.WriteLine(text);
        process.StandardInput.Flush();
    }

    /// <summary>
    /// Closes the process's input, so that a program reading it sees its end.
    /// </summary>
    public void Close()
    {
        if (started && redirectOutput && !process.HasExited)
            process.StandardInput.Close();
    }

    public bool IsOpen { get { return started && !disposed && !process.HasExited; } }

    /// <summary>
    /// Kills the process if it still runs.
    /// </summary>
    public void Dispose()
    {
        lock (startLock)
        {
            if (disposed)
                return;
            disposed = true;
        }
        try
        {
            if (started && !process.HasExited)
                process.Kill();
        }
        catch (InvalidOperationException) { }
        // The process may exit between the check and the kill.
        catch (System.ComponentModel.Win32Exception) { }
        interruptHandler?.Dispose();
        process.Dispose();
    }
}
