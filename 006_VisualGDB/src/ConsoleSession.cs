/*
 * A terminal session whose output text is fixed at construction and which accepts input but
 * discards it. WriteLine appends to the console output and raises OutputReceived. Termination only
 * reports an exit.
 */
using System;
using System.Windows.Forms;
using System.Security.Principal;
using GalleRio.CppEngine;

internal class ConsoleSession : ConsoleProcess, ITerminalSession, IDisposable
{
    public ConsoleSession(string e) { text = e; }
    readonly string text;
    public string OutputText { get { return text; } }
    public bool HasInput { get { return true; } }
    public void SendText(string text)
    { }
    public void TerminateProgram()
    {
        NotifyExited(null);
    }
    /// <summary>
    /// Sending a break is not supported, so this always reports failure.
    /// </summary>
    public bool SendBreak() { return false; }
    public void Dispose() { }
    public event EventHandler OutputReceived;
    public void WriteLine(string line)
    {
        AppendOutput(line, false);
        OutputReceived?.Invoke(this, EventArgs.Empty);
    }
}
