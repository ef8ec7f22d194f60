/*
 * Runs one CMake server session on a worker loop. After the server's hello it sends a handshake,
 * then waits on a semaphore either for a queued request or for a timeout that pings the server to
 * check for 'dirty' signals. Attach and RequestRefreshAndWait put PendingRequest objects in a
 * queue under a lock and release the semaphore. On each wake-up the loop takes one request, runs
 * configure, compute and the code model, input and cache queries when needed, and passes the
 * results to the reply handler. It then sets the request's completion event, and Dispose releases
 * the semaphore so the loop can wake and stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

using Dravidor;
using MeldeTia.Tools;


internal class CMakeServerProject : CMakeServerClient, IDebugEventSource, IDisposable
{
    /// <summary>
    /// Set from the handshake reply; Configure requires a value of at least 2 whenever a debug
    /// server port is set.
    /// </summary>
    int extensionsLevel;
    /// <summary>
    /// Starts at zero, so the loop blocks until a release or until the refresh period passes. Each
    /// Release from Attach, RequestRefreshAndWait or Dispose lets one loop pass skip the polling
    /// branch.
    /// </summary>
    Semaphore requestSemaphore = new Semaphore(0, int.MaxValue);
    /// <summary>
    /// Set by a 'dirty' signal and cleared when the polling branch starts a refresh for it.
    /// </summary>
    bool isDirty;
    bool isCustomCMake;

    /// <summary>
    /// Only the source directory, build directory and generator are required; Arguments may be null
    /// and DebugServerPort may be zero.
    /// </summary>
    public CMakeServerProject(ServerClientBase host, ConfigureOptions creationInfo, bool isCustomCMake, IReplyHandler replyHandler) : base(host, replyHandler)
    {
        this.isCustomCMake = isCustomCMake;
        if (creationInfo.SourceDirectory == null)
            throw new ArgumentException("Missing CMake source directory");
        if (creationInfo.BuildDirectory == null)
            throw new ArgumentException("Missing CMake build directory");
        if (creationInfo.Generator == null)
            throw new ArgumentException("Missing CMake makefile generator type");
        options = creationInfo;
        using (var logger = Logger.Logger4.TryLog())
            logger?.Log("CMake args: " + creationInfo);
    }

    public int ExtensionsLevel
    {
        get => extensionsLevel;

        private set => extensionsLevel = value;
    }

    protected void SendHandshake(string sourceRoot, string buildRoot, string makeGenerator, string platform)
    {
        var reply = SendRequest<Message.Handshake, Message.Reply.Handshake>(new Message.Handshake()
        {
            sourceDirectory = sourceRoot,
            buildDirectory = buildRoot,
            generator = makeGenerator,
            platform = platform,
            protocolVersion = new Message.ProtocolVersion { major = 1 }
        }, true);
        // A null reply also throws here, because reply?.inReplyTo is then null rather than
        // "handshake".
        if (reply?.inReplyTo != "handshake")
            throw new Exception("Invalid CMake response to handshake");
        ExtensionsLevel = reply.dravidorExtensionsLevel;
    }

    protected Message.Reply.GlobalSettings GetGlobalSettings()
    {
        return SendRequest<Message.SimpleRequest, Message.Reply.GlobalSettings>(new Message.SimpleRequest("globalSettings"), false);
    }

    protected void Configure(params string[] args)
    {
        const string CommandId = "configure";
        // With port 0 the check is skipped. With port 1234 and level 1, UpdateCMake is posted to
        // the host without waiting, and this configure run is cancelled.
        if (options.DebugServerPort > 0 && ExtensionsLevel < 2)
        {
            HostHelpers.TryBeginInvoke(new Action(UpdateCMake), false);
            throw new OperationCanceledException();
        }

        var reply = SendRequest<Message.Configure, Message.Reply>(new Message.Configure()
        {
            cacheArguments = args,
            dravidorDebugServerPort = options.DebugServerPort
        }, true);
        if (reply.inReplyTo != CommandId)
            throw new Exception("Invalid CMake response to " + CommandId);
    }

    protected void Compute()
    {
        ValidateReply("compute");
    }

    protected Message.Reply.CodeModel GetCodeModel()
    {
        return SendRequest<Message.SimpleRequest, Message.Reply.CodeModel>(new Message.SimpleRequest("codemodel"), false);
    }

    protected Message.Reply.BuildFiles GetBuildFiles()
    {
        return TrySendRequest<Message.SimpleRequest, Message.Reply.BuildFiles>(new Message.SimpleRequest("cmakeInputs"));
    }

    /// <summary>
    /// Queries the server's "cache" reply, which is passed to the reply handler together with the
    /// code model and the input files.
    /// </summary>
    protected Message.Reply.Cache ReadHandshake()
    {
        return TrySendRequest<Message.SimpleRequest, Message.Reply.Cache>(new Message.SimpleRequest("cache"));
    }

    protected override void OnSignal(Message.Signal s)
    {
        base.OnSignal(s);
        // A dirty signal also clears refreshRequested, so RequestTimedOut becomes false once the
        // server has reported the change.
        if (s.name == "dirty")
        {
            isDirty = true;
            refreshRequested = false;
        }
    }

    int RefreshPeriod
    {
        get
        {
            // Clamped to at least 250 msec: a setting of 100 gives 250, while a setting of 1000
            // stays 1000.
            return Math.Max(250, HostHelpers.AppServices.AppSettings.CMake.CMakeProjectRefreshPeriod);
        }
    }

    public bool RequestTimedOut
    {
        // True only while a refresh asked for through RequestRefresh has not yet been answered by
        // a dirty signal, and polling is neither suspended nor ignoring dirty signals.
        get { return refreshRequested && !suspended && !ignoreDirtySignals; }
    }

    public void RequestRefresh()
    {
        refreshRequested = true;
    }

    protected override void HandleHello(Message.Hello hello)
    {
        // CMake is given forward slashes, so C:\src becomes C:/src.
        SendHandshake(options.SourceDirectory.Replace('\\', '/'), options.BuildDirectory.Replace('\\', '/'), options.Generator, null);
        bool pinged = false;

        while (!isDisposed)
        {
            Message.Reply.GlobalSettings globalSettings;
            // A timeout means no request arrived within the period, so the global settings request
            // serves as a ping that lets the server deliver any pending dirty signal.
            if (!requestSemaphore.WaitOne(RefreshPeriod))
            {
                if (isDisposed)
                    break;
                if (!pinged)
                {
                    HandleOutputLine($"Will now ping CMake Server every {RefreshPeriod} msec to check if the project needs updating");
                    pinged = true;
                }

                globalSettings = GetGlobalSettings();
                // Any poll that finds no dirty state, or whose dirty state is ignored, resets the
                // streak of dirty polls.
                if (!isDirty || ignoreDirtySignals || suspended)
                {
                    dirtyCheckCount = 0;
                    continue;
                }
                dirtyCheckCount++;
                // The count rises on consecutive dirty polls: polls 1 to 3 each trigger a refresh,
                // and the fourth stops dirty handling for the rest of the session.
                if (dirtyCheckCount > 3)
                {
                    HandleOutputLine("CMake appears to always report the project as dirty. VisualKernel will ignore the 'dirty' signals for this project. Right-click on the project in Solution Explorer for manual reloading options.");
                    ignoreDirtySignals = true;
                    continue;
                }

                HandleOutputLine("CMake reported that the code model is outdated. Refreshing project...");
                isDirty = false;
            }

            if (isDisposed)
                break;
            // The queue is checked on both paths, so a timeout refresh can also take and complete
            // a waiting request.
            PendingRequest cmd = null;
            lock (pendingRequests)
            {
                if (pendingRequests.Count > 0)
                    cmd = pendingRequests.Dequeue();
            }

            try
            {
                // A null cmd compares unequal to false, so a timeout refresh or a bare Attach
                // release configures with no payload. Only RequestRefreshAndWait's requests, with
                // NeedsConfigure false, skip straight to completion.
                if (cmd?.NeedsConfigure != false)
                {
                    Logger.Logger4.Log("Configuring project...");
                    Configure(options.Arguments);

                    Logger.Logger4.Log("Computing and querying code model...");
                    Compute();
                    var refreshStarted = DateTime.Now;
                    var model = GetCodeModel();
                    var buildFiles = GetBuildFiles();
                    var cache = ReadHandshake();
                    HandleOutputLine($"Code model queried in {(DateTime.Now - refreshStarted).TotalMilliseconds:f0} msec");
                    // Results that arrive after disposal are dropped.
                    if (!isDisposed)
                        Reporter.HandleReply(model, buildFiles, cache, cmd?.Payload);
                }
            }
            finally
            {
                // Set in finally so that waiters in Attach or RequestRefreshAndWait are released
                // even when configuring throws.
                cmd?.CompletionEvent?.Set();
            }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        // Wakes a loop that is blocked in WaitOne so it can see the disposed state and exit,
        // instead of waiting out the refresh period.
        requestSemaphore.Release();
    }

    public bool RequestRefreshAndWait(int waitMilliseconds)
    {
        // Does not reconfigure; completes once the loop has worked through the requests queued
        // before it.
        var cmd = new PendingRequest() { NeedsConfigure = false };
        lock (pendingRequests)
        {
            pendingRequests.Enqueue(cmd);
        }

        requestSemaphore.Release();
        // Returns false if the loop has not reached this request within waitMilliseconds.
        return cmd.CompletionEvent.WaitOne(waitMilliseconds);
    }

    public bool IsActive => !isDisposed;
    int connectStarted;

    public void Attach(EventWaitHandle abortEvent, bool wait, object payload)
    {
        // The exchange lets only the first Attach call Connect, even when callers race.
        if (Interlocked.Exchange(ref connectStarted, 1) == 0)
            Connect();

        PendingRequest cmd = null;
        if (wait)
        {
            cmd = new PendingRequest() { NeedsConfigure = true, Payload = payload };
            lock (pendingRequests)
            {
                pendingRequests.Enqueue(cmd);
            }
        }

        // Released even without a queued request, so a non-waiting Attach still wakes the loop for
        // one configure run with a null payload.
        requestSemaphore.Release();
        if (wait)
        {
            // The completion event comes first, so index 0 means done. A null abortEvent is
            // filtered out, leaving a single handle.
            var index = WaitHandle.WaitAny(new WaitHandle[] { cmd.CompletionEvent, abortEvent }.WhereNotNull().ToArray());
            if (index != 0)
                throw new OperationCanceledException();
        }
    }

    void UpdateCMake()
    {
        if (isCustomCMake)
        {
            if (MessageDialogs.AskWarning("Stepping through CMake scripts requires building CMake with Dravidor extensions. Do you want to see the detailed instructions?", new object[0]))
                HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.BuildingCMakeForStepping);
        }
        else
        {
            if (!MessageDialogs.AskWarning("The CMake version you are using does not support Dravidor debugging extensions. Do you want to install an updated CMake version?", new object[0]))
                return;
            try
            {
                // The server connection is closed first, and a failed close is ignored.
                try { connection.Close(); }
                catch { }
                string cmakeRoot = Path.Combine(HostHelpers.UnnormalizedDataDirectory, "CMake");
                try { PackageDownloader.InstallPackage(PackageDownloader.AuxiliaryPackageType.cmake, cmakeRoot); }
                catch
                {
                    // A failed install removes the partly filled directory and rethrows to the
                    // outer handler, which shows the error.
                    try { System.IO.Directory.Delete(cmakeRoot, true); }
                    catch { }
                    throw;
                }
                // The new executable path takes effect only through the saved settings; this
                // session keeps running with the closed connection.
                HostHelpers.AppServices.AppSettings.Common.Tools.CMakeLocation = Path.Combine(cmakeRoot, @"bin\cmake.exe");
                HostHelpers.AppServices.AppSettings.Save();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
    }

    /// <summary>
    /// What one configure run reports about the project: its code model, the CMake files it
    /// read and its cache. The project keeps the last one, and also saves and reloads it
    /// with the build directory so the tree shows before CMake has run again.
    /// </summary>
    public class ConfigureReport
    {
        public readonly Message.Reply.CodeModel CodeModel;
        public readonly Message.Reply.BuildFiles BuildFiles;
        public readonly Message.Reply.Cache Cache;

        public ConfigureReport(Message.Reply.CodeModel codeModel, Message.Reply.BuildFiles buildFiles, Message.Reply.Cache cache)
        {
            CodeModel = codeModel;
            BuildFiles = buildFiles;
            Cache = cache;
        }
    }

    public struct ConfigureOptions
    {
        public string SourceDirectory;
        public string BuildDirectory;
        public string Generator;
        public string[] Arguments;
        public int DebugServerPort;


        public override string ToString()
        {
            // A null Arguments array gives an empty tail; for example, src, Ninja and {"-DA=1"}
            // give: src -G "Ninja" -DA=1.
            return SourceDirectory + " -G \"" + Generator + "\" " + string.Join(" ", Arguments ?? new string[0]);
        }
    }

    private class PendingRequest
    {
        /// <summary>
        /// Manual-reset, so the event stays set once the loop finishes, even if the waiter only
        /// checks it afterwards.
        /// </summary>
        public ManualResetEvent CompletionEvent = new ManualResetEvent(false);
        public bool NeedsConfigure = true;
        public object Payload;
    }

    // As a debug event source the CMake session reports through the client's own handler and
    // events: errors, output lines and progress.
    IReplyHandler IDebugEventSource.Session => Reporter;

    event EventHandler<CMakeErrorEventArgs> IDebugEventSource.LineReceived
    {
        add { ErrorOccurred += value; }
        remove { ErrorOccurred -= value; }
    }

    event CommandCallback IDebugEventSource.StatusChanged
    {
        add { OutputReceived += value; }
        remove { OutputReceived -= value; }
    }

    event EventHandler<VisualGDB.Interactive_Common.ProgressEventArgs> IDebugEventSource.DataReceived
    {
        add { ProgressUpdated += value; }
        remove { ProgressUpdated -= value; }
    }

    readonly ConfigureOptions options;
    /// <summary>
    /// Shared between caller threads and the loop thread; every access locks the queue itself.
    /// </summary>
    Queue<PendingRequest> pendingRequests = new Queue<PendingRequest>();
    bool refreshRequested;
    /// <summary>
    /// Number of polls in a row that found the project dirty.
    /// </summary>
    int dirtyCheckCount;
    /// <summary>
    /// Once set, it stays set for the life of this object and stops dirty-driven refreshes.
    /// </summary>
    bool ignoreDirtySignals;
    /// <summary>
    /// While true, polling ignores dirty signals and RequestTimedOut reports false.
    /// </summary>
    public bool suspended;
}
