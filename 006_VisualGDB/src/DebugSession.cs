/*
 * Debug session that connects to a given host and port over TCP and maps source paths between host
 * and target forms through the project context it is given. It passes SessionStarted and output on
 * to subscribers, and it queues requests through the base class. On Dispose it compares the CMake
 * breakpoints from CMakeBreakpointsRequested with those stored in the debug preferences and stores
 * them if they differ. After that it disposes the context.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using VisualGDB;
using VisualGDBExtensibility;

public partial class DebugSession : SessionBase
{
    protected override ITransport CreateConnection()
    {
        return new TcpTransport(host, port);
    }
    string host;
    int port;
    public DebugSession(ProjectContext4 context, string host, int port)
    {
        this.host = host;
        this.port = port;
        // The context is kept in l and disposed by Dispose, so the session owns it from here on.
        this.l = context;
    }
    public override string MapSourcePath(RawSourceFilePath path)
    {
        return this.l.l.c_2(path.Path, this.l.n4, this.l.b2, PathMapping.c.a);
    }
    public override DebugLanguageInfo LanguageInfo
    {
        get
        {
            return new DebugLanguageInfo();
        }
    }
    public override RawSourceFilePath ToSourceFilePath(string path)
    {
        // When RemoteHostSettings.IsValid rejects e3 and the path style is not CygwinCygdrive,
        // only backslashes become slashes, e.g. C:\src\a.c becomes C:/src/a.c; a null path stays
        // null.
        if (!ZalmeZa.Commands.RemoteHostSettings.IsValid(this.l.e3) && this.l.i1.PathStyle != VisualGDBProjectHelpers.GDBPathStyle.CygwinCygdrive)
            return new RawSourceFilePath(path?.Replace('\\', '/'));
        return new RawSourceFilePath(this.l.l.a_2(path, this.l.b2));
    }
    public event Action SessionStarted;
    public event Func<VisualGDBUserPreferences.CMakeBreakpoint[]> CMakeBreakpointsRequested;
    public override void RaiseSessionStarted()
    {
        base.RaiseSessionStarted();
        this.SessionStarted?.Invoke();
    }
    public override void Dispose()
    {
        base.Dispose();
        // Any failure while writing breakpoints back is swallowed, so the context below is still
        // disposed.
        try
        {
            if ((this.l.a1.g(true) as VisualGDBUserPreferences.DebugPreferencesBase) is VisualGDBUserPreferences.DebugPreferencesBase preferences)
            {
                // With no subscriber the breakpoints count as empty, so stored breakpoints are
                // cleared if there were any.
                var breakpoints = this.CMakeBreakpointsRequested?.Invoke() ?? new VisualGDBUserPreferences.CMakeBreakpoint[0];
                // A null stored list compares as empty; elements are compared with their Equals.
                if (!breakpoints.SequenceEqual(preferences.CMakeBreakpoints ?? new VisualGDBUserPreferences.CMakeBreakpoint[0]))
                {
                    preferences.CMakeBreakpoints = breakpoints;
                    this.l.a1.a();
                    this.l.j();
                }
            }
        }
        catch
        {
        }
        this.l.Dispose();
    }
    public VisualGDBUserPreferences.CMakeBreakpoint[] GetCMakeBreakpoints()
    {
        // Returns null when no preferences object of that type is available.
        if (this.l.a1.g(false) is VisualGDBUserPreferences.DebugPreferencesBase preferences)
            return preferences.CMakeBreakpoints;
        return null;
    }
    public event EventHandler<OutputEventArgs> OutputReceived;
    /// <summary>
    /// The output kind is dropped; subscribers only receive the text.
    /// </summary>
    protected override void OnOutput(int kind, string text)
    {
        this.OutputReceived?.Invoke(this, new OutputEventArgs { Text = text });
    }
    public RequestHandle QueueRequest(RequestKind kind, string text)
    {
        return base.a(new RequestPayload { c = kind, a = text });
    }
    public class OutputEventArgs : EventArgs
    {
        public string Text;
    }
    private class TcpTransport : ITransport, IDisposable
    {
        private TcpClient client;
        /// <summary>
        /// Retries with no delay until a connection succeeds; once 5 s have passed since the first
        /// try, the latest failure's exception propagates.
        /// </summary>
        public TcpTransport(string host, int port)
        {
            DateTime start = DateTime.Now;
            while (true)
            {
                try
                {
                    this.client = new TcpClient(host, port);
                    break;
                }
                catch
                {
                    if ((DateTime.Now - start).TotalSeconds >= 5)
                        throw;
                }
            }
        }
        public void Dispose()
        {
            this.client.Close();
        }
        /// <summary>
        /// Reads until count bytes arrive, the peer closes or the timeout (ms) throws, then requires
        /// the byte total to equal count.
        /// </summary>
        public void Receive(byte[] buffer, int count, int timeout)
        {
            // The timeout applies to each blocking Read below, not to the whole receive.
            this.client.ReceiveTimeout = timeout;
            int done = 0;
            while (done < count)
            {
                int read = this.client.GetStream().Read(buffer, done, count - done);
                // A zero return means the peer closed the connection, so the loop stops short and
                // the check below throws.
                if (read <= 0)
                    break;

                done += read;
            }
            if (done != count)
                throw new Exception(string.Format("Failed to read {0} bytes from socket", count));
        }
        public void Send(byte[] data)
        {
            this.client.GetStream().Write(data, 0, data.Length);
        }
    }
}
