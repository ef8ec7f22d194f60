/*
 * Runs a program under a Valgrind tool with Valgrind's gdbserver enabled, and turns the tool's
 * error reports into stop messages for GDB. The constructor chooses the tool arguments from the
 * settings type. ConfigureGdbTarget hooks the debugger stop events and the Valgrind diagnostics
 * console. OnValgrindErrorMessage cuts the console text into error blocks and queues them,
 * signalling a semaphore for each block. OnControlReturnedToGDB takes the newest block from that
 * queue when a SIGTRAP stop arrives. The event FinishedMonitoringValgrind keeps the base class's
 * output thread blocked until the target first pauses or disposal begins.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using VisualGDB.Backend.Subsystems.Debugging;

class ValgrindMemcheckProfiler : ValgrindProfilerBase
{
    readonly RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings Settings;
    readonly string ValgrindToolName;
    ManualResetEvent FinishedMonitoringValgrind = new ManualResetEvent(false);
    StringBuilder OutputBuffer = new StringBuilder();
    Queue<string> Errors = new Queue<string>();
    Semaphore ReportErrors = new Semaphore(0, int.MaxValue);

    public ValgrindMemcheckProfiler(ProjectContext4 settingsCallback, RemoteDebugSubsystemSettings.ValgrindDynamicAnalysisSettings settings) : base(settingsCallback)
    {
        Settings = settings;
        // Picks the tool by settings type, and throws for any other type. Memcheck with a
        // LeakCheckMode of full gives "--tool=memcheck --leak-check=full " followed by the extra
        // arguments. Custom analyzer settings pass only the extra arguments, so they must name the
        // tool themselves.
        if(!(settings is RemoteDebugSubsystemSettings.MemcheckSettings memcheckSettings))
            if (!(settings is RemoteDebugSubsystemSettings.CustomAnalyzerSettings))
                if (!(settings is RemoteDebugSubsystemSettings.DRDSettings drdSettings))
                    if (!(settings is RemoteDebugSubsystemSettings.HelgrindSettings helgrindSettings))
                        throw new Exception("Unsupported Linux dynamic analyzer");
                    else
                        ValgrindToolName = "--tool=helgrind " +  settings.ExtraArguments;
                else
                    ValgrindToolName = "--tool=drd " + settings.ExtraArguments;
            else
                ValgrindToolName = settings.ExtraArguments;
        else
            ValgrindToolName = $"--tool=memcheck --leak-check={memcheckSettings.LeakCheckMode} {settings.ExtraArguments}";
    }

    protected override string ToolArguments => ValgrindToolName;
    protected override int GdbPort => Settings.GDBPort;

    public override void ConfigureGdbTarget(DebuggerSession controller, ProjectContext4 settingsObject)
    {
        base.ConfigureGdbTarget(controller, settingsObject);
        controller.TargetPaused += OnBreakpointHit;
        controller.AfterStop += OnControlReturnedToGDB;
        ValgrindConsole.OnOutput += OnValgrindErrorMessage;
    }

    private void OnControlReturnedToGDB(GdbSession controller, StopEvent point)
    {
        // Only SIGTRAP stops get an error message. The 500 wait gives the console handler time to
        // queue the report text, which can arrive after the stop event.
        if (point.StopReason == GDBController.KnownStopReason.SignalReceived)
            if (point.Origin?.GetResult("signal-name")?.AsString() == "SIGTRAP")
            {
                string s = WaitForOutput(500);
                if (s != null)
                    point.Message = s;
            }
    }

    /// <summary>
    /// Returns only the newest queued block and drops older ones, or returns null if none arrives
    /// within the timeout. Dropped blocks leave their semaphore counts behind, so a wake-up can
    /// find the queue empty. The loop then checks the queue again rather than assuming a block is
    /// there.
    /// </summary>
    public string WaitForOutput(int milliseconds)
    {
        while (true)
        {
            lock (Errors)
            {
                while (Errors.Count > 1)
                    Errors.Dequeue();
                if (Errors.Count > 0)
                    return Errors.Dequeue();
            }
            if (!ReportErrors.WaitOne(milliseconds))
                break;
        }
        return null;
    }

    void OnValgrindErrorMessage(string data, ReceiveSource source)
    {
        try
        {
            // Console data arrives in arbitrary chunks. Text stays buffered until a full "(action
            // on error)" marker line is seen, and everything before the marker becomes one error
            // block.
            OutputBuffer.Append(data);
            while (true)
            {
                string buff = OutputBuffer.ToString();
                int idx = buff.IndexOf("(action on error) vgdb me ... \r\n");
                if (idx == -1)
                    break;
                // Only the processed part and its marker are removed, so a partial next report
                // stays in the buffer for the next chunk.
                OutputBuffer.Remove(0, idx + "(action on error) vgdb me ... \r\n".Length);
                var lines = buff.Substring(0, idx).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                StringBuilder currentBlock = new StringBuilder();
                foreach (var originalStr in lines)
                {
                    var str = originalStr.Trim();
                    // Strips the "==pid==" prefix. For example, "==1234== Invalid read" becomes "
                    // Invalid read", keeping the leading space that the " Continuing " check below
                    // relies on. A prefix-only line becomes "" and is skipped.
                    if (str.StartsWith("=="))
                    {
                        idx = str.IndexOf("==", 2);
                        if (idx != -1)
                            str = str.Substring(idx + 2);
                    }
                    if(str == "" || str.StartsWith(" Continuing "))
                        continue;

                    currentBlock.AppendLine(str);
                }
                lock (Errors)
                    Errors.Enqueue(currentBlock.ToString());
                ReportErrors.Release();
            }
        }
        catch { }
    }

    protected override void BeginDispose()
    {
        FinishedMonitoringValgrind.Set();
        base.BeginDispose();
    }

    protected override void ProcessOutput()
    {
        // Runs on the base class's output thread. Returning from here lets that thread's finally
        // block tear down the remote processes.
        FinishedMonitoringValgrind.WaitOne();
    }

    void OnBreakpointHit(GdbSession controller)
    {
        // The first target pause ends monitoring, in the same way as disposal.
        FinishedMonitoringValgrind.Set();
    }
}
