using System;
using BSPEngine;

/// <summary>
/// The instruction trace of one embedded debug session: the tracer that the GDB stub provides,
/// started when the target starts running, with its statistics kept for the views that show where
/// the program spends its time (addresses resolved against the ELF file, through the session's
/// gdb). Disposing it stops the trace and releases the tracer.
/// </summary>
internal class InstructionTraceSession : IDisposable
{
    public readonly string ElfFile;
    public readonly DebuggerSession Session;
    public readonly IInstructionTracer Tracer;
    public readonly EmbeddedSoftwareTracingSettings Settings;
    public readonly string GdbPath;

    /// <summary>The running statistical trace; null before StartTracing.</summary>
    public IStatisticalInstructionTracer Statistics { get; private set; }

    /// <summary>The last error the tracer reported; null while there was none.</summary>
    public Exception LastError { get; private set; }

    public InstructionTraceSession(string elfFile, DebuggerSession session, IInstructionTracer tracer, EmbeddedSoftwareTracingSettings settings, string gdbPath)
    {
        ElfFile = elfFile;
        Session = session;
        Tracer = tracer ?? throw new ArgumentNullException(nameof(tracer));
        Settings = settings;
        GdbPath = gdbPath;
        Tracer.Exception += OnTracerException;
    }

    void OnTracerException(Exception ex)
    {
        LastError = ex;
        Logger.Log3.WriteLine("Instruction tracing error: " + ex.Message);
    }

    /// <summary>Starts collecting statistics; a trace already running is kept.</summary>
    public void StartTracing()
    {
        if (Statistics != null)
            return;
        try
        {
            Statistics = Tracer.StartStatisticalTracing();
        }
        catch (Exception ex)
        {
            OnTracerException(ex);
        }
    }

    public void Dispose()
    {
        Tracer.Exception -= OnTracerException;
        var statistics = Statistics;
        Statistics = null;
        if (statistics != null)
        {
            statistics.Stop();
            statistics.Dispose();
        }
        Tracer.Dispose();
    }
}
