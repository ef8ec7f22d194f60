/*
 * Handles breakpoints and stops for a GDB/MI debugger session, and holds small helper types for
 * address ranges, variable-object child counts and per-session breakpoint lists. The session part
 * arms a stop workaround when stepping and feeds it each stop, and on resume deletes the
 * breakpoint held in current once. The nested BreakpointManager subscribes to the session's output
 * and before-stop events. On each stop it works out which breakpoint or catchpoint was hit, counts
 * the hit and drops one-shot breakpoints, then passes follow-up GDB commands to new threads that
 * hold a command scope taken from the stop. Reads and writes of breakpointsById lock the
 * dictionary, and edits to a breakpoint run inside a scope from host.RequestStopLease.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using static MiResultParser;

public partial class DebuggerSession : GdbSessionBase
{
    /// <summary>
    /// Public and writable, so the product name in the name-only breakpoint warning from
    /// InsertBreakpoint can be changed for the whole process.
    /// </summary>
    public static string GlobalPrefix = "VisualGDB";

    /// <summary>
    /// The base check runs first. The pending breakpoint in current is then deleted only when stop
    /// notification is off and no hidden step is pending. Interlocked.Exchange hands the breakpoint
    /// to a single caller and nulls the field in the same step, so two resumes racing here delete
    /// it at most once.
    /// </summary>
    protected override void CheckResumeInterceptors(ref bool result, bool flag)
    {
        base.CheckResumeInterceptors(ref result, flag);
        notifier.Clear();
        if (!CanNotifyStop && !HiddenStepPending)
        {
            var bp = Interlocked.Exchange(ref current, null);
            if (bp != null)
                Options.DeleteBreakpoint(bp);
        }
    }

    /// <summary>
    /// An empty hook: by default nothing is done and text keeps its value. Overrides may rewrite
    /// text through the ref parameter for breakpoint number.
    /// </summary>
    public virtual void OnBreakpointUpdated(int number, ref string text)
    {
    }

    /// <summary>
    /// Returns null by default, meaning no location text. Overrides supply the text for a symbol.
    /// </summary>
    public virtual string GetLocationText(MiSession.Symbol symbol) { return null; }

    /// <summary>
    /// Deletes the breakpoint held in current, if there is one, and clears the field. Unlike
    /// CheckResumeInterceptors it does this with a plain read and write rather than an atomic
    /// exchange.
    /// </summary>
    public void GetThreads()
    {
        if (current != null)
        {
            Options.DeleteBreakpoint(current);
            current = null;
        }
    }

    /// <summary>
    /// Only Step and Next arm the workaround with false, and only Finish arms it with true. Other
    /// step kinds go straight to the base without arming it. Arming always happens before the base
    /// call sends the step.
    /// </summary>
    public override bool ExecuteStep(MiSession.StepKind2 kind, int threadId, bool flag, out string error)
    {
        if (stopWorkaround != null)
        {
            if (kind == MiSession.StepKind2.Step || kind == MiSession.StepKind2.Next)
                stopWorkaround.Arm(this, threadId, false);
            else if (kind == MiSession.StepKind2.Finish)
                stopWorkaround.Arm(this, threadId, true);
        }
        return base.ExecuteStep(kind, threadId, flag, out error);
    }

    /// <summary>
    /// The base fills in the stop first. If a continue is already queued, the workaround only
    /// starts watching the stopped thread. Otherwise it is told of the stop with its reason and the
    /// breakpoint index.
    /// </summary>
    protected override void PopulateStopInfo(StopRecord record, StopEvent stopEvent)
    {
        base.PopulateStopInfo(record, stopEvent);
        if (stopWorkaround == null)
            return;

        if (HasQueuedContinue())
        {
            stopWorkaround.StartWatch(this, record.StoppedThreadId);
            return;
        }

        stopWorkaround.OnStopped(this, record.StoppedThreadId, record.StopReason, stopEvent.Index);
    }

    /// <summary>
    /// Keeps the text up to and including its last double quote and decodes that prefix as a C
    /// string. For example, "ab" x keeps "ab", which ExtractCString then decodes. Null text, or
    /// text with no quote, comes back unchanged.
    /// </summary>
    public static string TrimAfterLastQuote(string text)
    {
        if (text != null)
        {
            int index = text.LastIndexOf('"');
            if (index != -1)
                return GdbSession.ExtractCString(text.Substring(0, index + 1));
        }
        return text;
    }

    /// <summary>
    /// Only sets the flag. The private setter is the one way to change it again, so outside code
    /// cannot clear it here.
    /// </summary>
    public void Pause()
    {
        IsPaused = true;
    }

    public bool IsPaused
    {
        get { return paused; }
        private set { paused = value; }
    }

    public virtual bool IsAsync
    {
        get { return isAsync; }
    }

    /// <summary>
    /// Stores the caller's list reference without copying it, so later edits to that list reach
    /// Options.
    /// </summary>
    public void SetAddressFilters(List<AddressFilter> filters)
    {
        Options.addressFilters = filters;
    }

    /// <summary>
    /// Acts only when GDB reports "breakpoint always-inserted" as on, compared without regard to
    /// case. It then rereads the breakpoint table, keeps the active breakpoints and returns the
    /// IDisposable from DisableBreakpoints. In every other case, including no active breakpoints,
    /// it returns null, which a using statement accepts.
    /// </summary>
    protected IDisposable BeginAlwaysInserted()
    {
        if (StringComparer.InvariantCultureIgnoreCase.Compare(GetGdbSetting("breakpoint always-inserted"), "on") == 0)
        {
            var live = DataExtensions.ArrayWhere(Options.GetBreakpoints(true), b => b.IsActive);
            if (!DataExtensions.IsNullOrEmpty(live))
                return Options.DisableBreakpoints(live);
            return null;
        }
        return null;
    }

    /// <summary>
    /// A half-open address range. Start2 is inside it and End is not.
    /// </summary>
    public struct AddressFilter
    {
        public readonly ulong Start2;
        public readonly ulong End;

        public AddressFilter(ulong start, ulong end)
        {
            Start2 = start;
            End = end;
        }

        /// <summary>
        /// With Start2 = 0x1000 and End = 0x2000, 0x1FFF is inside and 0x2000 is not. When End is
        /// not greater than Start2, no address is inside.
        /// </summary>
        public bool Contains2(ulong address)
        {
            return address >= Start2 && address < End;
        }
    }

    /// <summary>
    /// Packs a variable object's child count into one int. Zero or more is a real count, -1 means
    /// unknown and -2 means the count is dynamic.
    /// </summary>
    public struct ChildCount
    {
        private const int UnknownCount = -1;
        private const int DynamicCount = -2;
        private int childCount;

        /// <summary>
        /// A null tuple gives unknown. A missing numchild also gives unknown, unless dynamic is
        /// above zero. A count of zero or less combined with a positive dynamic becomes
        /// DynamicCount. So numchild=0 with dynamic=1 gives -2, while numchild=3 with dynamic=1
        /// stays 3.
        /// </summary>
        public ChildCount(MiTuple info)
        {
            if (info == null)
            {
                childCount = UnknownCount;
                return;
            }
            int dynamic = info.GetIntOrDefault("dynamic", UnknownCount);
            childCount = info.GetIntOrDefault("numchild", UnknownCount);
            if (childCount <= 0 && dynamic > 0)
                childCount = DynamicCount;
        }

        /// <summary>
        /// Stores the raw value, so passing -1 or -2 gives the unknown or dynamic state.
        /// </summary>
        public ChildCount(int count)
        {
            childCount = count;
        }

        public bool IsUnknown { get { return childCount == UnknownCount; } }
        public bool IsDynamic { get { return childCount == DynamicCount; } }
        public bool HasNoChildren { get { return childCount == 0; } }
        /// <summary>
        /// Clamps the markers to zero: unknown and dynamic both report 0 children here.
        /// </summary>
        public int ChildCount2 { get { return Math.Max(0, childCount); } }
    }

    public class VariableObject
    {
        public readonly string DisplayName;
        internal readonly GdbSession.ThreadContext Frame;
        public readonly int Index;
        public readonly string Expression;
        public readonly string Type3;
        private SourceEntry2 entry;
        public readonly string Value;
        public ChildDescriptor Info;
        public Dictionary<int, VariableObject> Children;
        public readonly bool IsDynamicNode;

        /// <summary>
        /// When a tracked object is collected, the finalizer marks its entry in the owner's
        /// sourceEntries as invalidated rather than removing it from the list.
        /// </summary>
        ~VariableObject()
        {
            if (entry != null)
                entry.Invalidated = true;
        }

        /// <summary>
        /// IsDynamicNode is true only when info has dynamic equal to 1. A null info gives false,
        /// because null compared with 1 is false. On an untagged GDB version each double quote is
        /// escaped, so a"b becomes a\"b. On a tagged version the expression is kept as it is. Only
        /// tracked objects add an entry to the owner's list.
        /// </summary>
        internal VariableObject(DebuggerSession owner, string expression, string type, bool track, GdbSession.ThreadContext frame, int index, MiTuple info)
        {
            Frame = frame;
            Index = index;
            Expression = expression;
            IsDynamicNode = info?.GetIntOrDefault("dynamic", 0) == 1;
            if (owner.Version.IsTagged)
                DisplayName = expression;
            else
                DisplayName = expression.Replace("\"", "\\\"");
            Type3 = type;
            if (track)
            {
                // Writes to owner.sourceEntries take a lock on the list itself, so they share one lock
                // with any other code that locks the list.
                lock (owner.sourceEntries)
                {
                    var newEntry = new SourceEntry2 { Name = DisplayName };
                    entry = newEntry;
                    owner.sourceEntries.Add(newEntry);
                }
            }
        }

        public struct ChildDescriptor
        {
            public string Name;
            public string DetailValue;
            public ChildCount ChildInfo;
        }
    }

    /// <summary>
    /// Pairs a display name with a flag that a VariableObject's finalizer sets. Instances live in
    /// the owner's sourceEntries list.
    /// </summary>
    private class SourceEntry2
    {
        public string Name;
        public bool Invalidated;
    }

    public class RegisterState
    {
        public int PointerSize;
        public int Offset;
        public int Flags;
        public int Generation;
        public int Attribute;
        public int Hash;
        public int Bits;
        public int Extent;
        public int Depth;
        public int Count;

        /// <summary>
        /// The width in bytes that values of a type without a known size are read with: that of int.
        /// </summary>
        public int Settings { get { return Offset; } }
    }

    public abstract class BreakpointProvider
    {
        public abstract MiSession.Symbol FindBreakpointByPath(string path);
        public abstract MiSession.Symbol FindBreakpointByAddress(ulong address);
        public abstract void Attach(DebuggerSession session);

        /// <summary>
        /// Returns a copy made under the list's own lock, so callers can walk it without holding
        /// the lock. Returns null when the field is null.
        /// </summary>
        public List<MiSession.Symbol> Snapshot()
        {
            var list = breakpoints;
            if (list == null)
                return null;
            lock (list)
                return new List<MiSession.Symbol>(list);
        }

        /// <summary>
        /// Subclasses must lock this list when they change it, so that Snapshot sees a consistent
        /// list.
        /// </summary>
        protected List<MiSession.Symbol> breakpoints = new List<MiSession.Symbol>();
    }

    public partial class BreakpointManager
    {
        private DebuggerSession host;
        private PendingCommandScope pendingCommand;
        private BreakpointsChangedHandler breakpointsChanged;
        private bool warnedNameOnly;
        /// <summary>
        /// Handlers are kept as a multicast delegate.
        /// </summary>
        private Action<BreakpointLocation, Breakpoint2> breakpointCreatedHandlers;
        private EventHandler<BreakpointEventArgs> breakpointStateChangedHandlers;
        private BreakpointSlots catchpointSlots;
        internal List<AddressFilter> addressFilters;
        private CatchpointSummary lastCatchpoints;
        /// <summary>
        /// Keyed by GDB breakpoint number. Every read and write in this class locks the dictionary
        /// itself.
        /// </summary>
        private Dictionary<int, Breakpoint3> breakpointsById = new Dictionary<int, Breakpoint3>();
        private SharedLibraryList sessionState = new SharedLibraryList();
        /// <summary>
        /// Counts output records since the shared-library-event message. It starts at int.MaxValue,
        /// as an unsigned value, so that OnStopped's check for 1 does not fire until the message
        /// has reset it to 0.
        /// </summary>
        private uint stopCounter = int.MaxValue;
        private HashSet<AddressFilter> activeAddressFilters = new HashSet<AddressFilter>();

        public IDisposable CreateScope(GdbSession.BreakpointEventArgs args)
        {
            return new PendingCommandScope(this, args);
        }

        /// <summary>
        /// Exposes the session's SharedLibraryList as a BreakpointProvider.
        /// </summary>
        public BreakpointProvider Provider
        {
            get { return sessionState; }
        }

        /// <summary>
        /// The add and remove accessors are lock-free. Each one rebuilds the delegate from the
        /// value it read and swaps it in only if the field still holds that value, and it retries
        /// if another thread changed it in between. The handlers are the ones
        /// NotifyBreakpointsChanged invokes with the changed breakpoints.
        /// </summary>
        public event BreakpointsChangedHandler BreakpointHit
        {
            add
            {
                BreakpointsChangedHandler current, updated;
                do
                {
                    current = breakpointsChanged;
                    updated = (BreakpointsChangedHandler)Delegate.Combine(current, value);
                }
                while (Interlocked.CompareExchange(ref breakpointsChanged, updated, current) != current);
            }
            remove
            {
                BreakpointsChangedHandler current, updated;
                do
                {
                    current = breakpointsChanged;
                    updated = (BreakpointsChangedHandler)Delegate.Remove(current, value);
                }
                while (Interlocked.CompareExchange(ref breakpointsChanged, updated, current) != current);
            }
        }

        /// <summary>
        /// Subscribes to the host's output and before-stop events. No code here unsubscribes.
        /// </summary>
        internal BreakpointManager(DebuggerSession owner)
        {
            host = owner;
            host.OutputReceived += OnConsoleOutput;
            host.BeforeStop += OnStopped;
        }

        private void OnStopped(GdbSession gdbSession, StopEvent stopEvent)
        {
            MiRecord record = stopEvent.Origin;
            IAsyncOperation operation = stopEvent.Frame;
            GDBController.KnownStopReason reason = stopEvent.StopReason;
            // The pending library requests are copied and the queue is cleared, so each request is
            // handled by exactly one stop.
            BreakpointRequest2[] requests = host.breakpointRequests.ToArray();
            host.breakpointRequests.Clear();

            // A library stop is one with the SharedLibraryEvent reason, or one where exactly one
            // output record has come since the library-event message. For such a stop the
            // breakpoint table is reread and symbols are loaded on a new thread. The scope is
            // handed to the thread and disposed there, so it stays open until that work ends.
            if (stopCounter == 1u || reason == GDBController.KnownStopReason.SharedLibraryEvent)
            {
                CommandScope scope = operation.Begin(stopEvent.Index == -1);
                new Thread(() =>
                {
                    RecordLibraryEvents(requests);
                    OnSharedLibrariesLoaded(scope, requests);
                }).Start();
            }
            else if (requests.Length != 0)
            {
                // Any other stop that has queued library requests only records them, again holding
                // the scope until the thread ends.
                CommandScope scope = operation.Begin(false);
                new Thread(() =>
                {
                    using (scope)
                        RecordLibraryEvents(requests);
                }).Start();
            }

            sessionState.StartLoadingInBackground(operation, host);

            int number = -1;
            // For a normal breakpoint, the number is the stop's index.
            if (reason == GDBController.KnownStopReason.Breakpoint && record != null && record.Results != null)
            {
                number = stopEvent.Index;
            }
            else if (reason == GDBController.KnownStopReason.DataBreakpoint && record != null && record.Results != null)
            {
                // For a watchpoint the number is taken from the first result tuple whose key ends
                // in "pt", as in GDB/MI's wpt, and that carries a number field.
                if (record.Results.Entries != null)
                {
                    foreach (var pair in record.Results.Entries)
                    {
                        if (pair.Key.EndsWith("pt"))
                        {
                            var tuple = pair.Value as MiTuple;
                            if (tuple != null && tuple.Entries?.ContainsKey("number") == true)
                            {
                                number = tuple.GetIntOrDefault("number", -1);
                                break;
                            }
                        }
                    }
                }
            }

            // In async mode a breakpoint can show up as a signal stop. When the frame address
            // matches a known breakpoint, the stop is reported as that breakpoint instead.
            if (number == -1 && reason == GDBController.KnownStopReason.SignalReceived && host.IsAsync)
            {
                ulong address;
                if (record?.Results != null && record.Results.TryGetULong("frame.addr", out address))
                {
                    lock (breakpointsById)
                    {
                        foreach (var pair in breakpointsById)
                        {
                            if (pair.Value.MatchesAddress(address))
                            {
                                number = pair.Key;
                                stopEvent.StopReason = GDBController.KnownStopReason.Breakpoint;
                                break;
                            }
                        }
                    }
                }
            }

            if (number != -1)
            {
                Breakpoint3 hit;
                stopEvent.Index = number;
                // Temporary breakpoints, and those GDB reports with disposition del, are removed
                // from the dictionary on their hit. GDB deletes such breakpoints itself.
                lock (breakpointsById)
                {
                    breakpointsById.TryGetValue(number, out hit);
                    string disposition = record?.GetResult("disp")?.AsString();
                    if (hit != null)
                    {
                        if (hit.isTemporary || disposition == "del")
                            breakpointsById.Remove(number);
                    }
                }

                // For a number that is not in the dictionary, the catchpoint names are searched.
                // There is no break, so the last matching name sets the message. The method
                // returns whether or not a match is found.
                if (hit == null)
                {
                    if (catchpointSlots.ByName != null)
                    {
                        foreach (var pair in catchpointSlots.ByName)
                        {
                            if (pair.Value.Number == number)
                            {
                                stopEvent.StopReason = GDBController.KnownStopReason.Catchpoint;
                                stopEvent.Message = "Catchpoint triggered: " + pair.Key;
                            }
                        }
                    }
                    return;
                }

                // The hit is counted before any follow-up work. A breakpoint that needs syncing or
                // stepping returns early, without setting stopEvent.Context.
                hit.IncrementHitCount();
                // The breakpoint's settings are reapplied on a new thread, inside the stop's
                // scope.
                if (hit.NeedsSync)
                {
                    CommandScope scope = operation.Begin(false);
                    new Thread(() =>
                    {
                        using (scope)
                            hit.ApplyToDebugger(host, scope);
                    }).Start();
                    return;
                }
                // A breakpoint with a step mode issues that step from the hit thread, so the stop
                // leads straight into the step.
                if (hit.Mode != StepMode.None)
                {
                    CommandScope scope = operation.Begin(false);
                    int threadId = stopEvent.Thread.Id;
                    new Thread(() =>
                    {
                        // The step is queued while the stop is held and goes out when the hold ends.
                        using (scope)
                        {
                            string error;
                            host.ExecuteStep(StepKindOf(hit.Mode), threadId, false, out error);
                        }
                    }).Start();
                    return;
                }
                // Only a plain hit reaches this line and attaches the breakpoint to the stop
                // event.
                stopEvent.Context = hit;
            }
        }

        // Library loads and unloads reported since the last stop go into the list of loaded modules.
        private void RecordLibraryEvents(BreakpointRequest2[] libraries)
        {
            foreach (BreakpointRequest2 library in libraries)
                HandleSharedLibraryEvent(library);
        }

        /// <summary>
        /// StepInstruction and Finish map to their own kinds. Every other mode, None included, maps
        /// to Step.
        /// </summary>
        private static MiSession.StepKind2 StepKindOf(StepMode mode)
        {
            switch (mode)
            {
                case StepMode.StepInstruction:
                    return MiSession.StepKind2.StepInstruction;
                case StepMode.Finish:
                    return MiSession.StepKind2.Finish;
                default:
                    return MiSession.StepKind2.Step;
            }
        }

        /// <summary>
        /// Disposes the scope it is given once done. The breakpoint table is always refreshed
        /// first. Symbol loading is only considered when a SolibFilter is set, and only for enabled
        /// libraries that have a name.
        /// </summary>
        private void OnSharedLibrariesLoaded(CommandScope scope, BreakpointRequest2[] libraries)
        {
            using (scope)
            {
                NotifyBreakpointsChanged(scope);
                SharedLibrarySymbolPolicy policy = host.SolibFilter;
                if (policy != null && libraries != null)
                {
                    foreach (var library in libraries)
                    {
                        if (library.IsEnabled && library.Function != null)
                        {
                            // Backslashes are doubled because the GDB CLI reads them as escapes,
                            // so C:\lib\a.so is sent as C:\\lib\\a.so. A library the policy
                            // rejects gets a message instead of a command.
                            if (policy.ShouldLoadSymbols(library.Function))
                                host.ExecuteCliCommand("sharedlibrary {0}", new object[] { library.Function.Replace("\\", "\\\\") });
                            else
                                host.HandleAsyncRecord("Skipping symbol loading for " + library.Function + " due to project configuration...", true, TokenKind.Whitespace, null, DateTime.Now);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Any exception from reading the table is swallowed and treated as no change. Handlers are
        /// called only when at least one breakpoint changed.
        /// </summary>
        public void NotifyBreakpointsChanged(CommandScope scope)
        {
            List<Breakpoint2> changed = null;
            try
            {
                changed = ReadBreakpointTable();
            }
            catch
            {
            }
            if (!DataExtensions.IsNullOrEmpty(changed))
                breakpointsChanged?.Invoke(changed, scope, true);
        }

        /// <summary>
        /// With refresh set, the table reread updates the locations of known breakpoints. Its
        /// return value is discarded. The result is a copy of the tracked breakpoints taken under
        /// the lock.
        /// </summary>
        public Breakpoint2[] GetBreakpoints(bool refresh)
        {
            if (refresh)
                ReadBreakpointTable();
            lock (breakpointsById)
                return breakpointsById.Values.ToArray();
        }

        private List<Breakpoint2> ReadBreakpointTable()
        {
            var result = new List<Breakpoint2>();
            // When the target's breakpoint notifications are reliable, GDB is not queried and the
            // result is empty.
            if (host.Settings.Features.ReliableBreakpointNotifications)
                return result;

            MiRecord record = host.ExecuteDoneCommand("-break-list", new object[0]);
            if (record == null)
                return result;

            IEnumerable items = null;
            // The rows are normally the list under BreakpointTable.body. Only when body is missing
            // does the code fall back to the named pairs of a BreakpointTable tuple.
            MiValue table = record.GetResult("BreakpointTable.body");
            if (table is MiList)
                items = ((MiList)table).Items;
            else if (table == null)
            {
                table = record.GetResult("BreakpointTable");
                if (table is MiTuple)
                    items = ((MiTuple)table).OrderedPairs;
            }

            if (items != null)
            {
                var entries = new List<MiNamedValue>();
                // Both bare tuples and named tuples are kept. Bare tuples are wrapped with a null
                // name so that all rows share one type.
                foreach (object item in items)
                {
                    var named = item as MiNamedValue;
                    if (named == null)
                    {
                        if (item is MiTuple)
                            entries.Add(new MiNamedValue(null, (MiValue)item));
                    }
                    else if (named.Value is MiTuple)
                        entries.Add(named);
                }

                for (int i = 0; i < entries.Count; i++)
                {
                    MiTuple tuple;
                    int number;
                    // ParseBreakpointLocations takes i by reference and may move it past several
                    // rows, so the rows for one breakpoint's extra locations are used once. The
                    // loop's own increment then moves to the next breakpoint.
                    BreakpointLocation2[] locations = ParseBreakpointLocations(entries, ref i, out tuple, out number);
                    if (number != -1)
                    {
                        Breakpoint3 bp;
                        lock (breakpointsById)
                        {
                            // Numbers this manager did not create are skipped. A breakpoint goes
                            // into the result only when its locations actually changed.
                            if (!breakpointsById.TryGetValue(number, out bp))
                                continue;
                        }
                        if (bp.UpdateLocations(locations))
                            result.Add(bp);
                    }
                }
            }
            return result;
        }

        private void OnConsoleOutput(GdbSession gdbSession, ToggleState state, TokenKind kind, string text, object context, DateTime time)
        {
            // The text must match exactly, with the console prefix, the quotes and the escaped
            // newline. That match resets the counter, and every other output record adds one.
            if (kind == TokenKind.String && text == "~\"Stopped due to shared library event\\n\"")
            {
                stopCounter = 0u;
                return;
            }
            stopCounter++;
        }

        /// <summary>
        /// Runs at most two rounds of the loop, all inside one stop lease. A breakpoint with
        /// locations, or any call with retry off, returns at once. The fallbacks call this method
        /// again with retry off, so they never recurse further.
        /// </summary>
        public Breakpoint2 InsertBreakpoint(string file, int line, string condition, bool retry = true, bool resolved = false)
        {
            using (CommandScope scope = host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                int attempt = 0;
                while (true)
                {
                    Breakpoint2 bp = AddBreakpoint(new BreakpointLocation(file, line) { IsResolved = resolved }, condition);
                    if (!retry || bp != null && bp.HasLocations)
                        return bp;
                    // A null scope means no lease was obtained, so the first result is returned
                    // without any fallback.
                    if (scope == null)
                        return bp;

                    // For example, main.c becomes a resolved full path and is retried with that
                    // path. If that finds no location, it is retried once more as the bare file
                    // name. Each failed attempt is deleted before the next one.
                    string fullPath = host.ResolveSourcePath(file);
                    if (fullPath != null)
                    {
                        if (bp != null)
                            DeleteBreakpoint(bp);
                        bp = InsertBreakpoint(fullPath, line, condition, false, resolved);
                        if (bp != null && bp.HasLocations)
                            return bp;
                        if (bp != null)
                            DeleteBreakpoint(bp);
                        bp = InsertBreakpoint(Path.GetFileName(fullPath), line, condition, false, false);
                        // The four-line warning is printed only once per manager. The name-only
                        // result is returned even when it has no locations.
                        if (!warnedNameOnly && bp != null && bp.HasLocations)
                        {
                            host.HandleAsyncRecord("Warning: your GDB did not accept a breakpoint in " + fullPath + ", but accepted it using the name-only syntax (" + Path.GetFileName(fullPath) + "). ", true, TokenKind.EndOfInput, null, DateTime.MinValue);
                            host.HandleAsyncRecord(GlobalPrefix + " will now use short file names instead of full paths to set breakpoints.", true, TokenKind.EndOfInput, null, DateTime.MinValue);
                            host.HandleAsyncRecord("This might cause strange bugs if you have multiple files with the same name in different directories.", true, TokenKind.EndOfInput, null, DateTime.MinValue);
                            host.HandleAsyncRecord("Please consider updating the GDB executable in your toolchain/system.", true, TokenKind.EndOfInput, null, DateTime.MinValue);
                            warnedNameOnly = true;
                        }
                        return bp;
                    }

                    // Only on the first round, a file argument that TryParseLine rewrites is
                    // retried with the new value.
                    if (attempt == 0 && host.TryParseLine(ref file))
                    {
                        if (bp != null)
                            DeleteBreakpoint(bp);
                    }
                    else
                    {
                        // When relative paths are configured, the last try on the first round uses
                        // just the file name. On the second round, whatever the loop has so far is
                        // returned.
                        if (fullPath == null && attempt == 0 && host.Settings.UseRelativePathsOnly)
                        {
                            fullPath = PathHelper.GetFileName(file);
                            if (bp != null)
                                DeleteBreakpoint(bp);
                            bp = InsertBreakpoint(Path.GetFileName(fullPath), line, condition, false, false);
                        }
                        return bp;
                    }
                    attempt++;
                }
            }
        }

        public bool SetCondition(Breakpoint2 breakpoint, string condition, bool breakOnChange)
        {
            var bp = breakpoint as Breakpoint3;
            if (bp == null)
                return false;
            // When neither value has changed, true is returned without sending a command. The
            // cached values are set before the command goes out.
            if (bp.condition == condition && bp.hasCondition == breakOnChange)
                return true;

            bp.hasCondition = breakOnChange;
            bp.condition = condition;
            using (host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                // In break-on-change mode the expression is evaluated now and compared against
                // that value. For example, x evaluating to 5 gives (x) != 5, which stops when x
                // leaves 5. If the evaluation fails, the condition is empty.
                if (breakOnChange && !string.IsNullOrEmpty(condition))
                {
                    string value = host.EvaluateExpression(condition, -1, -1, true);
                    if (value != null)
                        condition = string.Format("({0}) != {1}", condition, value);
                    else
                        condition = "";
                }
                if (condition == null)
                    condition = "";

                // An empty condition is still sent, which clears the condition in GDB. Only a done
                // result counts as success.
                MiRecord result = host.ParseCommandResult(host.ExecuteCommand("-break-condition {0} {1}", new object[] { bp.Number, condition }), true, false);
                if (result == null || result.Payload != "done")
                    return false;
            }
            return true;
        }

        public bool UpdateBreakpoint(Breakpoint2 breakpoint, IgnoreMode mode, int count)
        {
            var bp = breakpoint as Breakpoint3;
            if (bp == null)
                return false;
            // The same short-circuit as SetCondition applies. After storing the mode and count it
            // always returns true, whatever SyncHitCount does.
            if (bp.ignoreCount == count && bp.ignoreMode == mode)
                return true;

            bp.ignoreCount = count;
            bp.ignoreMode = mode;
            using (host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                bp.SyncHitCount(host);
            }
            return true;
        }

        /// <summary>
        /// Anything that is not a Breakpoint3 is ignored. Otherwise the hit count is synced inside
        /// a stop lease.
        /// </summary>
        public void RefreshBreakpoint(Breakpoint2 breakpoint)
        {
            var bp = breakpoint as Breakpoint3;
            if (bp == null)
                return;
            using (host.RequestStopLease(host.AsyncSupportsBreakpoints))
            {
                bp.SyncHitCount(host);
            }
        }
    }
}
