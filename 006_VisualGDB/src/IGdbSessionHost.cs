using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDBExtensibility.LiveWatch;
using VisualTTY.DeviceTerminal;

/// <summary>
/// The broad surface a debug session offers to tool windows and commands.
/// </summary>
public interface IGdbSessionHost {
    string ProjectName { get; }
    /// <summary>
    /// These three events use ThreadStart, so their handlers take no arguments.
    /// </summary>
    event ThreadStart DebugStarted;
    event ThreadStart DebugStopped;
    event ThreadStart DebugReset;
    bool IsConnected { get; }
    void Disconnect();
    void SetVariable(string name, string value);
    void SetFlag(string name, bool value);
    string GetSetting(string name);
    VisualGDBProjectSettings2 GetProjectSettings();
    string GetStatus();
    void WriteLine(string text);
    /// <summary>
    /// A null allowSideEffects leaves the decision about side effects to the implementation.
    /// </summary>
    EvaluationResult Evaluate(string expression, bool? allowSideEffects);
    IProjectConfiguration FindFile(string path);
    IProjectConfiguration FindDirectory(string path);
    /// <summary>
    /// Opens a document in the editor at a position; a line or column of -1 is the default when
    /// no position is given.
    /// </summary>
    IKeyValueStore OpenFile(string path, int line = -1, int column = -1, ExportFlags flags = ExportFlags.Default);
    void SelectFrame(int index);
    /// <summary>
    /// The address and scalar type let the watch read memory directly.
    /// </summary>
    void AddLiveWatch(string expression, string name, ulong address, ScalarVariableType type);
    void RemoveWatch(string expression);
    void MoveCursor(string file, int line, int column);
    void Unregister(string name);
    /// <summary>
    /// Passing restart as true asks for a relaunch rather than a first launch.
    /// </summary>
    void Launch(GDBSessionLaunchOptions options, bool restart = false);
    void Start();
    ICppLanguageService GetLanguageService();
    EvaluationContext Session { get; }
    string Path { get; }
    IProgressPresenter ActiveToolchain { get; }
    /// <summary>
    /// An index of -1 and the Invalid type are the defaults used when none is given.
    /// </summary>
    void PinVariable(string expression, int index = -1, ScalarVariableType type = ScalarVariableType.Invalid);
    void SendRequest(RealtimeWatchRequest request);
    void Seek(ulong address);
    IProjectService GetWatchList();
    string[] GetNames();
    void SetNames(string[] names);
    /// <summary>
    /// Brings up the GDB session window for the given reason.
    /// </summary>
    void ShowGDBSession(GDBSessionActivationReason reason);
    /// <summary>
    /// With create set to false, no new session is made when none exists yet.
    /// </summary>
    IScopedLog CreateSession(ProjectSettingsKeys key, bool create = true);
    /// <summary>
    /// If settings is left null, the host chooses which project settings apply.
    /// </summary>
    void Configure(RemoteHostSettings host, DeploymentProfile profile, VisualGDBProjectSettings2 settings = null);
    IDisposable Subscribe();
    IAdvancedControlHost ControlHost { get; }
    /// <summary>
    /// Runs the add-in command with the given id; the result is what the command hands back (a
    /// tool window, a navigator...), or null.
    /// </summary>
    object InvokeCommand(AnnotationCommandIds id);
    IReportViewer FindSymbol(string name);
    void SetValue(string name, string value);
    /// <summary>
    /// Has the IDE read the breakpoints of the session again (after their paths were remapped).
    /// </summary>
    void RefreshBreakpoints(DebugSession session);
    /// <summary>
    /// Has the IDE reload the symbols of the session's modules (after gdb loaded new ones).
    /// </summary>
    void ReloadSymbols(DebugSession session);
    /// <summary>
    /// Runs a gdb command in the active session as if typed in the IDE's command window; with
    /// waitForCompletion the call returns once gdb answered.
    /// </summary>
    void ExecuteGDBCommand(string command, bool waitForCompletion);
    /// <summary>
    /// Runs an IDE command by its name with the given argument text.
    /// </summary>
    void ExecuteCommand(string command, string arguments);
    /// <summary>
    /// Shows a text in the IDE's status bar with the progress done of total; a null text clears
    /// it, a negative total shows no progress bar.
    /// </summary>
    void SetStatusText(string text, int done = -1, int total = -1);
    void AddBreakpoint(DebuggerSession.BreakpointManager.BreakpointLocation location);
    void SetPosition(string file, int line);
    void Connect(DeviceTerminalSettings terminalSettings, VisualGDBProjectSettings2 settings, string name, IStringFormatter formatter);
    IDisposable Open(string name);
    /// <summary>
    /// The nullable result carries the dialog outcome, which may be undecided.
    /// </summary>
    bool? ShowDialog(Window window);
    void Show(Window window);
    bool CanClose(Window window);
    void SetFilter(Predicate<string> filter);
    IOutputPane Output { get; }
    bool IsBusy { get; }
    void Apply(Priority3 priority);
    void Refresh();
    void Navigate(string location);
    MemoryWindow GetItem(int index);
    /// <summary>
    /// The action runs with a title and text shown; cancelAction is the hook used when it is
    /// cancelled.
    /// </summary>
    bool TryFind(ThreadStart action, string title, string text, bool cancellable, ThreadStart cancelAction);
    void AddNodes(ISymbolFindResultsNode[] nodes);
    ICommandOutput Resolve(BuildLogRequest request);
    bool IsReady { get; }
    void Flush();
    /// <summary>
    /// By default the file opens writable, since readOnly is false.
    /// </summary>
    IMetricSink OpenFile(string path, string name, bool readOnly = false);
    /// <summary>
    /// Called before a file is written: a file under source control is checked out first.
    /// </summary>
    void MakeFileWritable(string path);
    void ClearResults();
    void Save(ISelectionHost2 host, bool force = false);
    void Stop();
    void Pause();
    IProjectDescriptor Commands { get; }
    IResultsView Results { get; }
    IEventSource2 Diagnostics { get; }
    IProgressIndicator Progress { get; }
    /// <summary>
    /// UI-bound calls should be marshalled through this dispatcher.
    /// </summary>
    Dispatcher UiDispatcher { get; }
    bool IsEnabled { get; }
    void Reload();
    /// <summary>
    /// Connects debug sessions to the watchers that produce tips for them.
    /// </summary>
    JsonServerManager JsonServerManager { get; }
    /// <summary>
    /// What the debug sessions share with the debugger windows (the tip source).
    /// </summary>
    HostDebugContext DebugContext { get; }
}
