using System;
using System.Collections.Generic;
using System.Text;
using ZalmeZa.Commands;

/// <summary>
/// The console of a program run on a target through a captured session: it keeps the program's
/// output, passes it to the listeners and sends typed text to the program.
/// </summary>
public class ProcessOutputStream : IPipeEventListener, ITerminalSession
{
    /// <summary>
    /// Shown as the console's title.
    /// </summary>
    public string Caption;
    public CommandLineAction Action;
    public ISession Session;
    /// <summary>
    /// The directory the program's relative paths refer to (e.g. file names printed in its
    /// output); null when unknown.
    /// </summary>
    public string WorkingDirectory;
    /// <summary>
    /// A helper session that must live as long as this console (e.g. the detached terminal
    /// launcher); it is disposed together with the console.
    /// </summary>
    public ISession HelperCommand;

    /// <summary>
    /// Raised once the program's session has closed.
    /// </summary>
    public event EventHandler SessionEnded;

    readonly StringBuilder allText = new StringBuilder();
    readonly List<IConsoleListener> listeners = new List<IConsoleListener>();
    bool exited;
    int exitCode = -1;

    /// <summary>
    /// OutputText keeps at most this many of the last characters; AllText keeps everything.
    /// </summary>
    public int OutputLimit { get; set; } = 1024 * 1024;

    public void PipeCreated(ISession session)
    {
        Session = session;
    }

    /// <summary>
    /// Raised with each piece of text the program writes, after the listeners have seen it.
    /// </summary>
    public event Action<string, ReceiveSource> OnOutput;

    public void TextReceived(string text, ReceiveSource source)
    {
        IConsoleListener[] targets;
        lock (allText)
        {
            allText.Append(text);
            targets = listeners.ToArray();
        }
        foreach (var listener in targets)
            listener.ConsoleTextUpdated(this, text);
        OnOutput?.Invoke(text, source);
    }

    public void PipeClosed(int? exitCode)
    {
        IConsoleListener[] targets;
        lock (allText)
        {
            exited = true;
            this.exitCode = exitCode ?? -1;
            targets = listeners.ToArray();
        }
        foreach (var listener in targets)
            listener.ConsoleProgramExited(this, exitCode);
        SessionEnded?.Invoke(this, EventArgs.Empty);
    }

    public string AllText { get { lock (allText) return allText.ToString(); } }

    public string OutputText
    {
        get
        {
            lock (allText)
            {
                if (allText.Length <= OutputLimit)
                    return allText.ToString();
                return allText.ToString(allText.Length - OutputLimit, OutputLimit);
            }
        }
    }

    public bool IsRunning { get { return Session != null && !exited; } }

    /// <summary>
    /// A -1 until the program has exited with a known code.
    /// </summary>
    public int ExitCode { get { return exitCode; } }

    public bool HasInput { get { return IsRunning && Session.IsConnected; } }

    public void SendText(string text)
    {
        if (IsRunning)
            Session.Configure(text);
    }

    public bool SendBreak()
    {
        return IsRunning && Session.TryConnect();
    }

    public void TerminateProgram()
    {
        Session?.Dispose();
    }

    public void AddListener(IConsoleListener listener)
    {
        lock (allText)
            listeners.Add(listener);
    }

    public void RemoveListener(IConsoleListener listener)
    {
        lock (allText)
            listeners.Remove(listener);
    }

    public void Dispose()
    {
        Session?.Dispose();
        HelperCommand?.Dispose();
        HelperCommand = null;
    }
}
