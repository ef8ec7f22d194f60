using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using VisualGDBExtensibility;

/// <summary>
/// A session driven over the debug adapter protocol: Content-Length framed JSON messages over the
/// transport the subclass makes (CreateTransport), requests numbered by seq, their responses and
/// the adapter's events. Breakpoints set through SendCommand are kept per kind and sent as whole
/// sets, as the protocol replaces each set at once.
/// </summary>
public abstract class DebugSessionBase : DebugSession, IDisposable
{
    IStreamWriter _transport;
    Thread _reader;
    int _nextSeq;
    volatile bool _disposed;
    readonly object _sendLock = new object();
    readonly Dictionary<int, PendingResponse> _pending = new Dictionary<int, PendingResponse>();
    readonly List<Breakpoint> _breakpoints = new List<Breakpoint>();

    /// <summary>Time a request waits for its response, in milliseconds.</summary>
    const int ResponseTimeout = 10000;

    protected DebugSessionBase()
    {
    }

    /// <summary>The connection to the debug adapter; made once, when the session starts.</summary>
    protected abstract IStreamWriter CreateTransport();

    /// <summary>True to pause the target once configuration is done.</summary>
    protected virtual bool ShouldBreakInitially() => false;

    /// <summary>The local file for a path the adapter reported.</summary>
    public abstract string GetLocalPath(RawSourceFilePath raw);

    public abstract DebugLanguageInfo LanguageInfo { get; }

    /// <summary>The path the adapter knows for a local file.</summary>
    public abstract RawSourceFilePath GetRawSourcePath(string remote);

    /// <summary>True once the adapter sent its "initialized" event and configuration was done.</summary>
    public bool IsLaunched { get; private set; }

    /// <summary>
    /// Connects to the adapter and sends "initialize" and "attach"; the rest of the start follows
    /// the adapter's "initialized" event (see OnLaunched).
    /// </summary>
    public void Launch()
    {
        if (_transport != null)
            throw new InvalidOperationException("The session has already been started");
        _transport = CreateTransport();
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "Debug adapter reader" };
        _reader.Start();

        SendRequestAndWait("initialize", new JObject
        {
            ["clientID"] = "vs",
            ["adapterID"] = "cmake",
            ["linesStartAt1"] = true,
            ["columnsStartAt1"] = true,
            ["pathFormat"] = "path",
        });
        SendRequest("attach", new JObject());
    }

    /// <summary>
    /// Runs when the adapter is ready for configuration: subclasses set their breakpoints here,
    /// then configuration is completed and, if wanted, the target is paused.
    /// </summary>
    public virtual void OnLaunched()
    {
        IsLaunched = true;
    }

    /// <summary>Text the adapter sent in an "output" event; category is the OutputCategory value.</summary>
    protected virtual void OnOutputReceived(int category, string text)
    {
    }

    /// <summary>
    /// Sets a breakpoint from a request object that holds a Kind (0 default, 1 line "file:line",
    /// 2 address, 3 function) and an Argument; the breakpoint set of that kind is sent again.
    /// </summary>
    protected IDebugLocation SendCommand<T>(T request)
    {
        var obj = JObject.FromObject(request);
        var kind = (int?)obj["Kind"] ?? 0;
        var argument = (string)obj["Argument"] ?? "";
        if (kind == 0)
            kind = ParseLine(argument, out _, out _) ? 1 : 3;

        var bp = new Breakpoint(this, kind, argument);
        lock (_breakpoints)
            _breakpoints.Add(bp);
        SyncBreakpoints(bp);
        return bp;
    }

    public new virtual void Dispose()
    {
        if (_disposed)
            return;
        try
        {
            if (_transport != null)
                SendRequest("disconnect", new JObject { ["terminateDebuggee"] = false });
        }
        catch
        {
        }
        _disposed = true;
        _transport?.Dispose();
        lock (_pending)
        {
            foreach (var p in _pending.Values)
                p.Done.Set();
            _pending.Clear();
        }
        base.Dispose();
    }

    static bool ParseLine(string argument, out string file, out int line)
    {
        file = null;
        line = 0;
        int colon = argument.LastIndexOf(':');
        if (colon <= 0 || !int.TryParse(argument.Substring(colon + 1), out line))
            return false;
        file = argument.Substring(0, colon);
        return true;
    }

    /// <summary>Sends the whole breakpoint set of the breakpoint's kind and takes the adapter's verdicts.</summary>
    void SyncBreakpoints(Breakpoint changed)
    {
        if (_transport == null || _disposed)
            return;

        Breakpoint[] set;
        lock (_breakpoints)
            set = _breakpoints.Where(b => b.Enabled && b.Kind == changed.Kind && (b.Kind != 1 || b.File == changed.File)).ToArray();

        string command;
        var args = new JObject();
        switch (changed.Kind)
        {
            case 1:
                command = "setBreakpoints";
                args["source"] = new JObject { ["path"] = changed.File };
                args["breakpoints"] = new JArray(set.Select(b => new JObject { ["line"] = b.Line }));
                break;
            case 2:
                command = "setInstructionBreakpoints";
                args["breakpoints"] = new JArray(set.Select(b => new JObject { ["instructionReference"] = b.Argument }));
                break;
            default:
                command = "setFunctionBreakpoints";
                args["breakpoints"] = new JArray(set.Select(b => new JObject { ["name"] = b.Argument }));
                break;
        }

        var response = SendRequestAndWait(command, args);
        var results = response?["body"]?["breakpoints"] as JArray;
        for (int i = 0; i < set.Length; i++)
        {
            var r = results != null && i < results.Count ? results[i] : null;
            set[i].IsResolved = (bool?)r?["verified"] ?? false;
            var path = (string)r?["source"]?["path"];
            var line = (int?)r?["line"];
            if (path != null && line.HasValue)
                set[i].Location = new RawSourceLocation(new RawSourceFilePath(path), line.Value);
        }
    }

    int SendRequest(string command, JObject arguments, PendingResponse pending = null)
    {
        int seq = Interlocked.Increment(ref _nextSeq);
        var message = new JObject
        {
            ["seq"] = seq,
            ["type"] = "request",
            ["command"] = command,
            ["arguments"] = arguments,
        };
        if (pending != null)
            lock (_pending)
                _pending[seq] = pending;

        var body = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
        var header = Encoding.ASCII.GetBytes("Content-Length: " + body.Length + "\r\n\r\n");
        lock (_sendLock)
        {
            _transport.Write(header);
            _transport.Write(body);
        }
        return seq;
    }

    /// <summary>Sends a request and waits for its response; throws if the adapter reports failure.</summary>
    JObject SendRequestAndWait(string command, JObject arguments)
    {
        if (_disposed)
            throw new SessionEndedException();
        var pending = new PendingResponse();
        int seq = SendRequest(command, arguments, pending);
        if (!pending.Done.WaitOne(ResponseTimeout))
        {
            lock (_pending)
                _pending.Remove(seq);
            throw new SessionException("The debug adapter did not answer the '" + command + "' request");
        }
        if (pending.Response == null)
            throw new SessionEndedException();
        if (!((bool?)pending.Response["success"] ?? false))
            throw new SessionException((string)pending.Response["message"] ?? ("The '" + command + "' request failed"));
        return pending.Response;
    }

    void ReadLoop()
    {
        try
        {
            while (!_disposed)
            {
                var message = JObject.Parse(Encoding.UTF8.GetString(ReadMessage()));
                switch ((string)message["type"])
                {
                    case "response":
                        PendingResponse pending;
                        lock (_pending)
                        {
                            int seq = (int?)message["request_seq"] ?? 0;
                            if (_pending.TryGetValue(seq, out pending))
                                _pending.Remove(seq);
                        }
                        if (pending != null)
                        {
                            pending.Response = message;
                            pending.Done.Set();
                        }
                        break;
                    case "event":
                        ThreadPool.QueueUserWorkItem(_ => HandleEvent(message));
                        break;
                }
            }
        }
        catch
        {
            // The connection closed or broke: waiting requests end with SessionEndedException.
            lock (_pending)
            {
                foreach (var p in _pending.Values)
                    p.Done.Set();
                _pending.Clear();
            }
        }
    }

    void HandleEvent(JObject message)
    {
        var body = message["body"];
        switch ((string)message["event"])
        {
            case "output":
                OnOutputReceived(CategoryOf((string)body?["category"]), (string)body?["output"] ?? "");
                break;
            case "initialized":
                try
                {
                    // Breakpoints set before the adapter was ready are sent now, one set per kind and file.
                    Breakpoint[] earlier;
                    lock (_breakpoints)
                        earlier = _breakpoints.GroupBy(b => b.Kind + "|" + b.File).Select(g => g.First()).ToArray();
                    foreach (var bp in earlier)
                        SyncBreakpoints(bp);
                    OnLaunched();
                    SendRequestAndWait("configurationDone", new JObject());
                    if (ShouldBreakInitially())
                        SendRequest("pause", new JObject { ["threadId"] = 1 });
                }
                catch (Exception ex)
                {
                    OnOutputReceived(CategoryOf("stderr"), ex.Message + "\n");
                }
                break;
        }
    }

    /// <summary>"console" 0, "stdout" 1, "stderr" 2, "telemetry" 3, anything else 0.</summary>
    static int CategoryOf(string category)
    {
        switch (category)
        {
            case "stdout": return 1;
            case "stderr": return 2;
            case "telemetry": return 3;
            default: return 0;
        }
    }

    /// <summary>Reads one framed message: header lines up to an empty one, then Content-Length bytes.</summary>
    byte[] ReadMessage()
    {
        int length = -1;
        var one = new byte[1];
        var line = new StringBuilder();
        while (true)
        {
            _transport.WriteRange(one, 1, 0);
            if (one[0] != '\n')
            {
                if (one[0] != '\r')
                    line.Append((char)one[0]);
                continue;
            }
            if (line.Length == 0)
                break;
            var text = line.ToString();
            line.Clear();
            int colon = text.IndexOf(':');
            if (colon > 0 && text.Substring(0, colon).Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(text.Substring(colon + 1).Trim());
        }
        if (length < 0)
            throw new SessionException("A debug adapter message has no Content-Length header");
        var data = new byte[length];
        if (length > 0)
            _transport.WriteRange(data, length, 0);
        return data;
    }

    class PendingResponse
    {
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public JObject Response;
    }

    /// <summary>A breakpoint set through SendCommand; changes resend the set of its kind.</summary>
    class Breakpoint : IDebugLocation
    {
        readonly DebugSessionBase _session;
        public readonly int Kind;
        public readonly string Argument;
        public readonly string File;
        public readonly int Line;
        public bool Enabled = true;

        public Breakpoint(DebugSessionBase session, int kind, string argument)
        {
            _session = session;
            Kind = kind;
            Argument = argument;
            if (kind == 1 && ParseLine(argument, out File, out Line))
                Location = new RawSourceLocation(new RawSourceFilePath(File), Line);
        }

        public bool IsEnabled
        {
            get => Enabled;
            set
            {
                if (Enabled == value)
                    return;
                Enabled = value;
                _session.SyncBreakpoints(this);
            }
        }

        public void Remove()
        {
            lock (_session._breakpoints)
                _session._breakpoints.Remove(this);
            _session.SyncBreakpoints(this);
        }

        public bool IsResolved { get; set; }
        public object Tag3 { get; set; }
        public RawSourceLocation Location { get; set; }
    }
}
