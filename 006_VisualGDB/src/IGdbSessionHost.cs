using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using AlviVia;
using VisualGDB.Add_In;
using VisualGDB;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDBExtensibility.LiveWatch;
using VisualTTY.DeviceTerminal;

/// <summary>
/// The broad surface a debug session offers to tool windows and commands: the IDE-side host
/// (the package's DebuggerToolHost) behind HostHelpers.AppServices.ProjectRegistry. A host
/// without an IDE has none (ProjectRegistry is null there).
/// </summary>
public interface IGdbSessionHost {
    /// <summary>
    /// The function of the IDE debugger's current stack frame.
    /// </summary>
    string CurrentFunctionName { get; }
    /// <summary>
    /// These three events use ThreadStart, so their handlers take no arguments. DebugStarted is
    /// raised when the debugged program starts running, DebugStopped when it stops in the debugger
    /// (break mode), DebugReset when the host shuts down.
    /// </summary>
    event ThreadStart DebugStarted;
    event ThreadStart DebugStopped;
    event ThreadStart DebugReset;
    bool IsInBreakMode { get; }
    void ToggleHexDisplay();
    /// <summary>
    /// Runs an IDE command by its name with the given argument text.
    /// </summary>
    void ExecuteCommand(string command, string arguments);
    /// <summary>
    /// Resumes the session through the IDE with the given gdb command standing for the resume (so
    /// that the IDE knows the target runs again); with waitForCompletion the call returns once the
    /// target stopped or ended. Does nothing outside break mode.
    /// </summary>
    void ExecuteGDBCommand(string command, bool waitForCompletion);
    string PreprocessExpression(string expression);
    VisualGDBProjectSettings2 GetActiveProjectSettings();
    string GetActiveConfigurationName();
    /// <summary>
    /// Closes the editor of the file: a null saveSwitch closes without saving, true prompts to
    /// save, false saves a modified document.
    /// </summary>
    CloseDocumentResult CloseDocumentFrame(string fileName, bool? saveSwitch);
    /// <summary>
    /// The solution's project with this project file, or null.
    /// </summary>
    IProjectConfiguration FindProject(string projectPath);
    /// <summary>
    /// The solution's project that uses this settings file, or null.
    /// </summary>
    IProjectConfiguration FindProjectBySettingsFile(string settingsFile);
    /// <summary>
    /// Opens a document in the editor at a position; a line or column of -1 is the default when
    /// no position is given.
    /// </summary>
    IKeyValueStore OpenFile(string path, int line = -1, int column = -1, ExportFlags flags = ExportFlags.Default);
    /// <summary>
    /// The level is 0-based.
    /// </summary>
    void SelectStackFrame(int level);
    /// <summary>
    /// The address and scalar type let the watch read memory directly.
    /// </summary>
    void AddLiveWatch(string name, string expression, ulong address, ScalarVariableType type);
    /// <summary>
    /// Opens the properties of the project with this project file.
    /// </summary>
    void ExecuteProjectProperties(string projectPath);
    /// <summary>
    /// Shows a text in the IDE's status bar with the progress done of total; a null text clears
    /// it, a negative total shows no progress bar.
    /// </summary>
    void SetStatusText(string text, int done = -1, int total = -1);
    /// <summary>
    /// Tells the IDE (its C++ language service) that the configuration of the project changed.
    /// </summary>
    void InvalidateProjectConfiguration(string projectPath);
    /// <summary>
    /// Launches a debug session; with noDebug the program runs without the debugger.
    /// </summary>
    void StartGdbSession(GDBSessionLaunchOptions options, bool noDebug = false);
    void RefreshLanguageServiceSettings();
    ICppLanguageService GetLanguageService();
    /// <summary>
    /// The thread and frame selected in the IDE debugger (both -1 outside break mode).
    /// </summary>
    FrameAndThread CurrentFrameAndThread { get; }
    string ActiveProjectPath { get; }
    IProgressPresenter ActiveToolchain { get; }
    /// <summary>
    /// A position of -1 and the Invalid type are the defaults used when none is given.
    /// </summary>
    void AddVisualWatch(string expression, int position = -1, ScalarVariableType type = ScalarVariableType.Invalid);
    void OnRealtimeWatchRequest(RealtimeWatchRequest request);
    void SetBreakpointAtAddress(ulong address);
    /// <summary>
    /// The project creator of the solution (adds projects, configurations and files).
    /// </summary>
    IProjectService CreateWatchSource();
    string[] GetOpenDocumentPaths();
    void OpenDocuments(string[] documents);
    /// <summary>
    /// Brings up the GDB session window for the given reason.
    /// </summary>
    void ShowGDBSession(GDBSessionActivationReason reason);
    /// <summary>
    /// The output pane of the kind, activated when asked; disposing the result lets the pane go.
    /// </summary>
    IScopedLog GetOutputPane(ProjectSettingsKeys pane, bool forceActivate);
    /// <summary>
    /// Shows the terminal of the remote host and types the command into it. If settings is left
    /// null, the host chooses which project settings apply.
    /// </summary>
    void ShowRemoteHostTool(RemoteHostSettings settings, TerminalTextRequest command, VisualGDBProjectSettings2 associatedProjectSettings = null);
    /// <summary>
    /// Disables the IDE's breakpoints until the result is disposed.
    /// </summary>
    IDisposable SuspendBreakpoints();
    IAdvancedControlHost ControlHost { get; }
    /// <summary>
    /// Runs the add-in command with the given id; the result is what the command hands back (a
    /// tool window, a navigator...), or null.
    /// </summary>
    object InvokeCommand(AnnotationCommandIds id);
    IEditorView FindDocumentWindow(string filePath);
    void OnOutputReceived(string text, string category);
    /// <summary>
    /// Has the IDE read the breakpoints of the session again (after their paths were remapped).
    /// </summary>
    void RefreshBreakpoints(DebugSession session);
    /// <summary>
    /// Has the IDE reload the symbols of the session's modules (after gdb loaded new ones).
    /// </summary>
    void ReloadSymbols(DebugSession session);
    void AddBreakpoint(DebuggerSession.BreakpointManager.BreakpointLocation location);
    void RemoveBreakpoint(string file, int line);
    void ConfigureTerminal(DeviceTerminalSettings terminalSettings, VisualGDBProjectSettings2 settings, string uniqueProjectName, IStringFormatter formatter);
    /// <summary>
    /// Keeps the resource (a COM port...) released for the IDE's own users while the result is
    /// held.
    /// </summary>
    IDisposable GetNullDisposable(string description);
    /// <summary>
    /// The nullable result carries the dialog outcome, which may be undecided.
    /// </summary>
    bool? ShowDialog(Window window);
    void WarnUnexpectedModal(Window window);
    bool IsTopmostModal(Window window);
    /// <summary>
    /// Removes the solution platforms that the filter matches.
    /// </summary>
    void ApplyFilter(Predicate<string> filter);
    LanguageSettings LanguageSettings { get; }
    bool IsDarkTheme { get; }
    void OpenOptionsPage(OptionsPageKind page);
    void Refresh();
    IAdvancedMemoryView ShowAdvancedMemoryWindow(int index);
    /// <summary>
    /// The action runs with a title and text shown; cancelAction is the hook used when it is
    /// cancelled.
    /// </summary>
    bool RunWithWaitDialog(ThreadStart action, string title, string text, bool cancellable, ThreadStart cancelAction);
    void ShowSymbolResults(ISymbolFindResultsNode[] results);
    ICommandOutput Resolve(BuildLogRequest request);
    bool HasActiveGdbSession { get; }
    void SaveAllDocuments();
    /// <summary>
    /// A wait dialog; driveWithOnIdleHandler lets the IDE's idle loop keep it updated.
    /// </summary>
    IMetricSink StartWaitDialog(string title, string message, bool driveWithOnIdleHandler);
    /// <summary>
    /// Called before a file is written: a file under source control is checked out first.
    /// </summary>
    void MakeFileWritable(string path);
    void ResetBuildPane();
    void OnSessionEnded();
    void OnSessionStarted();
    /// <summary>
    /// Shows the build results window (the advanced build log, where load and build errors are
    /// detailed).
    /// </summary>
    void ShowProjectBrowser();
    /// <summary>
    /// The solution: its projects, configurations and platforms.
    /// </summary>
    IProjectDescriptor ProjectCollection { get; }
    /// <summary>
    /// How the tool windows react to their activation reasons (the user can change it).
    /// </summary>
    IToolWindowActivationSettings WindowManager { get; }
    /// <summary>
    /// The active document of the IDE; side bar factories subscribed here get a bar for each
    /// editor.
    /// </summary>
    IEventSource2 Diagnostics { get; }
    /// <summary>
    /// Tells the IDE to ignore (notify false) or watch again the changes of a file, e.g. around a
    /// delete that the add-in does itself.
    /// </summary>
    void IgnoreFileChange(string path, bool notify);
    /// <summary>
    /// Builds a coverage report and shows it in the reports window.
    /// </summary>
    void OpenCoverageReport(string reportFile, string baseDirectory);
    /// <summary>
    /// UI-bound calls should be marshalled through this dispatcher.
    /// </summary>
    Dispatcher UiDispatcher { get; }
    bool IsEnabled { get; }
    void RaiseDebuggerReady();
    /// <summary>
    /// Connects debug sessions to the watchers that produce tips for them.
    /// </summary>
    JsonServerManager JsonServerManager { get; }
    /// <summary>
    /// What the debug sessions share with the debugger windows (the tip source).
    /// </summary>
    HostDebugContext DebugContext { get; }
}
