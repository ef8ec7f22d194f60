/*
 * Drives a GDB/MI debugging session: running, attaching, stepping, listing stack frames, reading
 * registers and listing threads, all through MI commands and their parsed records. Stack frames
 * are parsed into StackFrame2 objects, and function names are demangled when the native demangler
 * loaded. Register names are queried once and cached until PrepareCommandTarget clears them. The
 * thread list is cached until the target resumes or stops. Shutdown runs a fixed sequence: cancel
 * pending commands, replay StartupCommands, apply the configured exit action, then exit GDB and
 * dispose the process.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using static MiResultParser;

public abstract partial class MiSession : GdbSession
{
    /// <summary>
    /// Built lazily by LoadRegisterNames and reset to null by PrepareCommandTarget, which makes the
    /// next register query fetch the names again.
    /// </summary>
    private RegisterCache _register_cache;
    private RegisterLayout _register_layout;
    /// <summary>
    /// Set to 1 by Attach for a new session and read-and-cleared atomically in PopulateStopInfo, so
    /// only the first stop after attaching sees it. It is an int so Interlocked.Exchange can be
    /// used on it.
    /// </summary>
    private int _have_been_attached;
    /// <summary>
    /// Cached result of QueryThreads; null means stale. It is cleared on every resume check and
    /// every stop.
    /// </summary>
    private IEnumerable<ThreadInfo> _threads;
    /// <summary>
    /// Shutdown passes each of these to ExecuteUserCommand before the exit action runs.
    /// </summary>
    public string[] StartupCommands;
    public abstract StackFrame2 FrameFromAddress(ulong _address);
    internal abstract ulong ResolvePc(ThreadContext _context);
    public abstract Symbol FindSymbolByName(string _path);
    public abstract Symbol FindSymbolByAddress(ulong _address);
    public abstract string FormatAddress(ulong _address, int _offset = 0);
    /// <summary>
    /// Null when the native demangler fails its self-test; DemangleSymbol then leaves names as they
    /// are.
    /// </summary>
    private NameDemangler _demangler = NameDemangler.Create();
    protected MiSession(MiPatterns _param) : base(_param)
    {
    }
    public RegisterLayout ActiveLayout
    {
        get
        {
            return this._register_layout;
        }
    }
    public virtual bool Run(out string _error)
    {
        return ResumeTarget("-exec-run", false, out _error);
    }
    protected virtual void OnAttached()
    {
    }
    /// <summary>
    /// The attach flag is raised before the command so the stop that follows can see it, and it is
    /// lowered again if the attach fails. OnAttached runs only on success.
    /// </summary>
    public bool Attach(int _pid, out string _error, bool _is_new_session = false)
    {
        if (_is_new_session)
        {
            _have_been_attached = 1;
        }
        if (!ResumeTarget("-target-attach " + _pid.ToString(), false, out _error))
        {
            _have_been_attached = 0;
            return false;
        }
        OnAttached();
        return true;
    }
    public virtual bool ExecuteStep(StepKind2 _step_type, int _thread_id, bool _noerr, out string _error)
    {
        _error = null;
        // Frame 0 is selected before stepping; if that command fails, its raw output becomes the
        // error and no step is sent.
        MiResponse response = ExecuteCommand("-stack-select-frame 0", new object[] {});
        if (response == null)
        {
            return false;
        }
        if (!response.Succeeded)
        {
            _error = response.RawOutput;
            return false;
        }
        // An empty option means the step applies to whatever thread GDB has selected. That happens
        // for id -1 or in forced single-threaded mode. Without --thread support, the thread is
        // selected separately first.
        string threadOption = "";
        if (!this.Settings.ForceSingleThreadedMode && _thread_id != -1)
        {
            if (this.Version.SupportsThreadOption)
            {
                threadOption = string.Format(" --thread {0}", _thread_id);
            }
            else
            {
                this.SelectThread(ThreadContext.FromExplicitId(_thread_id));
            }
        }
        bool succeeded;
        switch (_step_type)
        {
        case StepKind2.Next:
            succeeded = this.ResumeTarget("-exec-next" + threadOption, true, out _error);
            break;
        case StepKind2.NextInstruction:
            succeeded = this.ResumeTarget("-exec-next-instruction" + threadOption, true, out _error);
            break;
        case StepKind2.Finish:
            // Finish is the only step kind that passes false as the second ResumeTarget argument.
            succeeded = this.ResumeTarget("-exec-finish" + threadOption, false, out _error);
            break;
        case StepKind2.Step:
            succeeded = this.ResumeTarget("-exec-step" + threadOption, true, out _error);
            break;
        case StepKind2.StepInstruction:
            succeeded = this.ResumeTarget("-exec-step-instruction" + threadOption, true, out _error);
            break;
        default:
            return false;
        }
        // With _noerr a failed step still returns true, but _error keeps the failure text.
        if (!succeeded & _noerr)
        {
            return true;
        }
        return succeeded;
    }
    /// <summary>
    /// Replaces the symbol in place only when the demangler exists and returns a non-null result,
    /// so unknown names keep their raw form.
    /// </summary>
    private void DemangleSymbol(ref string _symbol)
    {
        if (_symbol == null || this._demangler == null)
        {
            return;
        }
        var demangled = this._demangler.Demangle(_symbol);
        if (demangled != null)
        {
            _symbol = demangled;
        }
    }
    public virtual StackFrame2[] GetThreadFrames(int _thread_id, bool _no_values, bool _no_locals, int _low_frame = -1, int _high_frame = 0)
    {
        return LoadFrames(ThreadContext.FromExplicitId(_thread_id), _no_values, _no_locals, _low_frame, _high_frame);
    }
    public virtual StackFrame2[] GetThreadFramesById(ThreadId _thread, bool _no_values, bool _no_locals, int _low_frame = -1, int _high_frame = 0)
    {
        return LoadFrames(ThreadContext.FromThreadRef(_thread), _no_values, _no_locals, _low_frame, _high_frame);
    }
    protected virtual void OnFramesLoaded(StackFrame2[] _result)
    {
    }
    /// <summary>
    /// The OnFramesLoaded hook runs only when frames were obtained, never with null.
    /// </summary>
    public StackFrame2[] LoadFrames(ThreadContext _context, bool _no_values, bool _no_locals, int _low_frame = -1, int _high_frame = 0)
    {
        StackFrame2[] frames = this.ListFrames(_context, _no_values, _no_locals, _low_frame, _high_frame);
        if (frames != null)
        {
            this.OnFramesLoaded(frames);
        }
        return frames;
    }
    private StackFrame2[] ListFrames(ThreadContext _context, bool _no_values, bool _no_locals, int _low_frame = -1, int _high_frame = 0)
    {
        MiRecord record;
        // _high_frame is the first level requested and _low_frame the count. For example,
        // _low_frame 10 and _high_frame 0 give "-stack-list-frames 0 9". _high_frame 5 with
        // _low_frame -1 uses a count of 100 and gives "5 104".
        if (_low_frame != -1 || _high_frame != 0)
        {
            if (_low_frame == -1)
            {
                _low_frame = 100;
            }
            record = this.ExecuteFrameCommand(string.Format("-stack-list-frames {0} {1}", _high_frame, _high_frame + (_low_frame - 1)), _context, -1, false, false);
        }
        else
        {
            record = this.ExecuteFrameCommand("-stack-list-frames", _context, -1, false, false);
        }
        List<MiNamedValue> stack = null;
        bool listedOneByOne = false;
        if ((record != null ? record.Results : null) != null)
        {
            stack = record.Results.GetResultsByPath("stack");
        }
        // If the whole-stack query returns nothing, levels 0 to 99 are requested one at a time.
        // This stops at the first level whose record or "stack" result is missing.
        if (stack == null || stack.Count == 0)
        {
            listedOneByOne = true;
            stack = new List<MiNamedValue>();
            for (int level = 0; level < 100; level++)
            {
                record = this.ExecuteFrameCommand(string.Format("-stack-list-frames {0} {0}", level), _context, -1, false, false);
                if (record == null || record.Results == null)
                {
                    break;
                }
                var levelFrames = record.Results.GetResultsByPath("stack");
                if (levelFrames == null)
                {
                    break;
                }
                stack.AddRange(levelFrames);
            }
        }
        // As a last resort a single frame is built from the thread's PC. The method returns null
        // when the PC is 0 or no frame maps to it.
        if (stack == null || stack.Count == 0)
        {
            ulong pc = ResolvePc(_context);
            if (pc == 0)
            {
                return null;
            }
            StackFrame2 frame = FrameFromAddress(pc);
            if (frame == null)
            {
                return null;
            }
            return new StackFrame2[] {frame};
        }
        List<MiNamedValue> arguments = new List<MiNamedValue>();
        // Arguments are fetched only when values or locals are suppressed. The first argument is 1
        // when _no_locals is set and 0 otherwise.
        if (_no_values || _no_locals)
        {
            if (listedOneByOne)
            {
                // After the one-by-one listing, the argument query is bounded to the same
                // 0..Count-1 range that was collected.
                record = this.ExecuteFrameCommand(string.Format("-stack-list-arguments {0} 0 {1}", (_no_locals? 1 : 0), stack.Count - 1), _context, -1, false, false);
            }
            else
            {
                record = this.ExecuteFrameCommand(string.Format("-stack-list-arguments {0}", (_no_locals? 1 : 0)), _context, -1, false, false);
            }
            // Arguments are used only from a "done" record; otherwise the empty list stays and
            // frames get no Arguments.
            if (record != null && record.Payload == "done" && record.Results != null)
            {
                arguments = record.Results.GetResultsByPath("stack-args");
            }
        }
        return this.ParseFrames(stack, arguments);
    }
    /// <summary>
    /// Parses frames from an already received response instead of issuing a command, and attaches
    /// no arguments.
    /// </summary>
    public StackFrame2[] GetFramesFromResult(MiResponse _frame)
    {
        if (_frame == null)
        {
            return null;
        }
        MiRecord record = this.ParseCommandResult(_frame, true, false);
        if (record == null)
        {
            return null;
        }
        return this.ParseFrames(record != null ? record.Results.GetResultsByPath("stack") : null, null);
    }
    /// <summary>
    /// Wraps a single MI frame value as a one-item unnamed list so ParseFrames can be reused. The
    /// empty argument list leaves Arguments null.
    /// </summary>
    internal StackFrame2 BuildFrame(MiValue _frame)
    {
        if (_frame == null)
        {
            return null;
        }
        StackFrame2[] frames = this.ParseFrames(new List<MiNamedValue>() {new MiNamedValue("", _frame)}, new List<MiNamedValue>());
        if (frames != null && frames.Length != 0)
        {
            return frames[0];
        }
        return null;
    }
    /// <summary>
    /// The result has one slot per input item. Null items or items that are not tuples leave a null
    /// slot, so callers must expect null entries.
    /// </summary>
    private StackFrame2[] ParseFrames(List<MiNamedValue> _items, List<MiNamedValue> _args)
    {
        if (_items == null)
        {
            return null;
        }
        StackFrame2[] frames = new StackFrame2[_items.Count];
        for (int i = 0; i < _items.Count; i++)
        {
            MiNamedValue item = _items[i];
            if (item != null)
            {
                MiTuple tuple = item.Value as MiTuple;
                if (tuple != null)
                {
                    frames[i] = new StackFrame2();
                    frames[i].Level = tuple.GetIntOrDefault("level", -1);
                    frames[i].Address = tuple.GetULong("addr");
                    frames[i].Function = tuple.GetValueText("func");
                    // GDB's "??" for an unknown function is turned into null before demangling, so
                    // such frames fall back to an address in ToString.
                    if (frames[i].Function == "??")
                    {
                        frames[i].Function = null;
                    }
                    this.DemangleSymbol(ref frames[i].Function);
                    frames[i].FullName = tuple.GetValueText("fullname");
                    // Without "fullname", the path is "dir/file". When dir is missing, file alone
                    // is used, which may itself be null.
                    if (frames[i].FullName == null)
                    {
                        string file = tuple.GetValueText("file");
                        string dir = tuple.GetValueText("dir");
                        if (dir == null)
                        {
                            frames[i].FullName = file;
                        }
                        else
                        {
                            frames[i].FullName = dir + "/" + file;
                        }
                    }
                    frames[i].Line = tuple.GetIntOrDefault("line", -1);
                    frames[i].FromLibrary = tuple.GetValueText("from");
                    // The library name comes from "from", or from "shlibname" when "from" is
                    // absent. It is also the key for the Symbol lookup.
                    if (frames[i].FromLibrary == null)
                    {
                        frames[i].FromLibrary = tuple.GetValueText("shlibname");
                    }
                    frames[i].Symbol = FindSymbolByName(frames[i].FromLibrary);
                    // Arguments are paired with frames by list position and attached only when the
                    // argument tuple's level equals the frame's level.
                    if (_args != null && i < _args.Count)
                    {
                        MiTuple argTuple = _args[i].Value as MiTuple;
                        if (argTuple != null && argTuple.GetIntOrDefault("level", -1) == frames[i].Level)
                        {
                            var argItems = argTuple.GetItemsByPath("args");
                            if (argItems != null)
                            {
                                frames[i].Arguments = new List<StackFrame2.FrameArgument>();
                                foreach (var argItem in argItems)
                                {
                                    MiTuple arg = argItem as MiTuple;
                                    if (arg != null)
                                    {
                                        frames[i].Arguments.Add(new StackFrame2.FrameArgument() {Name = arg.GetValueText("name"), Value = arg.GetValueText("value")});
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return frames;
    }
    /// <summary>
    /// After the base detection, disassembly is set to Intel syntax. GDB-side demangling is turned
    /// off when the version lacks the --thread option.
    /// </summary>
    protected override void DetectGdbFeatures()
    {
        base.DetectGdbFeatures();
        this.ExecuteCommandWithToken("-gdb-set disassembly-flavor intel", new object[] {});
        if (!this.Version.SupportsThreadOption)
        {
            ExecuteCommand("-gdb-set print demangle off", new object[] {});
        }
    }
    /// <summary>
    /// Loads register names once. If the command yields no record, the cache stays null and the
    /// next call tries again.
    /// </summary>
    public void LoadRegisterNames()
    {
        if (this._register_cache != null)
        {
            return;
        }
        MiRecord record = this.ExecuteDoneCommandOnce("-data-list-register-names", new object[] {});
        if (record != null)
        {
            var items = record.Results.GetItemsByPath("register-names");
            List<string> names = new List<string>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    names.Add(item.AsString());
                }
            }
            {
                // Each name maps to its position, which is the GDB register number. If a name
                // repeats, the later index wins.
                var cache = new RegisterCache() {Names = names.ToArray()};
                cache.Indices.Clear();
                for (int i = 0; i < cache.Names.Length; i++)
                {
                    cache.Indices[cache.Names[i]] = i;
                }
                this._register_cache = cache;
                this._register_layout = DetectRegisterLayout(cache.Names);
            }
        }
    }
    /// <summary>
    /// Dropping the cache forces LoadRegisterNames to query the names again on next use.
    /// </summary>
    protected internal override void PrepareCommandTarget()
    {
        base.PrepareCommandTarget();
        this._register_cache = null;
    }
    /// <summary>
    /// Reports Arm only when sp, lr, pc and all of r0 through r12 are present. Any other set,
    /// including an empty or null one, gives None. Generic is never returned here.
    /// </summary>
    protected static RegisterLayout DetectRegisterLayout(string[] _regnames)
    {
        if (_regnames == null || _regnames.Length < 1)
        {
            return RegisterLayout.None;
        }
        Dictionary<string, bool> present = new Dictionary<string, bool>();
        foreach (string name in _regnames)
        {
            present[name] = true;
        }
        {
            bool isArm = present.ContainsKey("sp") && present.ContainsKey("lr") && present.ContainsKey("pc");
            if (!isArm)
            {
                return RegisterLayout.None;
            }
            for (int i = 0; i <= 12; i++)
            {
                isArm &= present.ContainsKey(string.Format("r{0}", i.ToString()));
            }
            if (isArm)
            {
                return RegisterLayout.Arm;
            }
            return RegisterLayout.None;
        }
    }
    /// <summary>
    /// Loads names on demand, so the first call may send an MI command.
    /// </summary>
    public bool HasRegister(string _name)
    {
        this.LoadRegisterNames();
        return this._register_cache != null && this._register_cache.Indices.ContainsKey(_name);
    }
    public List<KeyValuePair<string, string>> GetRegisterValues(int _thread_id, int _frame, int _format)
    {
        return this.FetchRegisterValues(ThreadContext.FromExplicitId(_thread_id), _frame, _format);
    }
    public List<KeyValuePair<string, string>> GetRegisterValuesById(ThreadId _thread, int _frame, int _format)
    {
        return this.FetchRegisterValues(ThreadContext.FromThreadRef(_thread), _frame, _format);
    }
    internal List<KeyValuePair<string, string>> FetchRegisterValues(ThreadContext _context, int _frame, int _format)
    {
        this.LoadRegisterNames();
        if (this._register_cache == null)
        {
            return null;
        }
        // Raw format ("r") overrides _format. Otherwise 10 selects "d", and any other value, 16
        // included, stays "x".
        string formatLetter = "x";
        if (this.Settings.ExamineRegistersInRawFormat)
        {
            formatLetter = "r";
        }
        else
        {
            switch (_format)
            {
                case 10:
                    formatLetter = "d";
                    break;
                case 16:
                    formatLetter = "x";
                    break;
            }
        }
        // The format letter is argument {0} but goes last, as in "-data-list-register-values
        // --thread 3 --frame 0 x".
        MiRecord record = this.ExecuteDoneCommand("-data-list-register-values --thread {1} --frame {2} {0}", new object[] {formatLetter, _context.Id, _frame});
        if (record == null)
        {
            return null;
        }
        var values = record.Results.GetItemsByPath("register-values");
        if (values == null)
        {
            return null;
        }
        List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
        foreach (var value in values)
        {
            MiTuple tuple = value as MiTuple;
            if (tuple != null)
            {
                // A missing "number" defaults to int.MaxValue, which fails the bounds check, so
                // that entry is skipped.
                int number = tuple.GetIntOrDefault("number", int.MaxValue);
                if (number < this._register_cache.Names.Length)
                {
                    string text = tuple.GetValueText("value");
                    if (text != null)
                    {
                        result.Add(new KeyValuePair<string, string>(this._register_cache.Names[number], text));
                    }
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Keeps only entries named "thread-id" whose text parses as an integer. It returns null when
    /// the command or the "thread-ids" result is missing.
    /// </summary>
    public List<int> GetThreadIds()
    {
        MiRecord record = this.ExecuteDoneCommand("-thread-list-ids", new object[] {});
        if (record == null)
        {
            return null;
        }
        List<MiNamedValue> items = record.Results.GetResultsByPath("thread-ids");
        if (items == null)
        {
            return null;
        }
        List<int> ids = new List<int>();
        foreach (MiNamedValue item in items)
        {
            if (item.Name != "thread-id")
            {
                continue;
            }
            string text = item.Value.AsString();
            int id;
            if (text != null && int.TryParse(text, out id))
            {
                ids.Add(id);
            }
        }
        return ids;
    }
    /// <summary>
    /// Prefers "module!function", then a bare function, then "module+0xoffset". For example,
    /// address 0x1010 in a module at 0x1000 gives "mod+0x10". It returns null only when nothing is
    /// known and the address is 0.
    /// </summary>
    public string FormatFrameLocation(ulong _address, string _function, Symbol _module)
    {
        if (_function != null)
        {
            if (_module != null)
            {
                return string.Format("{0}!{1}", _module.Name, _function);
            }
            return _function;
        }
        if (_module != null)
        {
            // The offset is unsigned, so an address below the module start wraps around instead of
            // going negative.
            ulong offset = _address - _module.Address;
            return string.Format("{0}+0x{1:x}", _module.Name, offset);
        }
        if (_address == 0)
        {
            return null;
        }
        return FormatAddress(_address, 0);
    }
    /// <summary>
    /// Returns the cached list if present; otherwise QueryThreads runs and its result, possibly
    /// null, is stored.
    /// </summary>
    public IEnumerable<ThreadInfo> GetThreads()
    {
        IEnumerable<ThreadInfo> threads = this._threads;
        if (threads == null)
        {
            var queried = QueryThreads();
            threads = queried;
            this._threads = queried;
        }
        return threads;
    }
    /// <summary>
    /// The cache is dropped before the base check, so any thread query after resuming asks GDB
    /// again.
    /// </summary>
    protected override void CheckResumeInterceptors(ref bool _can_continue, bool _ignore_resume)
    {
        this._threads = null;
        base.CheckResumeInterceptors(ref _can_continue, _ignore_resume);
    }
    protected override void PopulateStopInfo(StopRecord _program_state, StopEvent _stop_info)
    {
        // Exchange returns the old flag and clears it in one step, so Frame.Begin(true) runs at
        // most once per attach.
        if (Interlocked.Exchange(ref this._have_been_attached, 0) != 0)
        {
            _stop_info.Frame.Begin(true)?.Dispose();
        }
        this._threads = null;
        base.PopulateStopInfo(_program_state, _stop_info);
    }
    /// <summary>
    /// Threads come from VirtualThreads when present, an empty list in forced single-threaded mode,
    /// or GDB's -thread-info or -thread-list-ids.
    /// </summary>
    private List<ThreadInfo> QueryThreads()
    {
        if (this.VirtualThreads != null)
        {
            List<ThreadInfo> result = new List<ThreadInfo>();
            int[] ids = this.VirtualThreads.ThreadIds;
            if (ids != null)
            {
                // A selected thread missing from the virtual list is appended. For example, ids
                // {1, 2} with thread 5 selected become {1, 2, 5}.
                if (this.SelectedThreadId.HasValue && !System.Linq.Enumerable.Contains(ids, this.SelectedThreadId.Value))
                {
                    ids = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(ids, new int[] {this.SelectedThreadId.Value}));
                }
                this.UpdateThreadIds(ids);
                foreach (int id in ids)
                {
                    string name = this.VirtualThreads.GetThreadName(id);
                    // Threads without a virtual name are labelled "Thread " plus the id, e.g.
                    // "Thread 7".
                    if (string.IsNullOrEmpty(name))
                    {
                        name = "Thread " + id.ToString();
                    }
                    result.Add(new ThreadInfo() {Id = id, TargetId = name});
                }
            }
            return result;
        }
        if (this.Settings.ForceSingleThreadedMode)
        {
            return new List<ThreadInfo>();
        }
        {
            // -thread-info is used only when the settings report it as supported; otherwise the
            // bare id list is requested.
            MiRecord record = this.ExecuteDoneCommand(this.Settings.Features.ThreadInfoSupported? "-thread-info" : "-thread-list-ids", new object[] {});
            if (record == null)
            {
                return null;
            }
            {
                List<ThreadInfo> threads = new List<ThreadInfo>();
                {
                    var items = record.Results.GetItemsByPath("threads");
                    // With no "threads" result, each id is passed to SelectThread. Its response is
                    // parsed for frame.func and frame.addr to build the location.
                    if (items == null)
                    {
                        foreach (var idItem in record.Results.GetItemsByPath("thread-ids"))
                        {
                            ThreadInfo info = new ThreadInfo();
                            if (int.TryParse(idItem.AsString(), out info.Id))
                            {
                                string text = idItem.AsString();
                                int id;
                                if (text != null && int.TryParse(text, out id))
                                {
                                    MiRecord frameRecord = this.ParseCommandResult(this.SelectThread(ThreadContext.FromThreadRef(ThreadId.FromId(id))), true, false);
                                    if (frameRecord != null && frameRecord.Payload == "done" && frameRecord.Results != null)
                                    {
                                        string function = frameRecord.Results.GetValueText("frame.func");
                                        ulong address = frameRecord.Results.GetULong("frame.addr");
                                        info.Location = this.FormatFrameLocation(address, function, FindSymbolByAddress(address));
                                    }
                                }
                                threads.Add(info);
                            }
                        }
                        return threads;
                    }
                    foreach (var item in items)
                    {
                        MiTuple tuple = item as MiTuple;
                        ThreadInfo info = new ThreadInfo();
                        // The id comes from "id", falling back to "thread-id". Entries with
                        // neither are skipped.
                        info.Id = tuple.GetIntOrDefault("id", -1);
                        if (info.Id == -1)
                        {
                            info.Id = tuple.GetIntOrDefault("thread-id", -1);
                        }
                        if (info.Id != -1)
                        {
                            // TargetId falls back from "target-id" to "pthread-id" to the thread
                            // name.
                            info.TargetId = tuple.GetValueText("target-id");
                            if (info.TargetId == null)
                            {
                                info.TargetId = tuple.GetValueText("pthread-id");
                            }
                            info.ThreadName = tuple.GetValueText("name");
                            if (info.TargetId == null)
                            {
                                info.TargetId = info.ThreadName;
                            }
                            info.State = tuple.GetValueText("state");
                            info.Details = tuple.GetValueText("details");
                            string function = tuple.GetValueText("frame.func");
                            ulong address = tuple.GetULong("frame.addr");
                            info.Location = this.FormatFrameLocation(address, function, FindSymbolByAddress(address));
                            threads.Add(info);
                        }
                    }
                    return threads;
                }
            }
        }
    }
    /// <summary>
    /// Matching is case-insensitive. It returns true for any recognised command even if that
    /// command failed, and the error text is discarded. Steps use thread -1, so no --thread option
    /// is added.
    /// </summary>
    public bool TryRunShortcut(string _command)
    {
        _command = _command.ToLower();
        string error;
        if (_command == "r" || _command == "run")
        {
            Run(out error);
            return true;
        }
        if (_command == "c" || _command == "continue")
        {
            this.ResumeContinue(out error);
            return true;
        }
        if (_command == "s" || _command == "step")
        {
            ExecuteStep(StepKind2.Step, -1, false, out error);
            return true;
        }
        if (_command == "n" || _command == "next")
        {
            ExecuteStep(StepKind2.Next, -1, false, out error);
            return true;
        }
        if (_command == "f" || _command == "finish")
        {
            ExecuteStep(StepKind2.Finish, -1, false, out error);
            return true;
        }
        if (_command == "si" || _command == "stepi")
        {
            ExecuteStep(StepKind2.StepInstruction, -1, false, out error);
            return true;
        }
        if (_command == "nexti" || _command == "ni")
        {
            ExecuteStep(StepKind2.NextInstruction, -1, false, out error);
            return true;
        }
        return false;
    }
    public virtual void Shutdown()
    {
        this.CancelPendingCommands();
        if (this.StartupCommands != null)
        {
            foreach (string command in this.StartupCommands)
            {
                this.ExecuteUserCommand(command);
            }
        }
        // KillApp sends a CLI "kill", Disconnect and Detach send their MI commands, and any other
        // action sends nothing before exiting.
        if (this.Settings.ExitAction == VisualGDBProjectHelpers.ExitAction.KillApp)
        {
            this.ExecuteCliCommand("kill", new object[] {});
        }
        else
        {
            if (this.Settings.ExitAction == VisualGDBProjectHelpers.ExitAction.Disconnect)
            {
                ExecuteCommand("-target-disconnect", new object[] {});
            }
            else
            {
                if (this.Settings.ExitAction == VisualGDBProjectHelpers.ExitAction.Detach)
                {
                    ExecuteCommand("-target-detach", new object[] {});
                }
            }
        }
        // -gdb-exit is sent before the process is disposed, whatever the exit action was.
        ExecuteCommand("-gdb-exit", new object[] {});
        this.DisposeProcess();
    }
    /// <summary>
    /// Returns the "value" field of -gdb-show for the named setting, or null when the command or
    /// its results are missing.
    /// </summary>
    public string GetGdbSetting2(string _name)
    {
        var setting = this.ExecuteDoneCommand("-gdb-show {0}", new object[] {_name});
        return setting != null && setting.Results != null ? setting.Results.GetValueText("value") : null;
    }
    /// <summary>
    /// Names is indexed by GDB register number, and Indices maps each name back to that number.
    /// </summary>
    private class RegisterCache
    {
        public string[] Names;
        public Dictionary<string, int> Indices = new Dictionary<string, int>();
    }
    public class Symbol
    {
        public string Name;
        public string FileName;
        public string Section;
        public ulong Address;
        public ulong Length;
        public bool IsFunction;
        public string Language;
        public object Tag;
        /// <summary>
        /// The end is exclusive, so the range is half-open. Address 0x1000 with Length 0x20
        /// contains 0x101F but not 0x1020.
        /// </summary>
        public ulong EndAddress
        {
            get
            {
                return Address + Length;
            }
        }
        public bool Contains(ulong _address)
        {
            return _address >= this.Address && _address < this.EndAddress;
        }
        public override string ToString()
        {
            return string.Format("{0} at 0x{1:x}", this.Name, this.Address);
        }
    }
    public class StackFrame2
    {
        public int Level;
        public ulong Address;
        public string Function;
        public string FullName;
        public int Line;
        public string FromLibrary;
        public MiSession.Symbol Symbol;
        public List<FrameArgument> Arguments;
        /// <summary>
        /// Frames without a function print as an 8-digit hex address, e.g. "0x00401000".
        /// </summary>
        public override string ToString()
        {
            if (this.Function != null)
            {
                return this.Function;
            }
            return string.Format("0x{0:x8}", this.Address);
        }
        public class FrameArgument
        {
            public string Name;
            public string Value;
        }
    }
    public class ThreadInfo
    {
        public int Id;
        public string TargetId;
        public string Location;
        public string State;
        public string ThreadName;
        public string Details;
    }
    /// <summary>
    /// DetectRegisterLayout produces only None or Arm.
    /// </summary>
    public enum RegisterLayout
    {
        None = 0,
        Arm = 1,
        Generic = 2,
    }
    public enum StepKind2
    {
        Next = 0,
        NextInstruction = 1,
        Finish = 2,
        Step = 3,
        StepInstruction = 4,
    }
}
