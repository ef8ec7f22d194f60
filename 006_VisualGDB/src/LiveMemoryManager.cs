/*
 * Polls a set of memory ranges (ManagedLiveVariable) on one background thread and caches their
 * values. Each pass builds aligned read requests for every eligible variable and runs them as one
 * batch through LiveMemoryHost. It counts finished blocks per variable and commits a variable's
 * buffer only when every block finished. It then raises the completion events and a status
 * message. Session stop and command events set the stopped flag and wake the loop, which otherwise
 * waits out the configured interval. ReadMemory and GetValue answer either from values cached by
 * polling or by reading the host directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VisualGDB.Common_GUI.WPF;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDBExtensibility.LiveWatch;

public class LiveMemoryManager : ILiveMemoryService, ILiveMemoryManager, IDisposable
{
    LiveMemoryHost _Host;
    /// <summary>
    /// Wakes Loop before its wait ends. It is set on stop, on resume, by TriggerUpdate, when a
    /// variable is unsuspended, and by Dispose.
    /// </summary>
    readonly AutoResetEvent _LoopEvent = new AutoResetEvent(false);
    /// <summary>
    /// The exchange in StartUpdateThread uses this flag to start at most one polling thread.
    /// </summary>
    int _LoopStarted = 0;
    int _StopCount = 0;
    bool _IsTargetStopped = false;
    bool _Disposed = false;

    public event EventHandler<LiveVariablesUpdatedEventArgs> LiveVariableUpdatingCompleted;

    public LiveMemoryManager(LiveMemoryHost host, DebuggerSession session)
    {
        _Host = host;
        if(session != null)
        {
            session.StopReported += Session_StopReported;
            session.CommandIntercepted += Session_CommandIntercepted;
        }
    }

    void Session_CommandIntercepted(GdbSession arg1, bool arg2)
    {
        _IsTargetStopped = false;
        _LoopEvent.Set();
    }

    void Session_StopReported(GdbSession arg1, StopRecord arg2)
    {
        _IsTargetStopped = true;
        _StopCount++;
        _LoopEvent.Set();
    }

    public event EventHandler<LiveVariablesUpdatedEventArgs> UpdateLiveVariableGUI;

    public event Action<BasicStatusMessage> StatusChanged;
    /// <summary>
    /// Sent in place of the last loop status whenever a pass is suspended.
    /// </summary>
    BasicStatusMessage _DefaultStatus = new BasicStatusMessage(StatusReportType.Hint, "Live Watch are not updated because the target is stopped");
    BasicStatusMessage _LastLoopStatus;

    HashSet<ManagedLiveVariable> _Variables = new HashSet<ManagedLiveVariable>();

    /// <summary>
    /// Goes up once per pass and is stored in values committed by that pass. Direct reads store -1
    /// instead.
    /// </summary>
    private int _PollingGeneration = 0;

    public ILiveVariable CreateLiveVariable(ulong address, int size, string label, LiveVariableFlags flags = LiveVariableFlags.None)
    {
        // A size of zero is allowed; only negative sizes are rejected.
        if (size < 0)
            throw new ArgumentException("Live Variable size cannot be negative");

        // The first variable created starts the polling thread.
        StartUpdateThread();
        var variable = new ManagedLiveVariable(this, address, size, label, flags);
        lock (_Variables)
            _Variables.Add(variable);
        return variable;
    }

    public void TriggerUpdate()
    {
        _LoopEvent.Set();
    }

    void ReportStatus(Exception lastException, bool isSuspended)
    {
        // An exception replaces the stored loop status. When a pass is suspended, the default hint
        // is sent instead of that status.
        if (lastException != null)
            _LastLoopStatus = new BasicStatusMessage(lastException);

        if (isSuspended)
            StatusChanged?.Invoke(_DefaultStatus);
        else
            StatusChanged?.Invoke(_LastLoopStatus);
    }

    void Loop()
    {
        DateTime previousBlockLoopStarted = System.DateTime.Now;

        StatusChanged?.Invoke(new BasicStatusMessage("Starting Live Memory Engine...", -1));

        while (!_Disposed)
        {
            DateTime eventLoopStarted = DateTime.Now;
            int totalBlocks = 0;
            bool isSuspended = false;

            try
            {
                _PollingGeneration++;

                if (_IsTargetStopped)
                {
                    // Suspended while stopped if the setting turns stopped-updates off, unless the
                    // host was created with keepUpdatingWhenStopped set.
                    if (!HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.UpdateWhenStopped)
                        isSuspended = true;

                    // keepUpdatingWhenStopped overrides the global setting, so polling continues
                    // while the target is stopped.
                    if (_Host.keepUpdatingWhenStopped)
                        isSuspended = false;
                }

                ManagedLiveVariable[] liveVariables;

                lock (_Variables)
                {
                    // The snapshot is taken under the lock so the slow I/O below runs without
                    // holding it. While suspended only read-only variables qualify, and
                    // ManagedLiveVariable.IsReadOnly is always false, so a suspended pass polls
                    // nothing.
                    liveVariables = _Variables.ArrayWhere(v => !v.SuspendUpdating && (!isSuspended || v.IsReadOnly) && !v.IsDisposed);
                }

                List<ManagedLiveVariable> changed = new List<ManagedLiveVariable>();
                GridSize totals = new GridSize();

                if (liveVariables.Length > 0)
                {
                    List<AlignedIORequest> queries = new List<AlignedIORequest>();
                    foreach (var v in liveVariables)
                        queries.AddRange(v.CreateRequests());

                    AlignedIORequest[] allQueries = queries.ToArray();

                    // All variables' requests go out in one batch, so a small variable does not
                    // get its own round trip.
                    totals = _Host.ExecuteRequests(allQueries);

                    // The Tag set in CreateRequests routes each finished request back to its
                    // variable.
                    foreach (var q in allQueries)
                        if (q.Tag is ManagedLiveVariable li)
                            li.OnRequestCompleted(q);

                    // Each variable commits its buffer only if every one of its blocks completed.
                    // It is reported as changed only if its bytes differ from the previous value.
                    foreach (var v in liveVariables)
                        if (v.TryCompleteUpdate(_PollingGeneration, eventLoopStarted))
                            changed.Add(v);
                }

                totalBlocks = liveVariables.Length;

                // TotalBytes comes from the grid height and TotalBlocks from its width, as
                // returned by ExecuteRequests.
                var args = new LiveVariablesUpdatedEventArgs(_PollingGeneration, liveVariables.ToArray(), changed.ToArray(), new LiveVariablesStatistics
                {
                    TotalVariables = liveVariables.Length,
                    WaitTime = eventLoopStarted - previousBlockLoopStarted,
                    TotalQueryTime = System.DateTime.Now - eventLoopStarted,
                    TotalBytes = totals.Height,
                    TotalBlocks = totals.Width,
                    IsSuspended = isSuspended
                });

                LiveVariableUpdatingCompleted?.Invoke(this, args);

                // Handlers run on the dispatcher; the event is checked again there because a
                // handler may have been removed in the meantime.
                if (UpdateLiveVariableGUI != null)
                    HostHelpers.TryPostToDispatcher(() => UpdateLiveVariableGUI?.Invoke(this, args));

                ReportStatus(null, isSuspended);
            }
            catch (Exception ex)
            {
                Logger.Default.LogException(ex, "failed to update live variables");
                ReportStatus(ex, isSuspended);
            }

            if (_Disposed)
                break;
            else
            {
                previousBlockLoopStarted = DateTime.Now;

                int miliseconds = HostHelpers.AppServices.AppSettings.Embedded.LiveVariables.DefaultUpdateInterval;
                int elapsed = (int)(DateTime.Now - eventLoopStarted).TotalMilliseconds;
                // Example: interval 500 ms and a pass taking 120 ms gives a 380 ms wait, which
                // _LoopEvent can cut short. A pass longer than the interval starts the next one at
                // once, unless no variables were polled, in which case it waits 100 ms.
                if (elapsed < miliseconds)
                    _LoopEvent.WaitOne(miliseconds - elapsed);
                else if (totalBlocks == 0)
                    _LoopEvent.WaitOne(100);
            }
        }
    }

    /// <summary>
    /// The loop sees the flag after its current pass or wait and exits. Session event handlers stay
    /// subscribed.
    /// </summary>
    public void Dispose()
    {
        _Disposed = true;
        _LoopEvent.Set();
    }

    public LiveVariableValue ReadMemory(ulong address, int size, LiveVariableQueryMode queryMode)
    {
        // Takes the first registered variable whose cached value covers the whole range.
        if (queryMode != LiveVariableQueryMode.QueryDirectly)
        {
            LiveVariableValue cachedValue = new LiveVariableValue();

            lock (_Variables)
                foreach (var liveVariable in _Variables)
                {
                    cachedValue = liveVariable.GetCachedValue(address, size, 0);
                    if (cachedValue.IsValid)
                        break;
                }

            // On a cache miss, UseCacheOrReturnNull returns the invalid value. Other modes fall
            // through to a direct read, which throws if fewer than size bytes are read.
            if (cachedValue.IsValid || queryMode == LiveVariableQueryMode.UseCacheOrReturnNull)
                return cachedValue;
        }

        return new LiveVariableValue(DateTime.Now, -1, _Host.Read(address, size, false));
    }

    public void StartUpdateThread()
    {
        if (Interlocked.Exchange(ref _LoopStarted, 1) == 0)
            new Thread(Loop).Start();
    }

    class ManagedLiveVariable : ILiveVariable, IDisposable
    {
        readonly LiveMemoryManager _Owner;
        bool _SuspendUpdating;
        bool _IsDisposed;
        readonly DateTime _Created;
        DateTime _LastChangeTime;
        LiveVariableValue _LastValue;
        /// <summary>
        /// Reallocated for each pass, so bytes left from a pass that did not complete are dropped.
        /// _AlignedBlocks counts the requests of the current pass still not fully done.
        /// </summary>
        byte[] _PartialUpdateBuffer;
        int _AlignedBlocks;

        public ManagedLiveVariable(LiveMemoryManager owner, ulong address, int size, string label, LiveVariableFlags flags)
        {
            _Owner = owner;
            Label = label ?? $"0x{address:x8}";
            this.Address = address;
            this.Size = size;
            if ((flags & LiveVariableFlags.CreateSuspended) != 0)
                _SuspendUpdating = true;
        }

        public override string ToString()
        {
            var label = this.Label;
            if (SuspendUpdating)
                label += " [suspended]";
            return label;
        }

        public string Label { get; }

        public ulong Address { get; }

        public int Size { get; }

        /// <summary>
        /// Unsuspending wakes the loop so the variable is read without waiting out the interval.
        /// </summary>
        public bool SuspendUpdating { get { return _SuspendUpdating; } set { _SuspendUpdating = value; if (!value) _Owner._LoopEvent.Set(); } }
        public bool IsReadOnly => false;
        public bool IsDisposed { get => _IsDisposed; private set { _IsDisposed = value; } }
        public DateTime LastChangeTime => _LastChangeTime;

        public void Dispose()
        {
            IsDisposed = true;
            lock (_Owner._Variables)
                _Owner._Variables.Remove(this);
        }

        public LiveVariableValue GetValue(LiveVariableQueryMode queryMode)
        {
            bool forceQuery = false;
            // UseCacheIfAvailable reads only when no valid value is cached and QueryDirectly
            // always reads. Any other mode returns the cached value, even if it is invalid.
            switch (queryMode)
            {
                case LiveVariableQueryMode.UseCacheIfAvailable:
                    forceQuery = !_LastValue.IsValid;
                    break;
                case LiveVariableQueryMode.QueryDirectly:
                    forceQuery = true;
                    break;
            }
            if (forceQuery)
            {
                var data = _Owner._Host.Read(Address, Size, false) ?? throw new Exception(string.Format("Failed to read data at 0x{0:x8}", Address));
                UpdateValue(data, -1, DateTime.Now, false);
            }

            return _LastValue;
        }

        public void SetValue(byte[] value)
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            _Owner._Host.Write(Address, value);
            // Reading back after the write refreshes the cache and LastChangeTime with what the
            // target actually holds.
            this.GetValue(LiveVariableQueryMode.QueryDirectly);
        }

        internal bool UpdateValue(byte[] data, int generation, DateTime timestamp, bool fromPolling)
        {
            if (data == null)
                return false;

            bool changed = false;
            byte[] previous = _LastValue.Value;
            // The first value ever stored has nothing to compare against, so it does not count as
            // a change and LastChangeTime stays at its default until the bytes later differ.
            if (previous != null)
            {
                if (previous.Length != data.Length)
                    changed = true;
                else
                {
                    for (int i = 0; i < data.Length; i++)
                    {
                        if (previous[i] != data[i])
                        {
                            changed = true;
                            break;
                        }
                    }
                }
            }

            _LastValue = new LiveVariableValue(timestamp, generation, data);
            if (changed)
                _LastChangeTime = timestamp;
            return changed;
        }

        internal AlignedIORequest[] CreateRequests()
        {
            _PartialUpdateBuffer = new byte[Size];
            AlignedIORequest[] requests = _Owner._Host.CreateRequests(Address, LiveMemoryIODirection.Read, _PartialUpdateBuffer, 0, _PartialUpdateBuffer.Length, null);
            _AlignedBlocks = requests.Length;
            for (int i = 0; i < requests.Length; i++)
                requests[i].Tag = this;
            return requests;
        }

        internal void OnRequestCompleted(AlignedIORequest rq)
        {
            // A partly done request leaves the count above zero, so TryCompleteUpdate skips this
            // variable for the whole pass.
            if (rq.WordsDone == rq.WordCount)
                _AlignedBlocks--;
        }

        internal bool TryCompleteUpdate(int generation, DateTime queryStarted)
        {
            // The exchange hands over the buffer and clears it, so a second call in the same pass
            // commits nothing. The result is true only when the bytes changed.
            return _AlignedBlocks == 0 && _PartialUpdateBuffer != null && UpdateValue(Interlocked.Exchange(ref _PartialUpdateBuffer, null), generation, queryStarted, true);
        }

        public LiveVariableValue GetCachedValue(ulong address, int size, int minGeneration)
        {
            ulong end = Address + (uint)Size;
            // Example: variable at 0x1000 size 8 gives end 0x1008. A query for 0x1004 size 4 ends
            // at 0x1008, so it is served from offset 4, while 0x1006 size 4 is rejected.
            if (address >= Address && address <= end && address + (uint)size <= end)
            {
                LiveVariableValue value = _LastValue;
                // ReadMemory passes 0, so values stored by direct reads (generation -1) are never
                // served from the cache; only values committed by polling passes are.
                if (value.IsValid && value.Generation > minGeneration)
                {
                    int offset = (int)(address - Address);
                    // Guards against a stored value shorter than the variable's declared Size.
                    if (offset + size > value.Value.Length)
                    {
                        Logger.Default.WriteLine(string.Format("Found incomplete cached data block for live variable at 0x{0:x8}. Expected {1} bytes, got {2} bytes.", address, Size, size));
                        return default(LiveVariableValue);
                    }

                    byte[] result = new byte[size];
                    Array.Copy(value.Value, offset, result, 0, size);
                    return new LiveVariableValue(value.Timestamp, value.Generation, result);
                }
            }

            return default(LiveVariableValue);
        }
    }
}
