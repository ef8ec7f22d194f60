/*
 * Runs a CMake debugging session over a TCP connection to the host and port given in the launch
 * parameters, and maps source paths between their remote and local forms. When the session
 * launches it raises Launched and, if a target breakpoint name was supplied, sends it as a
 * function breakpoint request. On disposal it asks subscribers for the current CMake breakpoints
 * and writes them to user preferences only when they differ from the stored ones, then disposes
 * the project context. A small exception hierarchy for debugger and session errors follows.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using ZalmeZa.Commands;
using VisualGDB;
using static VisualGDB.VisualGDBUserPreferences;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;

class LaunchSession : DebugSessionBase
{
    ProjectContext4 _context;
    readonly GDBSessionLaunchOptions.CMakeDebugParameters _parameters;
    IDebugLocation _initialBreakpoint;

    protected override IStreamWriter CreateTransport() => new SocketTransport(_parameters.Hostname, _parameters.Port);

    /// <summary>
    /// An initial break happens only when the user setting enables it and no initial target
    /// breakpoint was given, so a named target breakpoint replaces the generic initial break.
    /// </summary>
    protected override bool ShouldBreakInitially() => HostHelpers.AppServices.AppSettings.CMake.InitialBreakForCMakeSessions && string.IsNullOrEmpty(_parameters.InitialTargetBreakpoint);
    
    public LaunchSession(ProjectContext4 context, GDBSessionLaunchOptions.CMakeDebugParameters parameters)
    {
        _context = context;
        _parameters = parameters;
    }

    public override string GetLocalPath(RawSourceFilePath raw) => _context.PathMapper.MapRemotePath(raw.Path, _context.DefaultHostContext, _context.CommandTransformer, SourcePathMapper.SourceLookupMode.AllowDownload);

    public override DebugLanguageInfo LanguageInfo => default(DebugLanguageInfo);

    public override RawSourceFilePath GetRawSourcePath(string remote)
    {
        // With a valid remote host or Cygwin cygdrive paths, the mapper converts the path;
        // otherwise only backslashes become forward slashes, and a null path stays null.
        if (RemoteHostSettings.IsValid(_context.DefaultRemoteHost) || _context.DirectoryMapping.PathStyle == GDBPathStyle.CygwinCygdrive)
            return new RawSourceFilePath(_context.PathMapper.MapLocalPath(remote, _context.CommandTransformer));
        else
            return new RawSourceFilePath(remote?.Replace('\\', '/'));
    }

    /// <summary>
    /// Called when the CMake session is launched. 
    /// </summary>
    public event Action Launched;

    /// <summary>
    /// Delegate called to obtain the list of CMake breakpoints.
    /// </summary>
    public event Func<CMakeBreakpoint[]> BreakpointsRequested;


    public override void OnLaunched()
    {
        base.OnLaunched();
        
        Launched?.Invoke();

        // This runs after the Launched handlers, and the resulting location is kept in
        // _initialBreakpoint.
        if (!string.IsNullOrEmpty(_parameters.InitialTargetBreakpoint))
            _initialBreakpoint = SendRequest(BreakpointKind.Function, _parameters.InitialTargetBreakpoint);
    }

    public override void Dispose()
    {
        base.Dispose();

        // Any failure while saving breakpoints is swallowed so that _context.Dispose below still
        // runs.
        try
        {
            var prefs = _context.UserPreferences.Get(true);
            if (prefs != null)
            {
                // With no subscriber the list is empty, and stored null counts as empty, so two
                // empty lists cause no write. SequenceEqual compares elements in order, so the
                // same breakpoints in a different order count as a change.
                var bp = BreakpointsRequested?.Invoke() ?? new CMakeBreakpoint[0];
                if (!bp.SequenceEqual(prefs.CMakeBreakpoints ?? new CMakeBreakpoint[0]))
                {
                    prefs.CMakeBreakpoints = bp;
                    _context.UserPreferences.MarkModified();
                    _context.Invalidate();
                }
            }
        }
        catch
        {
        }

        _context.Dispose();
    }

    /// <summary>
    /// Returns null when no preferences object is available.
    /// </summary>
    public CMakeBreakpoint[] GetCMakeBreakpoints() => _context.UserPreferences.Get(false)?.CMakeBreakpoints;

    /// <summary>
    /// Raised when the server sends output text. The text is included in the event arguments. 
    /// </summary>
    public event EventHandler<OutputEventArgs> OutputReceived;

    /// <summary>
    /// Event argument class for LaunchSession.OutputReceived. 
    /// </summary>
    public class OutputEventArgs : EventArgs
    {
        public string Text;
    }
    protected override void OnOutputReceived(int x, string text)
    {
        OutputReceived?.Invoke(this, new OutputEventArgs { Text = text });
    }

    public enum BreakpointKind
    {
        Default = 0,
        Line = 1,
        Address = 2,
        Function = 3
    }

    struct PendingRequest
    {
        public BreakpointKind Kind;
        public string Argument;
        public int Id;
    }
    /// <summary>
    /// Id is left at its default of 0 here.
    /// </summary>
    public IDebugLocation SendRequest(BreakpointKind kind, string argument)
        => SendCommand(new PendingRequest { Kind = kind, Argument = argument });

    class SocketTransport : IStreamWriter, IDisposable
    {
        readonly TcpClient _host;
        public SocketTransport(string hostName, int port)
        {
            var started = DateTime.Now;
            // Connection attempts repeat with no pause; once 5 seconds have passed since the first
            // attempt, the latest connection error is rethrown.
            while (true)
            {
                try
                {
                    _host = new TcpClient(hostName, port);
                    break;
                }
                catch
                {
                    if ((DateTime.Now - started).TotalSeconds >= 5)
                        throw;
                }
            }
        }

        public void Dispose() =>  _host.Close();

        public void WriteRange(byte[] dst, int expLen, int timeoutMs)
        {
            // The timeout applies to each Read call separately, not to the whole loop.
            _host.ReceiveTimeout = timeoutMs;

            int nReceived = 0;
            // Reads until expLen bytes arrive or the stream reports no more data; the total read
            // must then equal expLen or an exception is thrown.
            while (nReceived < expLen)
            {
                var recv = _host.GetStream().Read(dst, nReceived, expLen - nReceived);
                if (recv <= 0)
                    break;
                nReceived += recv;
            }

            if (nReceived != expLen)
                throw new Exception(string.Format("Failed to read {0} bytes from socket", expLen));
        }

        /// <summary>
        /// Writes the entire buffer to the network stream in one call.
        /// </summary>
        public void Write(byte[] src) => _host.GetStream().Write(src, 0, src.Length);
    }
}

/// <summary>
/// SessionEndedException derives from SessionException, which derives from DebuggerException, so a
/// catch of a base type also receives the more specific errors.
/// </summary>
public class DebuggerException : Exception
{
    public DebuggerException(string err) : base(err) { }
}

public class SessionException : DebuggerException
{
    public SessionException(string err) : base(err) { }
}

public class SessionEndedException : SessionException
{
    /// <summary>
    /// Always carries the same fixed message.
    /// </summary>
    public SessionEndedException() : base("The debugging session has ended") { }
}
