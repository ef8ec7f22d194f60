/*
 * Central factory for target connections: it owns the saved SSH connection store, the connection
 * pool, alias definitions, host-wide settings and custom target factories loaded from the
 * registry. A background service thread, started by the constructor or on demand, calls a
 * scheduled reconnect callback and polls the VFS monitor. It stops on Dispose, or when the
 * creating thread exits or a hosting MSBuild reports build completion; in those last cases it also
 * runs idle-connection cleanup. The other partial class parts add the SSH, alias and tool-building
 * logic.
 */
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using VisualTTY;
using VisualTTY.Backend;
using VisualGDBExtensibility;

public partial class ConnectionFactory : IDisposable, IPathMapper
{
    public struct ConnectionEditResult
    {
        public VisualTTY.SSHConnectionSettings Settings;
        SshConnectionWorker _CreatedSession;
        /// <summary>
        /// A default-valued result, as returned when the dialog is cancelled, has null Settings, so
        /// HasSettings is false.
        /// </summary>
        public bool HasSettings => Settings != null;
        /// <summary>The user confirmed the dialog and it produced settings (see HasSettings).</summary>
        public bool DoneOK => HasSettings;
        /// <summary>The settings the dialog produced (see Settings).</summary>
        public VisualTTY.SSHConnectionSettings NewSettings => Settings;
        /// <summary>Host-wide settings changed in the dialog; null when they were left as they are.</summary>
        public HostWideSettingsStore.HostSettings? AdjustedPerHostSettings;
        public SshConnectionWorker CreatedSession { get { return _CreatedSession; } set { _CreatedSession = value; } }
    }

    public static readonly NewConnectionController.WindowCustomization NewHostSettingsCustomization = new NewConnectionController.WindowCustomization() { Caption = "Create a New SSH Connection", ConnectButtonText = "_Create", SaveCheckboxVisible = false, AllowSavingPassword = true, ShowAliasField = false };
    public static readonly NewConnectionController.WindowCustomization EditConnectionCustomization = new NewConnectionController.WindowCustomization() { Caption = "Edit an SSH Connection", ConnectButtonText = "_Update", SaveCheckboxVisible = false, AllowSavingPassword = true, ShowAliasField = false, HeaderText = "SSH Connection Settings" };

    /// <summary>
    /// How many times a connection should be retried before an exception is thrown
    /// </summary>
    public int MaxConnectionRetries = 0;
    /// <summary>
    /// Console mode replaces dialogs and progress windows with console prompts and messages.
    /// </summary>
    public readonly bool IsConsoleMode;
    public readonly bool IsBatchMode;
    bool _IsDisposed;
    public bool IsDisposed { get => _IsDisposed; private set => _IsDisposed = value; }

    readonly ConnectionStore connectionStore;
    public ConnectionStore ConnectionStore => connectionStore;
    public readonly SharedFolderManager PathMapper;
    public readonly FileAttributeSetter DravidorSync;

    System.Threading.Thread CallerThread, ServiceWatchdogThread;
    readonly System.Threading.ManualResetEvent ServiceThreadStarted = new System.Threading.ManualResetEvent(false);
    readonly System.Threading.ManualResetEvent vkCraftHostTerminationRequest = new System.Threading.ManualResetEvent(false);
    Action<bool> ServiceCallback;
    DateTime LastServiceCallbackTime;
    TimeSpan CallbackInterval;

    #region Service Thread
    /// <summary>
    /// The first callback runs one interval after scheduling and then every interval; the service
    /// thread checks about every 100 ms. The argument is true only when the call falls on the
    /// loop's first pass.
    /// </summary>
    public void ScheduleReconnectCallback(Action<bool> callback, TimeSpan interval)
    {
        CallbackInterval = interval;
        LastServiceCallbackTime = DateTime.Now + interval;
        ServiceCallback = callback;
        EnsureServiceRunning();
    }

    public void EnsureServiceRunning()
    {
        // The thread that starts the service is recorded, and the service stops when that thread
        // dies.
        if (ServiceWatchdogThread?.IsAlive == true)
            return;

        CallerThread = Thread.CurrentThread;

        ServiceThreadStarted.Reset();
        ServiceWatchdogThread = new System.Threading.Thread(ServiceThreadProc);
        ServiceWatchdogThread.Start();
        // Waits up to 10 s for the first loop pass, which runs any due callback before signalling.
        ServiceThreadStarted.WaitOne(10000);
    }

    private void ServiceThreadProc()
    {
        try
        {
            Thread.CurrentThread.Name = "VisualKernel SSH target factory service thread";
        }
        catch
        {

        }

        ManualResetEvent buildCompleted = null;
        // Inside MSBuild, the service also reads the private static s_buildComplete event of
        // MSBuildApp through reflection, so it can stop when the build finishes. If that lookup
        // fails, the service runs without it and only the message is printed.
        if (Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName).ToLower() == "msbuild")
        {
            try
            {
                var asm = Assembly.GetEntryAssembly();
                var msbuild = asm.GetType("Microsoft.Build.CommandLine.MSBuildApp") ?? throw new Exception("Failed to locate MSBuild app type");
                var s_buildComplete = msbuild.GetField("s_buildComplete", BindingFlags.NonPublic | BindingFlags.Static) ?? throw new Exception("Failed to locate s_buildComplete");
                var evt = s_buildComplete.GetValue(null) as System.Threading.ManualResetEvent ?? throw new Exception("s_buildComplete is not set");
                buildCompleted = evt;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to find MSBuild completion event: " + ex.Message);
            }
        }

        for (int counter = 0; ; counter++)
        {
            if (ServiceCallback != null && LastServiceCallbackTime <= DateTime.Now)
            {
                try
                {
                    // Exceptions from the callback are swallowed so the service loop keeps
                    // running.
                    ServiceCallback?.Invoke(counter == 0);
                }
                catch
                {
                }
                LastServiceCallbackTime = DateTime.Now + CallbackInterval;
            }

            ServiceThreadStarted.Set();
            // Each pass also polls the VFS monitor, so when the service thread stops, that polling
            // stops too.
            VkVfsProject.RunVfsMonitorPolling();
            // The 100 ms wait on the termination event sets the loop's pace; Dispose sets the
            // event for a normal stop.
            if (vkCraftHostTerminationRequest.WaitOne(100))
            {
                serviceWatchdogInfo = new ServiceState() { Status = caption_controlled };
                return; //Normal termination request 
            }
            else if ((CallerThread != null && !CallerThread.IsAlive) || (buildCompleted != null && buildCompleted.WaitOne(0)))
            {
                // When the creating thread has exited or the build has finished, the exit state is
                // recorded. Cleanup with zero idle minutes then disposes unreferenced pooled
                // connections.
                serviceWatchdogInfo = new ServiceState()
                { Status = caption_host_exit, CallerThread = CallerThread, CompletionEvent = buildCompleted, PollDelay = CallerThread?.IsAlive == true ? 1000 : 100, MsBuildResult = buildCompleted?.WaitOne(0) };
                
                CleanupIdleConnections(0);
                return;
            }
        }
    }

    /// <summary>
    /// Written only by the service thread when it exits, describing why it stopped.
    /// </summary>
    static ServiceState serviceWatchdogInfo;

    private class ServiceState
    {
        public int Status;
        internal Thread CallerThread;
        internal ManualResetEvent CompletionEvent;
        internal int PollDelay;
        internal bool? MsBuildResult;
        internal DateTime CreatedAt = DateTime.Now;
    }

    /// <summary>
    /// Status values stored in ServiceState: 1 for a stop requested through Dispose, 2 for a stop
    /// because the host exited or the build completed.
    /// </summary>
    private int caption_controlled = 1;
    private int caption_host_exit = 2;
    #endregion

    void ShowMSBuildError(string message)
    {
        Console.WriteLine(message);
    }

    /// <summary>
    /// Runs the connection dialog through HostHelpers.InvokeWithResult, filling in host and user
    /// when given. Settings are returned only when the dialog closes with OK and produced final
    /// settings; otherwise the default result has HasSettings false.
    /// </summary>
    public static ConnectionEditResult ShowNewConnectionDialog(NewConnectionController.WindowCustomization customization, SSHConnectionSettings originalSettings = null, string userName = null, string hostName = null)
    {
        return HostHelpers.InvokeWithResult(new HostHelpers.ResultFunc<ConnectionEditResult>(delegate ()
        {
            var wnd = new VisualGDB.WPF.NewSSHConnectionWindow(originalSettings, customization);
            if (hostName != null)
                wnd.Controller.HostName = hostName;

            if (userName != null)
                wnd.Controller.UserName = userName;

            if (HostHelpers.ShowWindowDialog(wnd) == true && wnd.Controller.FinalSettings != null)
                return new ConnectionEditResult { Settings = wnd.Controller.FinalSettings, CreatedSession = wnd.Controller.CreatedSession };

            return default(ConnectionEditResult);
        }));
    }

    public IEnumerable<ICustomTargetFactory> CustomTargetFactories
    {
        get
        {
            // Without the admin feature no factories are listed, matching OpenTarget's refusal of
            // custom targets.
            if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                return new ICustomTargetFactory[0];
            return customTargetFactories.Values;
        }
    }

    /// <summary>
    /// PTY request timing from the SSH settings (extra delay, minimal delay between requests).
    /// </summary>
    public SshOptions.SshTimingOptions Options = new SshOptions.SshTimingOptions();
    public readonly HostWideSettingsStore HostDirectoryResolver = new HostWideSettingsStore();
    readonly ConnectionPool Connections = new ConnectionPool();
    public readonly ConnectionAliasStore Aliases = new ConnectionAliasStore();
    public ExpectedEnvironmentStyle LinuxExpectedEnvironmentStyle = ExpectedEnvironmentStyle.AgentSetsEnvironmentVariables;
    readonly Dictionary<string, ICustomTargetFactory> customTargetFactories = new Dictionary<string, ICustomTargetFactory>();
    /// <summary>
    /// Maps host name to the time of the last cancelled connection attempt, guarded by locking the
    /// dictionary itself.
    /// </summary>
    readonly Dictionary<string, DateTime> recentConnectionFailures = new Dictionary<string, DateTime>();
    /// <summary>
    /// Cached gdbserver escaping modes keyed by "host|command".
    /// </summary>
    readonly Dictionary<string, VisualGDBProjectHelpers.GDBServerArgumentEscapingMode> gdbServerEscapingModes = new Dictionary<string, VisualGDBProjectHelpers.GDBServerArgumentEscapingMode>();

    /// <summary>
    /// The service thread starts before custom target providers are loaded. Each string value under
    /// the registry key is an assembly path. Every type there implementing ICustomTargetFactory is
    /// created with its public parameterless constructor and keyed by UniqueID, a later duplicate
    /// replacing an earlier one. A failure skips the rest of that assembly and is only logged.
    /// </summary>
    public ConnectionFactory(bool commandLine, bool isInTeamMode, bool autoStartService = true)
    {
        DravidorSync = new FileAttributeSetter(HostHelpers.GetTargetToolPath("DravidorSync.cpp"), this);
        IsConsoleMode = commandLine;
        IsBatchMode = isInTeamMode;

        // Saved SSH connections live in the VisualGDB\SSHConnections folder under the user's
        // roaming application data.
        var settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VisualGDB\\SSHConnections");
        connectionStore = new ConnectionStore(settingsDir);
        PathMapper = new SharedFolderManager(this);

        if (autoStartService)
            EnsureServiceRunning();

        try
        {
            using (var ck = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\CustomTargetProviders"))
                if (ck != null)
                    foreach (string s in ck.GetValueNames().Select(x => ck.GetValue(x)).OfType<string>())
                        try
                        {
                            Logger.Default.WriteLine("Trying to load custom target provider from " + s + "...");
                            Assembly a = Assembly.LoadFrom(s);
                            foreach (var t in a.GetTypes())
                                if (t.GetInterfaces().Contains(typeof(ICustomTargetFactory)))
                                {
                                    var constructor = t.GetConstructor(new Type[0]);
                                    if (constructor == null)
                                        throw new Exception(t.FullName + " does not have a public default constructor");
                                    var factory = (ICustomTargetFactory)constructor.Invoke(new object[0]);
                                    customTargetFactories[factory.UniqueID] = factory;
                                    Logger.Default.WriteLine("Registered a custom target factory for " + factory.UniqueID);
                                }
                        }
                        catch (Exception ex)
                        {
                            Logger.Default.ReportException(ex, "Failed to load the custom target factory from " + s);
                        }
        }
        catch (Exception ex)
        {
            Logger.Default.ReportException(ex, "Failed to build custom target provider list");
        }
    }

    public void Dispose()
    {
        // Setting the termination event makes the service thread exit on its next wait and record
        // a controlled stop. The pool is disposed without waiting for the thread.
        IsDisposed = true;
        vkCraftHostTerminationRequest.Set();
        Connections.Dispose();
    }
}
