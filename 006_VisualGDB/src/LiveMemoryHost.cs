/*
 * Reads and writes target memory through an ILiveMemoryEvaluator and builds the LiveMemoryManager
 * that shares it. Each range is split into block-aligned requests by AlignedIOHelpers and run
 * through the evaluator, which is started on first use. Requests that do not finish become
 * exceptions, except that a partial read may return a shorter buffer. SetName stores a name and
 * asks the evaluator to break the target. While the name is set, ApplyStopReason gives a
 * SignalReceived stop that name, and any stop reported by the session clears it.
 */
using System;
using System.Threading;
using BSPEngine;
using GDBController;

public class LiveMemoryHost : IDisposable, EvaluationResult, IMemoryAccessor, IBuildTargetHost
{
    ILiveMemoryEvaluator _Evaluator;
    LiveMemoryManager _Manager;
    string _BreakRequestName;
    readonly DebuggerSession _Session;
    public readonly bool keepUpdatingWhenStopped;
    readonly bool _OwnsEvaluator;
    /// <summary>
    /// Stays 0 until the first Start call, then 1 for the rest of the object's life.
    /// </summary>
    int _Started;

    public LiveMemoryManager Manager
    {
        get { return _Manager; }
        private set { _Manager = value; }
    }

    readonly object _StartLock = new object();

    public LiveMemoryHost(DebuggerSession session, ILiveMemoryEvaluator evaluator, bool keepUpdatingWhenStopped, bool ownsEvaluator = true)
    {
        _Session = session;
        this.keepUpdatingWhenStopped = keepUpdatingWhenStopped;
        _OwnsEvaluator = ownsEvaluator;
        // The null check runs before the LineTransferred subscription, so a null evaluator fails
        // with ArgumentNullException rather than a null dereference.
        _Evaluator = evaluator ?? throw new ArgumentNullException("evaluator");
        evaluator.LineTransferred += LogMemoryTransfer;
        if (session != null)
            session.StopReported += Session_StopReported;
        Manager = new LiveMemoryManager(this, session);
    }

    static void LogMemoryTransfer(string line, bool isError)
    {
        Logger.Log3.WriteLine(line);
    }

    void Session_StopReported(GdbSession session, StopRecord record)
    {
        _BreakRequestName = null;
    }

    public DebuggerSession Host => _Session;

    public void Start()
    {
        lock (_StartLock)
        {
            // The exchange lets only the first caller start the evaluator. If that start throws,
            // the error is shown on the dispatcher and _Started stays 1, so later calls do not try
            // again.
            if (Interlocked.Exchange(ref _Started, 1) == 0)
            {
                try
                {
                    _Evaluator.Start();
                }
                catch (Exception ex)
                {
                    HostHelpers.TryPostToDispatcher(() => MessageDialogs.HandleException(ex));
                }
            }
        }
    }

    public GridSize ExecuteRequests(AlignedIORequest[] requests)
    {
        return ExecuteRequests(requests, AlignedIOMode.Default);
    }

    public GridSize ExecuteRequests(AlignedIORequest[] requests, AlignedIOMode mode)
    {
        // A null or empty batch returns an empty GridSize and does not start the evaluator.
        if (requests == null || requests.Length == 0)
            return default(GridSize);

        Start();
        return AlignedIOHelpers.ExecuteRequests(_Evaluator, requests, mode);
    }

    public AlignedIORequest[] CreateRequests(ulong address, LiveMemoryIODirection direction, byte[] buffer, int offset, int size, object tag = null)
    {
        return AlignedIOHelpers.SplitIntoBlockAlignedRequests(_Evaluator.SupportedAccessSizes, address, direction, buffer, offset, size, tag);
    }

    public byte[] Read(ulong address, int size, bool allowPartial = false)
    {
        byte[] buffer = new byte[size];
        AlignedIORequest[] requests = CreateRequests(address, allowPartial ? LiveMemoryIODirection.PartialRead : LiveMemoryIODirection.Read, buffer, 0, size, null);
        ExecuteRequests(requests);

        int bytesDone = 0;
        string error = null;
        foreach (AlignedIORequest rq in requests)
        {
            // A request of 4 words of 4 bytes with 3 words done adds 12. The loop stops at the
            // first incomplete request, so later requests are not counted even if they succeeded.
            bytesDone += rq.WordsDone * rq.WordSize;
            if (rq.WordsDone != rq.WordCount)
            {
                error = rq.ErrorDetails;
                break;
            }
        }

        if (bytesDone != size)
        {
            // Example: size 16, the first request completes 8 bytes and the second fails, so a
            // partial read returns an 8-byte buffer. With nothing read, or allowPartial off, it
            // throws instead.
            if (allowPartial && bytesDone > 0)
                Array.Resize(ref buffer, bytesDone);
            else
                throw new Exception(error ?? string.Format("failed to read {0} bytes at 0x{1:x8}", size, address));
        }

        return buffer;
    }

    public void Write(ulong address, byte[] data)
    {
        WriteSegment(address, data, data.Length);
    }

    public void WriteSegment(ulong address, byte[] data, int size)
    {
        Start();
        AlignedIORequest[] requests = CreateRequests(address, LiveMemoryIODirection.Write, data, 0, size, null);
        ExecuteRequests(requests);
        foreach (AlignedIORequest rq in requests)
        {
            // Requests before the failing one may already have been written to the target.
            if (rq.WordsDone != rq.WordCount)
                throw new Exception(rq.ErrorDetails ?? string.Format("failed to write memory at 0x{0:x8}", rq.Address));
        }
    }

    public bool IsActive => (Host?.HasDeferredStop ?? false) || _BreakRequestName != null;

    public void Dispose()
    {
        Manager?.Dispose();
        Manager = null;
        if (_OwnsEvaluator)
            ActionDisposable.DisposeAndClear(ref _Evaluator);
    }

    public void SetName(string name)
    {
        _BreakRequestName = name;
        // If the evaluator cannot cause a break, the target is resumed and the name stays set.
        if (!_Evaluator.TryCauseBreak())
            Host.ResumeExecution();
    }

    public void ApplyStopReason(StopRecord record, ref StopEventInfo result)
    {
        // Only SignalReceived stops are renamed; other stop reasons keep the result they came
        // with.
        if (record.Reason == KnownStopReason.SignalReceived)
        {
            string name = _BreakRequestName;
            if (name != null)
                result = new StopEventInfo.Named(record.ThreadId, StopEventKind.Custom, name);
        }
    }
}
