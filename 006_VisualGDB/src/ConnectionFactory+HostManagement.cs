/*
 * Turns a RemoteHostSettings value into a TargetController and keeps SSH-based connections in a
 * reference-counted pool. OpenTarget picks a backend by transport. SSH, Vagrant and managed-VM
 * hosts go through ConnectionPool.AcquireRecord, whose factory callback reaches
 * GetTargetForConnectionSettings and then GetSSHTargetForSettings. That method connects through a
 * handler, the console or a progress window, and refuses new attempts for a while after a
 * cancelled one. Each returned SshTargetReference holds one reference to a pooled record;
 * disposing it stamps the release time that the cleanup thread uses to dispose idle records and
 * send keepalives. Alias lookup, terminal launching and console prompts sit alongside.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using VisualTTY;
using VisualTTY.Backend;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using VisualGDB.Backend;

public partial class ConnectionFactory
{
    public void LaunchSshClient(ZalmeZa.Commands.RemoteHostSettings hostSettings)
    {
        // Managed VMs open their own terminal, and an unknown VM does nothing here. SSH hosts need
        // a saved connection, whose file name is handed to the terminal. Every other transport,
        // including a null hostSettings, throws.
        if (hostSettings?.Transport == TransportType.ManagedVM)
        {
            var settings = HostHelpers.SharedChannel.FindMachine(hostSettings);
            settings?.RunTerminal();
        }
        else if (hostSettings?.Transport == TransportType.SSH)
        {
            var settings = connectionStore.FindSettings(hostSettings.HostName, hostSettings.UserName);
            if (settings == null)
                throw new Exception("Unknown SSH host: " + hostSettings);
            var start = settings;
            StartSshTerminal(start.FileName);
        }
        else
            throw new Exception("Cannot launch an SSH client for " + hostSettings);
    }

    public ZalmeZa.Commands.RemoteHostSettings FindRemoteHost(string alias)
    {
        // With the split on '@', the key is used as the user name and the value as the host name.
        // The result is returned only when a saved connection matches that pair.
        var parts = SizeFormatter.Split2(alias, '@', null, null);
        if (parts.Key != null)
        {
            if (connectionStore.FindSettings(parts.Value, parts.Key) != null)
                return new RemoteHostSettings { Transport = TransportType.SSH, HostName = parts.Value, UserName = parts.Key };
        }
        else
        {
            // Without a key, the name is tried first as a defined alias and then as a managed VM
            // name; null means neither matched.
            if (Aliases.GetTarget(alias) != null)
                return new RemoteHostSettings { Transport = TransportType.Alias, HostName = alias };

            var mach = HostHelpers.SharedChannel.FindMachine(alias);
            if (mach != null)
                return mach;
        }
        return null;
    }

    public TargetController OpenTarget(ZalmeZa.Commands.RemoteHostSettings hostId, AccessFlags8 behavior = AccessFlags8.None, ISSHTargetConnectionManagerDelegate connectionHandler = null)
    {
        // A missing host, an empty host name or transport None all mean the local machine. Aliases
        // are resolved interactively and then opened again recursively with default flags and no
        // handler.
        if (hostId == null || string.IsNullOrEmpty(hostId.HostName) || hostId.Transport == TransportType.None)
            return new TargetController(new LocalTarget());

        else if (hostId.Transport == TransportType.SSH || hostId.Transport == TransportType.Vagrant || hostId.Transport == TransportType.ManagedVM)
        {
            // The pool reuses a valid record for the same transport, user and host, and calls the
            // factory only when none is valid. So behavior and connectionHandler only matter when
            // a new connection is made.
            var record = Connections.AcquireRecord(hostId, x => GetTargetForConnectionSettings(x, behavior, connectionHandler));
            return new TargetController(new SshTargetReference(this, record), hostId, IsConsoleMode);
        }
        else if (hostId.Transport == TransportType.Alias)
            return OpenTarget(ResolveAlias(hostId, true), AccessFlags8.None, null);

        else if (hostId.Transport == TransportType.LinuxSubsystem)
        {
            var host = HostHelpers.GlobalServices.GetHostSettings(hostId, HostRoles.SourceSettings.Default);
            return new TargetController(new LxssTargetBackend(host), hostId, IsConsoleMode);
        }
        else if (hostId.Transport == TransportType.CustomTarget)
        {
            // Custom targets require the admin feature. The user name field carries the factory's
            // UniqueID, and the host name is passed to the factory as its connection parameter.
            if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                throw new NotSupportedException();
            if (!customTargetFactories.TryGetValue(hostId.UserName, out var mult))
                throw new Exception("Unknown custom target factory: " + hostId.UserName);
            var target = mult.CreateTarget(new CustomTargetConnectionParameters(hostId.HostName));
            if (target == null)
                throw new Exception("Failed to create a custom target");
            return new TargetController(new CustomRemoteTargetWrapper(target), hostId, IsConsoleMode);
        }
        else
            throw new Exception("Invalid remote connection transport");
    }

    ConnectedTarget GetTargetForConnectionSettings(RemoteHostSettings hostSettings, AccessFlags8 mode, ISSHTargetConnectionManagerDelegate connectionHandler)
    {
        switch(hostSettings.Transport)
        {
            case TransportType.SSH:
                return GetSSHTarget(hostSettings.HostName, hostSettings.UserName, mode, connectionHandler);
            // Vagrant and managed-VM settings ignore the requested mode and always connect with
            // AccessFlags8.None.
            case TransportType.Vagrant:
                {
                    var info = VagrantManager.ParseConnectionString(hostSettings.HostName, hostSettings.UserName, IsConsoleMode);
                    return GetSSHTargetForSettings(info, connectionHandler, null, AccessFlags8.None);
                }
            case TransportType.ManagedVM:
                {
                    var machine = HostHelpers.SharedChannel.FindMachine(hostSettings);
                    if (machine == null)
                        throw new Exception("Unknown VM: " + hostSettings);
                    // The flag value passed depends only on IsConsoleMode. The VM may also return
                    // a session it already created, which is used instead of a new connection.
                    var info = machine.GetConnectionSettings((ItemFlags)(IsConsoleMode ? 4 : 0));
                    return GetSSHTargetForSettings(info.Settings, connectionHandler, info.CreatedSession, AccessFlags8.None);
                }
        }
        // Reached for any transport the switch does not list, such as Alias or LinuxSubsystem;
        // OpenTarget never sends those here.
        throw new ArgumentException("Unsupported connection transport: " + hostSettings.Transport.ToString());
    }

    public string GetRemoteUserName(RemoteHostSettings hostSettings)
    {
        // For a managed VM the user name comes from the VM's SSH settings, not from hostSettings;
        // it is null when the VM is unknown.
        if (hostSettings?.Transport == TransportType.ManagedVM)
        {
            var vm = HostHelpers.SharedChannel.FindMachine(hostSettings);
            var sshSettings = vm?.GetConnectionSettings(ItemFlags.Enabled).Settings;
            return sshSettings?.UserName;
        }
        return hostSettings?.UserName;
    }

    public KeyValuePair<string, string>[] CreateStandardMacrosForMachine(RemoteHostSettings key, string connectionName)
    {
        // Only managed VMs get macros; every other transport returns null rather than an empty
        // array.
        if (key?.Transport == TransportType.ManagedVM)
            return HostHelpers.SharedChannel.GetStandardMacrosForMachine(key.UserName, key.HostName, connectionName);
        return null;
    }

    public bool HasSavedConnection(string hostName, string userName)
    {
        return connectionStore.FindSettings(hostName, userName) != null;
    }

    ConnectedTarget GetSSHTarget(string hostName, string userName, AccessFlags8 mode, ISSHTargetConnectionManagerDelegate connectionHandler)
    {
        // When no settings are saved, console mode prints instructions and fails, and a Read flag
        // throws MissingRemoteConnectionException without prompting. Otherwise the user is asked
        // to create the entry, and declining or cancelling the dialog throws
        // OperationCanceledException.
        var settings = connectionStore.FindSettings(hostName, userName);
        if (settings == null)
        {
            if (IsConsoleMode)
            {
                Console.WriteLine("VisualKernel was unable to find saved connection settings for {0}@{1}.", userName, hostName);
                Console.WriteLine("Please right-click on your project in Solution Explorer, select 'VisualKernel'Project Properties' and follow the repair instructions.", userName, hostName);
                throw new Exception("Cannot establish an SSH connection");
            }

            if (0 != (mode & AccessFlags8.Read))
                throw new MissingRemoteConnectionException(hostName, userName);

            if (MessageDialogs.AskWarning("VisualKernel has no SSH connection entry for {0}@{1}. Do you want to create one?", new object[] { userName, hostName }))
            {
                var res = ShowNewConnectionDialog(NewHostSettingsCustomization, null, userName, hostName);
                // New settings are saved to the store before connecting, so they persist even if
                // the connection then fails.
                if (res.HasSettings)
                    connectionStore.AddOrEditConnection(settings = res.Settings, null);
                else
                    throw new OperationCanceledException();
            }
            else
                throw new OperationCanceledException();
        }
        return GetSSHTargetForSettings(settings, connectionHandler, null, mode);
    }

    class ReconnectionBlockedException : OperationCanceledException
    {
        /// <summary>
        /// The timeout setting is in milliseconds; e.g. 30000 reads as 30 seconds in the message.
        /// </summary>
        public ReconnectionBlockedException(string hostName, DateTime lastAttemptTime) : base($"Another connection to {hostName} has failed {(DateTime.Now - lastAttemptTime).TotalSeconds:f0} seconds ago. VisualKernel will cancel all subsequent connection attempts for {HostHelpers.AppServices.AppSettings.Common.SSH.ReconnectionTimeout / 1000} seconds.")
        { }
    }

    /// <summary>
    /// Connects with saved settings, or wraps existingConnection, and returns a ConnectedTarget.
    /// After a host's attempt is cancelled, further attempts are refused for ReconnectionTimeout
    /// milliseconds, unless the Write flag is set or an existing connection is supplied. A
    /// successful connection clears that host's record.
    /// </summary>
    ConnectedTarget GetSSHTargetForSettings(SSHConnectionSettings settings, ISSHTargetConnectionManagerDelegate connectionHandler, SshConnectionWorker existingConnection = null, AccessFlags8 connectionFlags = AccessFlags8.None)
    {
        try
        {
            DateTime lastAttemptDate;
            // Example: with a timeout of 30000 ms and a cancellation recorded 12 s ago, 12000 <
            // 30000, so ReconnectionBlockedException is thrown at once. After 31 s the attempt
            // goes ahead.
            if (0 == (connectionFlags & AccessFlags8.Write))
                lock (recentConnectionFailures)
                    if (existingConnection == null && !string.IsNullOrEmpty(settings?.HostName) && recentConnectionFailures.TryGetValue(settings.HostName, out lastAttemptDate))
                    {
                        var timeSpan = (DateTime.Now - lastAttemptDate);
                        if (timeSpan.TotalMilliseconds < HostHelpers.AppServices.AppSettings.Common.SSH.ReconnectionTimeout)
                            throw new ReconnectionBlockedException(settings?.HostName, lastAttemptDate);

                    }

            var connectionStarted = new ActivityTimestamp();
            SshConnectionWorker target = null;
            // The loop makes at most MaxConnectionRetries + 1 attempts, 500 ms apart; with the
            // default of 0, a single null result throws. A supplied existingConnection is taken as
            // the result on the first pass.
            for (int connectionAttempt = 0; ; connectionAttempt++)
            {
                if (existingConnection != null)
                    target = existingConnection;
                else if (connectionHandler != null && connectionHandler.SuppressRegularConnectionGUI)
                    target = ConnectWithHandler(settings, connectionHandler);
                else if (IsConsoleMode)
                    target = ConnectInteractive(settings);
                else
                    target = VisualGDB.WPF.SSHConnectionProgressWindow.Connect(settings, true);

                if (target != null)
                    break;
                if (connectionAttempt >= MaxConnectionRetries)
                    throw new Exception("Cannot establish an SSH connection");
                Thread.Sleep(500);
            }

            // Environment style and the X11 channel factory are set on every returned worker,
            // including a reused existingConnection.
            target.EnvironmentStyle = LinuxExpectedEnvironmentStyle;
            target.ConnectionFactory = new SshConnectionWorker.TcpClientFactory(SshChannelToolControl.OpenX11Channel);

            lock (recentConnectionFailures)
                recentConnectionFailures.Remove(settings?.HostName ?? "");

            return new ConnectedTarget(target, settings, IsBatchMode, HostDirectoryResolver);
        }
        catch (Exception baseException)
        {
            // The checks use the unwrapped exception, but throw rethrows the original one with its
            // stack.
            var exception = MessageDialogs.UnwrapException(baseException);
            // Socket error code 11004 is reported as a host name that could not be resolved.
            if ((exception as System.Net.Sockets.SocketException)?.ErrorCode == 11004)
                throw new Exception("The host name '" + settings.HostName + "' could not be resolved. To diagnose it, please try the following:\n" +
                    " Check your DNS server settings\n" +
                    " Try stopping the 'dnscache' service\n" +
                    " Hardcode the IP address in %SystemRoot%\\system32\\drivers\\etc\\hosts\n" +
                    " Specify the IP address instead of the hostname", baseException);
            // Only cancellations start the block window. A ReconnectionBlockedException is
            // excluded, so a refused attempt does not push the window forward.
            if (exception is OperationCanceledException && !(exception is ReconnectionBlockedException))
                lock (recentConnectionFailures)
                    recentConnectionFailures[settings?.HostName ?? ""] = DateTime.Now;

            throw;
        }
    }

    /// <summary>
    /// Builds a BackgroundSessionInitiator and routes its prompts and progress to connectionHandler
    /// or, when that is null, to the WPF windows, then connects. The handler is told when the
    /// attempt starts, and is given either the worker or the exception before this method returns
    /// or rethrows.
    /// </summary>
    static SshConnectionWorker ConnectWithHandler(SSHConnectionSettings settings, ISSHTargetConnectionManagerDelegate connectionHandler)
    {
        try
        {
            connectionHandler?.OnConnectionStarting();
            var connectionController = new BackgroundSessionInitiator();
            if (connectionHandler != null)
            {
                connectionController.RequestMessageBox += connectionHandler.MessageBoxHandler;
                connectionController.ConnectionProgress += connectionHandler.ConnectionProgress;
                connectionController.AskForPassword += connectionHandler.PasswordRequest;
                connectionController.GetProxyCredentialsFromUser += connectionHandler.ProxyAuthRequest;
                // Cancelling through the handler cancels this connection attempt.
                connectionHandler.CancelRequested += () => connectionController.Cancel();
            }
            else
            {
                connectionController.RequestMessageBox += VisualGDB.WPF.SSHConnectionProgressWindow.WarningHandler;
                connectionController.AskForPassword += VisualGDB.WPF.PasswordRequestWindow.AskForPassword;
                connectionController.GetProxyCredentialsFromUser += ErrorReporter.ProxyAuthRequest;
            }

            var target = connectionController.Connect(settings, null, false);
            connectionHandler?.OnConnectionCompleted(target, null);
            return target;
        }
        catch (Exception ex)
        {
            connectionHandler?.OnConnectionCompleted(null, ex);
            throw;
        }
    }

    public static SshConnectionWorker ConnectInteractive(SSHConnectionSettings settings)
    {
        // Uses the console handler, so prompts and progress go to standard input and output.
        return ConnectWithHandler(settings, new ConsoleConnectionHandler());
    }

    /// <summary>
    /// Console implementation of the connection delegate. It suppresses the regular GUI and answers
    /// yes/no questions and password prompts from the keyboard. It does nothing on start,
    /// completion or proxy requests, and never raises CancelRequested.
    /// </summary>
    class ConsoleConnectionHandler : ISSHTargetConnectionManagerDelegate
    {
        public bool SuppressRegularConnectionGUI => true;

        public event Action CancelRequested;

        public bool MessageBoxHandler(BackgroundSessionInitiator sender, BackgroundSessionInitiator.RequestType messageType, string text)
        {
            // Only yes/no prompts can be answered; any other button set is printed and answered
            // with false.
            if (messageType != BackgroundSessionInitiator.RequestType.YesNo)
            {
                Console.WriteLine(text);
                Console.WriteLine("WARNING! Unsupported combination of buttons requested");
                return false;
            }

            Console.Write(text + " (y/n) ");
            var key = Console.ReadKey();
            // A single key press decides: 'y' or 'Y' means yes, and any other key means no.
            var res = char.ToLower(key.KeyChar) == 'y';
            Console.WriteLine();
            return res;
        }

        public void ConnectionProgress(BackgroundSessionInitiator sender, string progressMessage, Exception error)
        {
            if (progressMessage != null)
                Console.WriteLine("SSH: " + progressMessage);
            if (error != null)
                Console.WriteLine("Connection error: " + error.Message);
        }

        public void PasswordRequest(BackgroundSessionInitiator sender, SSHConnectionSettings settings, ref string password, ref bool okClicked, bool isKey)
        {
            // Reads keys one by one until Enter or Esc. Enter sets okClicked and the password; Esc
            // clears okClicked and leaves password as passed.
            Console.Write("Please enter the " + (!isKey ? "SSH password" : "SSH key passphrase") + " for " + settings.UserName + ": ");
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                var key = Console.ReadKey();
                var ch = key.KeyChar;
                if (ch == '\r' || ch == '\n')
                {
                    okClicked = true;
                    password = sb.ToString();
                    break;
                }
                if (ch == (char)27) //ESC
                {
                    okClicked = false;
                    break;
                }
                // Console.ReadKey echoes the backspace, moving the cursor left. With characters
                // buffered, " \b" blanks the last '*' and steps back; with an empty buffer, the
                // space only moves the cursor forward again.
                if (ch == '\b')
                {
                    if (sb.Length > 0)
                    {
                        sb.Length--;
                        Console.Write(" \b");
                    }
                    else
                        Console.Write(" ");
                }
                else
                {
                    sb.Append(ch);
                    // ReadKey echoed the typed character, and "\b*" overwrites it with an asterisk
                    // so the password is not shown.
                    Console.Write("\b*");
                }
            }
            Console.WriteLine();
        }

        public void OnConnectionStarting()
        {
        }

        public void OnConnectionCompleted(SshConnectionWorker target, Exception error)
        {
        }

        /// <summary>
        /// Leaves password and okClicked as passed, so proxy authentication is not answered from
        /// the console.
        /// </summary>
        public void ProxyAuthRequest(BackgroundSessionInitiator sender, string proxySettingsName, ref string password, ref bool okClicked)
        {
        }
    }

    public List<ConnectionPool.SshSessionInfo> GetPoolEntries()
    {
        // Returns a snapshot built under the pool lock, listing active and idle records for every
        // key.
        return Connections.GetConnectionInfos();
    }

    /// <summary>
    /// Puts an already-connected worker into the pool under an SSH key for its user and host; a
    /// null worker is ignored.
    /// </summary>
    internal void RegisterConnection(SSHConnectionSettings settings, SshConnectionWorker t)
    {
        if (t != null)
        {
            t.EnvironmentStyle = LinuxExpectedEnvironmentStyle;
            var key = new ConnectionKey(TransportType.SSH, settings.UserName, settings.HostName);
            // The record starts with no references. OpenTarget can reuse it, and the cleanup
            // thread may dispose it once it stays unused past the idle time.
            Connections.RegisterRecord(key, new ConnectedTarget(t, settings, IsBatchMode, HostDirectoryResolver));
        }
    }

    public void CleanupIdleConnections(int idleTimeMinutes)
    {
        // Cleanup runs on a new thread, so this returns before any record is disposed.
        Connections.StartCleanup(idleTimeMinutes);
    }

    internal static void StartSshTerminal(string connection)
    {
        if (connection == null)
            throw new Exception("Cannot start SSH terminal for an unsaved SSH connection");

        // The terminal is expected next to the executing assembly. It receives the connection as
        // one quoted argument, e.g. a connection named C gives "/ssh:C" in quotes.
        string str = Assembly.GetExecutingAssembly().Location;
        str = Path.Combine(Path.GetDirectoryName(str), "SmarTTY.exe");
        Process.Start(str, "\"/ssh:" + connection + "\"");
    }

    public TargetController OpenRootConnection(string hostName, bool preferRoot)
    {
        // Starts with root and switches to the first saved non-root user when root is not
        // preferred or not saved. Example: with alice and root saved, preferRoot true gives root
        // and false gives alice. With only root saved, the result is root either way, and with
        // nothing saved it is also root.
        var savedConnections = connectionStore.GetSettingsForHost(hostName);
        var hostSettings = new RemoteHostSettings { HostName = hostName, UserName = "root", Transport = TransportType.SSH };
        if (savedConnections != null)
        {
            bool haveRoot = false;
            string otherUser = null;
            foreach (var settings in savedConnections)
            {
                if (settings.UserName == "root")
                    haveRoot = true;
                else if (otherUser == null)
                    otherUser = settings.UserName;
            }

            if (otherUser != null && (!preferRoot || !haveRoot))
                hostSettings.UserName = otherUser;
        }
        return OpenTarget(hostSettings, AccessFlags8.None, null);
    }

    internal struct ConnectionKey
    {
        public readonly string UserName;
        public readonly string HostName;
        public readonly string Scheme;

        public ConnectionKey(RemoteHostSettings hostSettings)
            : this(hostSettings.Transport, hostSettings.UserName, hostSettings.HostName)
        {
        }

        /// <summary>
        /// Scheme holds the transport enum's name, so keys differ by transport even with the same
        /// user and host.
        /// </summary>
        public ConnectionKey(TransportType transport, string userName, string hostName)
        {
            UserName = userName;
            HostName = hostName;
            Scheme = transport.ToString();
        }

        public override string ToString() => Scheme + "://" + UserName + "@" + HostName;
    }

    /// <summary>
    /// Forwarding handle over one pooled connection that owns a single reference on it. Every
    /// member goes through Record, which throws ObjectDisposedException once Dispose has run.
    /// </summary>
    internal class SshTargetReference : ICommandContext, IDisposable, IHostConnectionInfo
    {
        ConnectionPool.PooledConnection referencedRecord;
        ConnectionFactory owner;

        ConnectionPool.PooledConnection Record => referencedRecord ?? throw new ObjectDisposedException("SSHTargetReference");

        public SshTargetReference(ConnectionFactory owner, ConnectionPool.PooledConnection record)
        {
            this.owner = owner;
            referencedRecord = record ?? throw new ArgumentNullException("referencedRecord");
        }

        public SshConnectionWorker HostName => Record.target.Connection;
        public bool UseSsh => Record.target.UsesSsh;
        public SSHConnectionSettings SshSettings => Record.target.SshSettings;

        public bool ExecuteTool(string directory, IEnumerable<LocalUploadFile> files, IEnumerable<FileEntry2> entries, OutputLineHandler2 outputHandler, TransferProgressHandler progressHandler, ErrorHandler errorHandler = null)
            => Record.target.ExecuteTool(directory, files, entries, outputHandler, progressHandler, errorHandler);

        public bool TryExecute(string command, string arguments, out string output, SimpleProgressHandler progressHandler = null)
            => Record.target.TryExecute(command, arguments, out output, progressHandler);

        public bool TryResolve(string command, string arguments, string directory, out string output, OutputLineHandler2 outputHandler)
            => Record.target.TryResolve(command, arguments, directory, out output, outputHandler);

        public string ToolName => Record.target.ToolName;

        public ISession CreateCommand(IPipeEventListener listener, out string command) => Record.target.CreateCommand(listener, out command);

        public ISession CreateSession(IPipeEventListener listener, string command) => Record.target.CreateSession(listener, command);

        public IConnection StartProcess(ControllerBase controller, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
            => Record.target.StartProcess(controller, command, arguments, directory, environment, flags);

        public ISession LaunchCommand(IPipeEventListener listener, string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
            => Record.target.LaunchCommand(listener, command, arguments, directory, environment, flags);

        public void Dispose()
        {
            // Exchange lets only the first Dispose call decrement, even across threads. When the
            // count reaches zero the release time is stamped, starting the idle timer that
            // CleanupThreadProc checks.
            var record = Interlocked.Exchange(ref referencedRecord, null);
            if (record != null && Interlocked.Decrement(ref record.refCount) == 0)
                record.releasedAt = DateTime.Now;
        }

        public ExpectedEnvironmentStyle Style => Record.target.Style;

        public byte[] ExportBytes(string path, int maxSize) => Record.target.ExportBytes(path, maxSize);

        public ISshChannel RunCommand(string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags)
            => Record.target.RunCommand(command, arguments, directory, environment, flags);

        public IDescribable GetHost(string name) => Record.target.GetHost(name);

        public bool Validate() => Record.target.Validate();

        public void Reset()
        {
            Record?.target?.Reset();
        }

        public HostWideSettingsStore.HostSettings HostSettings => Record.target.HostSettings;
    }

    /// <summary>
    /// Keeps, per ConnectionKey, one current record that new requests share and a list of older
    /// records that may still be referenced. All access to records happens under a lock on the
    /// dictionary, and targets are disposed outside it.
    /// </summary>
    public class ConnectionPool : IDisposable
    {
        readonly Dictionary<ConnectionKey, PoolEntry> records = new Dictionary<ConnectionKey, PoolEntry>();

        static bool IsValid(ConnectedTarget target) => target.Validate();

        /// <summary>
        /// Returns the current record with one more reference if it still validates. An invalid one
        /// is moved to the idle list, where it stays until its references drop to zero. The factory
        /// then runs while the lock is held, so other acquisitions wait for the new connection; a
        /// null result throws OperationCanceledException.
        /// </summary>
        internal PooledConnection AcquireRecord(RemoteHostSettings hostSettings, Func<RemoteHostSettings, ConnectedTarget> factory)
        {
            using (HostHelpers.DeferredCallQueue.EnterScope())
            lock (records)
            {
                var key = new ConnectionKey(hostSettings);
                if (records.TryGetValue(key, out var entry))
                {
                    if (entry.Current != null && IsValid(entry.Current.target))
                    {
                        Interlocked.Increment(ref entry.Current.refCount);
                        return entry.Current;
                    }

                    if (entry.Current != null)
                    {
                        entry.IdleRecords.Add(entry.Current);
                        entry.Current = null;
                    }
                }

                var target = factory(hostSettings);
                if (target == null)
                    throw new OperationCanceledException();

                if (entry == null)
                    records[key] = entry = new PoolEntry();

                // The caller's reference is counted from the start, so cleanup cannot dispose the
                // record until the returned SshTargetReference is disposed.
                entry.Current = new PooledConnection { refCount = 1, target = target };
                return entry.Current;
            }
        }

        public List<SshSessionInfo> GetConnectionInfos()
        {
            lock (records)
            {
                var result = new List<SshSessionInfo>();
                foreach (var kv in records)
                {
                    if (kv.Value.Current != null)
                        result.Add(kv.Value.Current.ToInfo(kv.Key.ToString(), true));
                    foreach (var record in kv.Value.IdleRecords)
                        result.Add(record.ToInfo(kv.Key.ToString(), false));
                }
                return result;
            }
        }

        /// <summary>
        /// Makes target the current record for key and moves any previous current record to the
        /// idle list. The new record has zero references and a release time of now, so it counts as
        /// idle from this moment.
        /// </summary>
        internal void RegisterRecord(ConnectionKey key, ConnectedTarget target)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            lock (records)
            {
                if (records.TryGetValue(key, out var entry) && entry.Current != null)
                {
                    entry.IdleRecords.Add(entry.Current);
                    entry.Current = null;
                }

                if (entry == null)
                    records[key] = entry = new PoolEntry();

                entry.Current = new PooledConnection { refCount = 0, target = target, releasedAt = DateTime.Now };
            }
        }

        public void StartCleanup(int idleTimeMinutes)
        {
            new Thread(CleanupThreadProc).Start(idleTimeMinutes);
        }

        /// <summary>
        /// Expired records and keepalive targets are collected under the lock, then disposed or
        /// pinged after it is released, so network calls do not hold the pool lock. Any exception
        /// ends the pass silently.
        /// </summary>
        void CleanupThreadProc(object arg)
        {
            try
            {
                int idleTimeMinutes = (int)arg;
                var expiredRecords = new List<PooledConnection>();
                var keepaliveTargets = new List<RemoteFileSystem>();
                lock (records)
                {
                    foreach (var kv in records)
                    {
                        var entry = kv.Value;
                        // A current record expires only when unreferenced for longer than
                        // idleTimeMinutes; with 0, any unreferenced current record whose release
                        // time has passed goes. Otherwise the current connection is pinged if it
                        // asks for keepalives.
                        if (entry.Current != null && entry.Current.refCount == 0 && (DateTime.Now - entry.Current.releasedAt).TotalMinutes > idleTimeMinutes)
                        {
                            expiredRecords.Add(entry.Current);
                            entry.Current = null;
                        }
                        else if (entry.Current?.target?.Connection?.NeedsKeepalive == true)
                            keepaliveTargets.Add(entry.Current?.target?.Connection);

                        // Idle records are dropped as soon as nothing references them, with no
                        // time limit. The i-- keeps the index on the element that moved into the
                        // removed slot.
                        for (int i = 0; i < entry.IdleRecords.Count; i++)
                        {
                            if (entry.IdleRecords[i].refCount == 0)
                            {
                                expiredRecords.Add(entry.IdleRecords[i]);
                                entry.IdleRecords.RemoveAt(i--);
                            }
                            else if (entry.IdleRecords[i]?.target?.Connection?.NeedsKeepalive == true)
                                keepaliveTargets.Add(entry.IdleRecords[i]?.target?.Connection);
                        }
                    }
                }

                foreach (var record in expiredRecords)
                {
                    try
                    {
                        // Clearing target after disposal marks the record as spent; a failing
                        // Dispose leaves target set and is ignored.
                        record.target.Dispose();
                        record.target = null;
                    }
                    catch
                    {
                    }
                }

                foreach (var target in keepaliveTargets)
                    target?.SendKeepalive();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empties the dictionary under the lock, then disposes current and idle targets. Every
        /// error is ignored, so one failing target does not stop the rest.
        /// </summary>
        public void Dispose()
        {
            try
            {
                var entries = new List<PoolEntry>();
                lock (records)
                {
                    foreach (var entry in records.Values)
                        entries.Add(entry);
                    records.Clear();
                }

                foreach (var entry in entries)
                {
                    if (entry.Current != null)
                    {
                        try
                        {
                            entry.Current.target.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    if (entry.IdleRecords != null)
                    {
                        foreach (var record in entry.IdleRecords)
                        {
                            try
                            {
                                record.target.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One connection plus its usage data. References change refCount with Interlocked, and the
        /// pool sets it directly under its lock. releasedAt is the last time the count fell to
        /// zero, and createdAt is when the record object was made.
        /// </summary>
        internal class PooledConnection
        {
            public ConnectedTarget target;
            public int refCount;
            public DateTime releasedAt;
            public DateTime createdAt = DateTime.Now;

            /// <summary>
            /// key is the ConnectionKey text, and isActive tells whether this is the entry's
            /// current record rather than an idle one.
            /// </summary>
            public SshSessionInfo ToInfo(string key, bool isActive)
            {
                return new SshSessionInfo
                {
                    Key = key,
                    Attempts = target.Connection.ConnectionAttempts,
                    IsActive = isActive,
                    RefCount = refCount,
                    FirstUsedAt = createdAt,
                    LastUsedAt = releasedAt,
                    Remote = target.Connection.RemoteInfo,
                    TrafficCounters = target.Connection.GetTransferredByteCounts(),
                    ActiveChannels = target.Connection.ActiveChannels
                };
            }
        }

        /// <summary>
        /// Current serves new requests; IdleRecords hold replaced records until their last
        /// reference goes.
        /// </summary>
        internal class PoolEntry
        {
            public PooledConnection Current;
            public List<PooledConnection> IdleRecords = new List<PooledConnection>();
        }

        public class SshSessionInfo
        {
            public string Key;
            public int Attempts;
            public int RefCount;
            public bool IsActive;
            public DateTime FirstUsedAt;
            public DateTime LastUsedAt;
            public RemoteFileSystem.HostInfo Remote;
            /// <summary>Bytes sent and received through the session's channels so far.</summary>
            public SshConnectionWorker.ByteCounts TrafficCounters;
            /// <summary>Channels open on the session.</summary>
            public int ActiveChannels;
        }
    }
}
