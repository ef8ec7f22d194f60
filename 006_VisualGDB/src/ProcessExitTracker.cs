using System.IO;
using System.Threading;
using ZalmeZa.Commands;

/// <summary>
/// The console of a program run on this computer. Output is kept as by ProcessOutputStream;
/// breaks go through the launcher when one is given.
/// </summary>
public class ProcessExitTracker : ITerminalSession, ControllerBase
{
    readonly ProcessOutputStream console;
    readonly DeviceSession process;

    /// <summary>
    /// Set once the program has exited or has been terminated.
    /// </summary>
    public readonly ManualResetEvent ProgramTerminated = new ManualResetEvent(false);

    /// <summary>
    /// When set, the console gets a last line with the program's exit code once it exits (used for
    /// server consoles, whose exit would otherwise go unnoticed).
    /// </summary>
    public bool l_2;

    /// <summary>
    /// launcherMissing is set when a launcher was given but its file does not exist; the program
    /// then runs directly and cannot get breaks. The program starts at once and throws if it
    /// cannot.
    /// </summary>
    public ProcessExitTracker(CommandLineAction action, string title, string launcher, bool useCtrlBreak, out bool launcherMissing, bool redirectOutput, bool background)
    {
        launcherMissing = launcher != null && !File.Exists(launcher);
        if (launcherMissing)
            launcher = null;
        console = new ProcessOutputStream() { Caption = title, Action = action };
        process = new DeviceSession(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, this, launcher, useCtrlBreak, null, redirectOutput, background);
        process.Start();
    }

    public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
    {
        console.TextReceived(line + "\n", source);
    }

    public void OnPipeClosed(IConnection connection, int? exitCode)
    {
        if (l_2)
            console.TextReceived(string.Format("{0} exited with code {1}\n", console.Caption, exitCode?.ToString() ?? "(unknown)"), ReceiveSource.Stderr2);
        console.PipeClosed(exitCode);
        ProgramTerminated.Set();
    }

    public string OutputText { get { return console.OutputText; } }
    public string AllText { get { return console.AllText; } }
    public int ExitCode { get { return console.ExitCode; } }
    public int OutputLimit { get { return console.OutputLimit; } set { console.OutputLimit = value; } }
    public bool IsRunning { get { return process.IsOpen; } }
    public bool HasInput { get { return process.IsOpen; } }

    public void SendText(string text)
    {
        if (process.IsOpen)
            process.Send(text);
    }

    public bool SendBreak()
    {
        return process.TryOpen();
    }

    public void TerminateProgram()
    {
        process.Dispose();
        ProgramTerminated.Set();
    }

    public void AddListener(IConsoleListener listener) => console.AddListener(listener);
    public void RemoveListener(IConsoleListener listener) => console.RemoveListener(listener);

    public void Dispose()
    {
        TerminateProgram();
    }
}
