using System.Windows.Threading;

/// <summary>
/// Central access point for host state, the UI dispatcher and project services.
/// </summary>
public interface IHostServices
{
    int RetryCount
    {
        get;
    }

    bool IsEnabled
    {
        get;
    }

    void Configure(LogVerbosity verbosity, string text, bool useNewLine);

    void Log(string message);

    /// <summary>
    /// Execute reports failures through errorHandler, while ExecuteSafe takes a timeout instead.
    /// </summary>
    _ResultType Execute<_ResultType>(IOperationCallback<_ResultType> callback, string title, ErrorHandler2 errorHandler, params string[] arguments);

    _ResultType ExecuteSafe<_ResultType>(IOperationCallback<_ResultType> callback, string title, int timeout, params string[] arguments);

    /// <summary>
    /// WPF dispatcher for the UI thread; UI objects must be touched through it.
    /// </summary>
    Dispatcher UiDispatcher
    {
        get;
    }

    bool IsAvailable
    {
        get;
    }

    ConnectionFactory HostConnectionFactory
    {
        get;
    }

    IGdbSessionHost ProjectRegistry
    {
        get;
    }

    /// <summary>
    /// Creates a new context, unlike Context, which returns the current one.
    /// </summary>
    IGdbSessionHost CreateContext();

    VisualGDB.VisualGDBSettings AppSettings
    {
        get;
    }

    IBuildNotifier Toolchain
    {
        get;
    }

    ActiveProjectContext Platform
    {
        get;
    }

    bool IsUnattended
    {
        get;
    }

    IBuildCommandRunner Resolve(BuildLogRequest request);

    OutgoingTransferGate Device
    {
        get;
    }

    IDebugHost Session
    {
        get;
    }

    /// <summary>
    /// True when diagnostic messages are to be shown to the user.
    /// </summary>
    bool ShowDiagnostics
    {
        get;
    }

    /// <summary>
    /// Major version of the hosting IDE, or 0 when no IDE hosts the program.
    /// </summary>
    int Major2
    {
        get;
    }

    /// <summary>
    /// Told when a debug session has attached to its GDB, so that the host's tool windows can
    /// follow it; null when nothing watches sessions.
    /// </summary>
    IDebugSessionObserver SessionObserver
    {
        get;
    }

    /// <summary>
    /// Keeps the host showing that it is busy from Begin until the returned object is disposed;
    /// null when the host shows no such state.
    /// </summary>
    IBusyIndicator BusyIndicator
    {
        get;
    }

    /// <summary>
    /// True when the host can search the open solution for kernel release projects, so that a
    /// debug session can step into a release that another project of the solution built.
    /// </summary>
    bool IsStepIntoReleaseSupported
    {
        get;
    }

    /// <summary>
    /// True when progress is not to be shown in the docked progress areas of tool windows (the
    /// callers then use their own dialogs or waits).
    /// </summary>
    bool DisableDockedProgress
    {
        get;
    }

    /// <summary>
    /// Serializes the source transfers made to each remote host.
    /// </summary>
    HostTransferSynchronizer Synchronizer
    {
        get;
    }

    /// <summary>
    /// The IDE's user-interface services; null when no IDE hosts the program.
    /// </summary>
    IPlatformUI PlatformUI
    {
        get;
    }

    /// <summary>
    /// The team settings that this host follows; null when it follows none.
    /// </summary>
    VisualGDB.Backend.TeamSettings.TeamSettingsEngine TeamSettings
    {
        get;
    }

    /// <summary>
    /// The window the user works in; null when the host has none.
    /// </summary>
    IHostWindow GetActiveWindow();

    /// <summary>
    /// Tells the user about an error that does not stop the current operation.
    /// </summary>
    void ShowError(string message);
}
