/*
 * Connects a debugger and code-analysis front end to Visual Studio through the DTE automation
 * object and shell services. One host object covers debugger control, breakpoints, opening and
 * editing documents, output panes, tool windows, wait dialogs and modal dialogs. Text for output
 * panes is buffered in OutputPane objects and reaches the IDE only when FlushPanes runs.
 * Break-mode state is updated from the DTE debugger event handlers and gates
 * CurrentFrameAndThread. Nested classes do the shell-side work: DocumentTracker follows the
 * running document table to attach editor bars to document windows, SolutionHostAdapter and
 * ProjectEnumerator walk the solution, and ModalDialogHost shows WPF dialogs parented to the
 * shell.
 */
using EnvDTE;
using EnvDTE80;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using CppLanguageService;
using MeldeTia.Tools;
using ZalmeZa;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using AlviVia;
using VisualGDB;
using VisualGDB.Add_In;
using VisualGDB.Add_In.Tool_Windows.WPF;
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using VisualGDB.Backend.AdvancedAnalysis;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.VisualWatch;
using VisualGDB.GUI.AdvancedAnalysis.GUI.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.VSPackage;
using VisualGDBExtensibility.LiveWatch;
using VisualTTY.DeviceTerminal;

internal partial class DebuggerToolHost : AdvancedControlHostProvider, IDisposable
{
 /// <summary>
 /// Most members go through this controller: HostDte gives the DTE automation object, and it also
 /// supplies the startup project, tool windows and package.
 /// </summary>
 private readonly AddInController DTEHost;
 private readonly VisualGDBPackageCommon m_Shell;
 private readonly IVsStatusbar m_Statusbar;
 private readonly SessionNotifier sessionNotifier;
 private readonly ComMessageFilter messageFilter;
 internal readonly EnvDTE.DebuggerEvents Events;
 private readonly OutputPane DiagnosticLogsPane;
 private readonly OutputPane RemoteDebugLogPane;
 private readonly OutputPane BuildLogPane;
 private readonly OutputPane SessionLogPane;
 private const string TelemetryHookGUID = "427C76BD-FCBC-4DB6-AFC7-5D3F468A5A29";
 private const string AnalyticsPaneGuid = "4DD0B00E-8E89-4E33-8A62-1B430EDF53F0";
 private const string FilesToRegenerateGuid = "4E415EC9-1484-462D-ABED-8387DBEF20D3";
 private const string ExitHookGuid = "9875158E-D397-4285-994B-E7FA542A2A3D";

 /// <summary>
 /// CloseDocumentFrame passes one of these three flag values to IVsWindowFrame.CloseFrame, chosen
 /// by its saveSwitch argument.
 /// </summary>
 private const uint FrameCloseNoSave = 0x10400;
 private const uint FrameClosePromptSave = 0x10200;
 private const uint FrameCloseSaveIfDirty = 0x10100;
 /// <summary>
 /// OpenOptionsPage invokes this command ID in VSConstants.GUID_VSStandardCommandSet97 and passes
 /// the options page GUID string as the argument.
 /// </summary>
 private const int ToolsOptionsCommandId = 264;

 public readonly DebugSessionManager Session;
 private readonly SolutionHostAdapter solutionHost;
 /// <summary>
 /// The CodeAnnotationManager getter fills this cache lazily; once it is set, later calls return it
 /// without a lookup.
 /// </summary>
 private CodeAnnotationManager2 codeAnnotationManager;
 /// <summary>
 /// Set after the first lookup gives up, so every later lookup makes only one attempt and does not
 /// retry.
 /// </summary>
 private bool annotationLookupFailed;
 private DispatcherTimer flushTimer;
 private DocumentTracker documentTracker;
 /// <summary>
 /// CreatePane adds each pane it creates here, so FlushPanes can push all buffered text in one
 /// pass.
 /// </summary>
 List<OutputPane> panes = new List<OutputPane>();
 /// <summary>
 /// Status bar progress cookie, passed by ref on every IVsStatusbar.Progress call so updates and
 /// the final clear refer to the same progress indicator.
 /// </summary>
 private uint key;
 private ModalDialogHost modalDialogHost;
 /// <summary>
 /// Number of ShowModalDialog calls in progress on the main thread. WarnUnexpectedModal reads it to
 /// spot dialogs opened outside that path.
 /// </summary>
 private int modalInvocationDepth;
 /// <summary>
 /// Windows currently shown through ShowModalDialog on the main thread, innermost on top.
 /// IsTopmostModal reads it.
 /// </summary>
 private Stack<System.Windows.Window> modalWindows;
 private readonly LanguageSettings languageSettings;
 private readonly Dispatcher dispatcher;

 public bool IsMainThread { get { return m_Shell.IsThisMainThread; } }

 public IProjectDescriptor SolutionHost => solutionHost;

 /// <summary>
 /// Resolves the annotation manager through the MEF component model and retries for up to about 500
 /// ms. For example, if the first attempts return null, it logs, pumps messages and tries again
 /// until 500 ms have passed. It then sets annotationLookupFailed and returns null. After that,
 /// every call makes a single attempt and breaks out at once if it fails.
 /// </summary>
 public CodeAnnotationManager2 CodeAnnotationManager
 {
  get
  {
   var timer = new ElapsedTimer();
   while (codeAnnotationManager == null)
   {
    try
    {
     IComponentModel componentModel = m_Shell.GetService<SComponentModel, IComponentModel>();
     CodeAnnotationManager2 manager = componentModel.GetService<CodeAnnotationManager2>();
     if (manager != null)
      codeAnnotationManager = manager;
     else
      Diagnostics2.DebugLog.Log("Could not locate the code annotation manager without any error");
    }
    catch (Exception ex)
    {
     Diagnostics2.DebugLog.LogException(ex, "failed to locate the code annotation manager");
    }

    if (codeAnnotationManager != null)
     break;

    // Any failed attempt stops the loop when either the 500 ms budget is spent or an earlier call
    // has already given up.
    if (timer.ElapsedMilliseconds() > 500 || annotationLookupFailed)
    {
     annotationLookupFailed = true;
     break;
    }

    Diagnostics2.DebugLog.Log("Retrying annotation manager lookup...");
    // Between attempts, pending Windows Forms messages are processed instead of sleeping, so the
    // UI thread keeps handling input while it retries.
    System.Windows.Forms.Application.DoEvents();
   }

   return codeAnnotationManager;
  }
 }

 /// <summary>
 /// General and Diagnostics both map to DiagnosticLogsPane. Any other kind returns null, which
 /// GetOutputPane turns into an ArgumentException.
 /// </summary>
 private OutputPane GetPaneByKind(ProjectSettingsKeys kind)
 {
  OutputPane pane;
  switch (kind)
  {
   case ProjectSettingsKeys.General:
    pane = DiagnosticLogsPane;
    break;
   case ProjectSettingsKeys.Diagnostics:
    pane = DiagnosticLogsPane;
    break;
   case ProjectSettingsKeys.Session:
    pane = SessionLogPane;
    break;
   default:
    pane = null;
    break;
  }
  return pane;
 }

 public IEventSource2 RunningDocuments => documentTracker;

 /// <summary>
 /// Takes buffered text from every registered OutputPane and writes it to the IDE panes. The
 /// (sender, EventArgs) signature lets it serve as a timer or event handler.
 /// </summary>
 private void FlushPanes(object sender, EventArgs e)
 {
  foreach (OutputPane pane in panes)
   pane.Flush();
 }

 /// <summary>
 /// Returns null when the output window gives no pane for the GUID. Only panes that exist are
 /// wrapped and registered for flushing, which is why the pane fields are used with ?. elsewhere.
 /// </summary>
 private OutputPane CreatePane(IVsOutputWindow outputWindow, Guid paneGuid, bool hideWhenNotUsed = false)
 {
  outputWindow.GetPane(ref paneGuid, out var outputWindowPane);
  if (outputWindowPane == null)
   return null;

  var outputPane = new OutputPane(outputWindowPane, hideWhenNotUsed);

  panes.Add(outputPane);

  return outputPane;
 }

 /// <summary>The output panes that text of a remote command or a build can be written to.</summary>
 internal enum CommandDescriptor
 {
  RemoteDebugLog,
  Build,
 }

 /// <summary>
 /// Only appends to the pane's buffer, so the text appears at the next flush. If the target pane
 /// was never created, the text is dropped without error.
 /// </summary>
 internal void WriteToPane(CommandDescriptor target, string text, bool newLine)
 {
  switch (target)
  {
   case CommandDescriptor.RemoteDebugLog:
    RemoteDebugLogPane?.AppendText(text, newLine);
    return;
   case CommandDescriptor.Build:
    BuildLogPane?.AppendText(text, newLine);
    return;
  }
 }

 /// <summary>
 /// Design mode only clears the break flag and raises no event, unlike the run and break handlers
 /// below.
 /// </summary>
 private void OnEnterDesignMode(dbgEventReason reason)
 {
  IsInBreakMode = false;
 }

 private void OnEnterRunMode(dbgEventReason reason)
 {
  // The flag is updated before RunModeEntered is raised, so subscribers already see the new state.
  IsInBreakMode = false;
  RunModeEntered?.Invoke();
 }

 private void OnEnterBreakMode(dbgEventReason reason, ref dbgExecutionAction executionAction)
 {
  // Set before BreakModeEntered fires, so handlers calling CurrentFrameAndThread get real values
  // instead of -1.
  IsInBreakMode = true;
  BreakModeEntered?.Invoke();
 }

 public string CurrentFunctionName
 {
  get
  {
   return DTEHost.HostDte.Debugger.CurrentStackFrame.FunctionName;
  }
 }

 public event ThreadStart Shutdown;

 /// <summary>Set once the host starts to shut down (before Shutdown is raised); it stays set.</summary>
 public bool IsShuttingDown { get; private set; }

 public event ThreadStart RunModeEntered;

 public event ThreadStart BreakModeEntered;

 public bool IsInBreakMode { get; private set; }

 public void ToggleHexDisplay()
 {
  DTEHost.HostDte.Debugger.HexDisplayMode = !DTEHost.HostDte.Debugger.HexDisplayMode;
 }

 public void ExecuteCommand2(string command, string parameters)
 {
  DTEHost.HostDte.ExecuteCommand(command, parameters);
 }

 /// <summary>
 /// Does nothing unless a debug session exists and the debugger is in break mode. nextDirective is
 /// stored on the session only while Go runs. The finally block clears it even if Go throws, so it
 /// cannot affect a later resume.
 /// </summary>
 public void RunWithExpressionContext(string nextDirective, bool waitForBreakOrEnd)
 {
  if (Session.Session == null)
   return;
  if (DTEHost.HostDte.Debugger.CurrentMode != dbgDebugMode.dbgBreakMode)
   return;

  try
  {
   Session.Session.PendingResumeCommand = nextDirective;
   DTEHost.HostDte.Debugger.Go(waitForBreakOrEnd);
  }
  finally
  {
   Session.Session.PendingResumeCommand = null;
  }
 }

 public string PreprocessExpression(string src)
 {
  // Sends the source through the debugger's expression evaluator with a "$PREPROCESS:" prefix; for
  // example, "x+1" is evaluated as "$PREPROCESS:x+1". Returns null when GetExpression yields no
  // expression object.
  return DTEHost.HostDte.Debugger.GetExpression("$PREPROCESS:" + src, false, -1)?.Value;
 }

 /// <summary>
 /// Uses the startup project only. With no startup project it returns null; otherwise
 /// ProjectTypeDetector fills the settings through its out parameter.
 /// </summary>
 public VisualGDBProjectSettings2 GetActiveProjectSettings()
 {
  Project project = DTEHost.StartupProject;
  if (project == null)
   return null;
  VisualGDBProjectSettings2 result;
  ProjectTypeDetector.GetProjectKind(DTEHost.HostDte, project, out result);
  return result;
 }

 public string GetActiveConfigurationName()
 {
  Project project = DTEHost.StartupProject;
  // Null when there is no startup project or the project has no configuration manager.
  if (project?.ConfigurationManager == null)
   return null;

  return project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
 }

 public void ExecuteProjectProperties(string projectPath)
 {
  Project project = ProjectSettingsLocator.FindProjectByFullPath(DTEHost.HostDte, projectPath);
  AddInController.GDBProjectProperties.ExecuteForProject(DTEHost, project, null);
 }

 /// <summary>
 /// Returns NotOpen for a null or empty name, or when the document is not open with a hierarchy.
 /// With saveSwitch null the frame closes without saving; true selects FrameClosePromptSave and
 /// false FrameCloseSaveIfDirty. Only an S_OK (0) HRESULT from CloseFrame counts as Closed; any
 /// other HRESULT gives Failed.
 /// </summary>
 public CloseDocumentResult CloseDocumentFrame(string fileName, bool? saveSwitch)
 {
  if (string.IsNullOrEmpty(fileName))
   return CloseDocumentResult.NotOpen;

  var isDocumentOpenResult = VsShellUtilities.IsDocumentOpen(new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DTEHost.HostDte), fileName, Guid.Empty, out IVsUIHierarchy hierarchy, out uint itemID, out IVsWindowFrame windowFrame);
  if (isDocumentOpenResult && hierarchy != null)
  {
   uint closeOption = FrameCloseNoSave;
   if (saveSwitch.HasValue)
    closeOption = saveSwitch.Value ? FrameClosePromptSave : FrameCloseSaveIfDirty;

   var hr = windowFrame.CloseFrame(closeOption);
   if (hr == 0)
    return CloseDocumentResult.Closed;
   return CloseDocumentResult.Failed;
  }
  return CloseDocumentResult.NotOpen;
 }

 /// <summary>
 /// Looks the project up by full path and returns null when none matches. GetProjectOrThrow below
 /// looks up by settings name and throws instead.
 /// </summary>
 public ProjectHandle GetProjectEntry(string projectPath)
 {
  Project project = ProjectSettingsLocator.FindProjectByFullPath(DTEHost.HostDte, projectPath);
  if (project == null)
   return null;

  return DTEHost.WrapProject(project, true);
 }

 public ProjectHandle GetProjectOrThrow(string path)
 {
  Project project = ProjectSettingsLocator.FindProjectBySettingsName(DTEHost.HostDte, path);
  if (project == null)
   throw new Exception("No project in the solution corresponds to " + path);
  return DTEHost.WrapProject(project, true);
 }

 /// <summary>
 /// The ReportKind flags control the steps. Designer selects the designer logical view. OnlyIfOpen
 /// returns null instead of opening a closed document. UseExistingView reuses the text view of an
 /// already open document. SuppressNewDocumentState applies a new-document state around the open
 /// call. Failures to open are wrapped in DocumentOpenException with the path, and null is returned
 /// when no text view results.
 /// </summary>
 public IKeyValueStore OpenDocumentAt(string path, int scrollTo_LineNumber = -1, int scrollTo_CharacterIndexInLine = -1, ReportKind textViewOptions = ReportKind.None)
 {
  IVsUIHierarchy hierarchy;
  uint itemID;
  IVsWindowFrame windowFrame;
  var serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DTEHost.HostDte);

  // The default (empty) GUID is the view used unless the Designer flag picks the designer view.
  Guid viewID = default(Guid);
  if ((textViewOptions & ReportKind.Designer) != 0)
   viewID = VSConstants.LOGVIEWID_Designer;

  IVsTextView viewForActiveDocument = null;

  if ((textViewOptions & ReportKind.OnlyIfOpen) != 0 && !VsShellUtilities.IsDocumentOpen(serviceProvider, path, viewID, out hierarchy, out itemID, out windowFrame))
   return null;

  if ((textViewOptions & ReportKind.UseExistingView) != 0 && VsShellUtilities.IsDocumentOpen(serviceProvider, path, viewID, out hierarchy, out itemID, out windowFrame))
   viewForActiveDocument = VsShellUtilities.GetTextView(windowFrame);

  IVsNewDocumentStateContext newDocumentStateContext = null;

  try
  {
   if ((textViewOptions & ReportKind.SuppressNewDocumentState) != 0)
   {
    var documentSvc = (IVsUIShellOpenDocument3)serviceProvider.GetService(typeof(SVsUIShellOpenDocument));
    if (documentSvc != null)
    {
     // This class's type GUID is passed as the identifier for the new-document state.
     var packageGuid = typeof(DebuggerToolHost).GUID;
     newDocumentStateContext = documentSvc.SetNewDocumentState(1U, ref packageGuid);
    }
   }

   // OpenDocument runs only when no existing view was reused; it activates the document if already
   // open or opens it otherwise.
   if (viewForActiveDocument == null)
    VsShellUtilities.OpenDocument(serviceProvider, path, viewID, out hierarchy, out itemID, out windowFrame, out viewForActiveDocument);
  }
  catch (Exception e)
  {
   throw new DocumentOpenException(e, path);
  }
  finally
  {
   // Restores the earlier document state even when opening throws, so the suppression never
   // outlives this call.
   newDocumentStateContext?.Restore();
  }

  if (viewForActiveDocument == null)
   return null;

  if (scrollTo_LineNumber >= 0)
  {
   if (scrollTo_CharacterIndexInLine < 0)
    scrollTo_CharacterIndexInLine = 0;

   // The span has zero length at the target position, so the view only scrolls it into view and
   // selects no text.
   viewForActiveDocument.EnsureSpanVisible(new TextSpan
   {
    iStartLine = scrollTo_LineNumber, iEndLine = scrollTo_LineNumber, iEndIndex = scrollTo_CharacterIndexInLine, iStartIndex = scrollTo_CharacterIndexInLine
   });

   // Equal start and end coordinates give an empty selection, which moves the caret to the target
   // position.
   viewForActiveDocument.SetSelection(scrollTo_LineNumber, scrollTo_CharacterIndexInLine, scrollTo_LineNumber, scrollTo_CharacterIndexInLine);
  }
  return new TextViewEditor(viewForActiveDocument);
 }

 public void ShowSymbolResults(ISymbolFindResultsNode[] results)
 {
  // The result list is cleared before the new nodes are added, so each call replaces the window's
  // contents instead of adding to them.
  DTEHost.symbolFindResultsWindow.ShowFor(SymbolFindResultsToolWindow.ActivationReason.Default, (SymbolFindResultsWPFControl symbolFindResults) =>
  {
   symbolFindResults.Nodes.Clear();
   foreach (var symbolFindResultsNode in DataExtensions.EnsureNotNull(results))
    symbolFindResults.Nodes.Add(symbolFindResultsNode);
  });
 }

 public void SelectStackFrame(int level)
 {
  // The caller's level counts from 0 while DTE's StackFrames.Item index counts from 1; for
  // example, level 0 selects Item(1), the innermost frame.
  DTEHost.HostDte.Debugger.CurrentStackFrame = DTEHost.HostDte.Debugger.CurrentThread.StackFrames.Item(level + 1);
 }

 public void AddLiveWatch(string name, string expression, ulong address, ScalarVariableType type)
 {
  // When the live watch window is unavailable the request is dropped without error.
  DTEHost.liveWatchWindow?.ShowFor(LiveWatchActivationReason.LiveWatchAdded,
   (LiveWatchToolControl lwtc) => lwtc.Controller.AddLiveVariable(name, expression, address, type));
 }

 public void SetStatusText(string s)
 {
  m_Statusbar?.SetText(s);
 }

 /// <summary>
 /// With text and a positive denominator it shows determinate progress; for example, ("Loading", 3,
 /// 10) shows 3 of 10. Null text or a denominator of zero or less clears the progress bar under the
 /// same cookie.
 /// </summary>
 public void ReportProgress(string text, int numerator, int denominator)
 {
  if (text != null && denominator > 0)
  {
   m_Statusbar.Progress(ref key, 1, text, (uint)numerator, (uint)denominator);
   return;
  }
  m_Statusbar.Progress(ref key, 0, null, 0, 0);
 }

 public void InvalidateProjectConfiguration(string projectPath)
 {
  var cppServiceObj = m_Shell.GetCppLanguageServiceInstance();
  cppServiceObj.InvalidateProjectConfiguration(projectPath);
 }

 public void StartGdbSession(GDBSessionLaunchOptions options, bool debug)
 {
  DTEHost.StartDebugSession(options, debug);
 }

 /// <summary>
 /// Raises the engine-enabled change notification first, then asks the package to invalidate
 /// language service settings with null as the project argument.
 /// </summary>
 public void RefreshLanguageServiceSettings()
 {
  VisualGDBPackageCommon.EngineEnabledPropertyInstance?.OnValueChanged();
  DTEHost.Package.InvalidateLangaugeServiceSettingsForProject(null);
 }

 public ICppLanguageService GetActiveCppService()
 {
  return CppLanguageServiceObject.ActiveService;
 }

 /// <summary>
 /// Returns Frame and Thread as -1 when not in break mode, when the "$FRAMEANDTHREAD" result is
 /// missing or has fewer than two colon-separated parts, or when anything throws, such as int.Parse
 /// on bad text. For example, "2:5" gives Frame 2 and Thread 5; extra parts are ignored.
 /// </summary>
 public FrameAndThread CurrentFrameAndThread
 {
  get
  {
   try
   {
    if (!IsInBreakMode)
     return new FrameAndThread { Thread = -1, Frame = -1 };

    string[] parts = DTEHost.HostDte.Debugger.GetExpression("$FRAMEANDTHREAD", false, -1)?.Value?.Split(':');
    if (parts == null || parts.Length < 2)
     return new FrameAndThread { Frame = -1, Thread = -1 };

    return new FrameAndThread { Frame = int.Parse(parts[0]), Thread = int.Parse(parts[1]) };
   }
   catch
   {
    return new FrameAndThread { Thread = -1, Frame = -1 };
   }
  }
 }

 public string ActiveProjectPath => DTEHost.StartupProject?.FullName;

 public IProgressPresenter ProgressPresenter => DTEHost.gdbSessionWindow?.GetControl()?.ProgressPresenter;

 public void AddVisualWatch(string expression, int position = -1, ScalarVariableType type = default(ScalarVariableType))
 {
  DTEHost.visualWatchWindow.ShowFor(VisualWatchActivationReason.WatchAdded,
   (VisualWatchToolControl control) => control.Controller.AddVisualWatch(expression, position, type));
 }

 public void OnRealtimeWatchRequest(RealtimeWatchRequest request)
 {
 }

 /// <summary>
 /// In run mode the program is stopped, the address breakpoint added and execution resumed, all
 /// inside the SuppressStopEvents scope so the session state is told to suppress stop events for
 /// that temporary stop. In any other mode the breakpoint is added directly. The address is
 /// formatted with at least eight hex digits; for example, 0x8000123 becomes "0x08000123". Errors
 /// are reported to the user, not thrown.
 /// </summary>
 public void SetBreakpointAtAddress(ulong address)
 {
  try
  {
   if (DTEHost.HostDte.Debugger.CurrentMode == dbgDebugMode.dbgRunMode)
   {
    // Throws when no session exists; the catch below reports this like any other failure.
    DebugSession debugger = Session.Session ?? throw new Exception("No GDB session is active");
    using (debugger.GetState().SuppressStopEvents())
    {
     DTEHost.HostDte.Debugger.Break(true);
     DTEHost.HostDte.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", string.Format("0x{0:x8}", address), 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
     DTEHost.HostDte.Debugger.Go(false);
    }
   }
   else
    DTEHost.HostDte.Debugger.Breakpoints.Add("", "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", string.Format("0x{0:x8}", address), 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);

   ErrorReporter2.ShowMessage("Breakpoint added. You can use the Breakpoints window to view it.");
  }
  catch (Exception e)
  {
   ErrorReporter2.ReportException(e);
  }
 }

 public IProjectService CreateWatchSource()
 {
  return new ProjectCreatorBase(DTEHost, false);
 }

 /// <summary>
 /// Builds a list of full paths from the DTE Documents collection at the time of the call.
 /// </summary>
 public string[] GetOpenDocumentPaths()
 {
  return DTEHost.HostDte.Documents.OfType<Document>().Select(d => d.FullName).ToArray();
 }

 /// <summary>
 /// A null array is ignored. Each path is opened with default arguments, and a failure is logged
 /// without stopping the remaining documents.
 /// </summary>
 public void OpenDocuments(string[] documents)
 {
  if (documents != null)
   foreach (var d in documents)
    try
    {
     OpenDocumentAt(d);
    }
    catch (Exception e)
    {
     Diagnostics2.DebugLog.LogException(e, "Failed to open " + d);
    }
 }

 public void ActivateGdbSession(GDBSessionActivationReason reason)
 {
  DTEHost.gdbSessionWindow.ShowFor(reason, null);
 }

 /// <summary>
 /// When forceActivate is set, the DTE window with the fixed GUID is activated first if found. The
 /// returned scope registers with the pane for the kind and must be disposed to unregister; a kind
 /// with no pane throws ArgumentException.
 /// </summary>
 public IScopedLog GetOutputPane(ProjectSettingsKeys paneKind, bool forceActivate)
 {
  if (forceActivate)
   DTEHost.HostDte.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();

  var outputPane = GetPaneByKind(paneKind) ?? throw new ArgumentException($"Could not get a pane for {paneKind}");

  return new OutputPaneScope(forceActivate, outputPane);
 }

 public void ShowRemoteHostTool(RemoteHostSettings settings, TerminalTextRequest context, VisualGDBProjectSettings2 associatedProjectSettings = null)
 {
  // Only SSH and SSH tunnel transports open a console; null settings or any other transport do
  // nothing.
  if (settings?.Transport == TransportType.SSH || settings?.Transport == TransportType.SSHTunnel)
   DTEHost.sshConsoleWindow.ActivateWindow((SshChannelToolControl control) => control.ConnectShell(settings, associatedProjectSettings, context), ToolWindowActivationMode.DoNotActivateIfAlreadyVisible, false);
 }

 /// <summary>
 /// Returns an object that disables every enabled breakpoint now and re-enables those same ones
 /// when disposed.
 /// </summary>
 public IDisposable SuspendBreakpoints()
 {
  return new BreakpointSuspension(DTEHost);
 }

 IAdvancedControlHost AdvancedControlHostProvider.ControlHost => AdvancedControlHost.Instance;

 /// <summary>
 /// Live Watch and Code Explorer return the control passed to the activation callback, which stays
 /// null unless that callback runs before ActivateWindow returns. Disassembly returns a new
 /// DisassemblyWindowOpener. Any other type returns null.
 /// </summary>
 public object GetToolWindow(AuxiliaryWindowType type)
 {
  object result = null;
  switch (type)
  {
   case AuxiliaryWindowType.LiveWatch:
    DTEHost.liveWatchWindow.ActivateWindow((LiveWatchToolControl w) => result = w, ToolWindowActivationMode.DoNotActivateIfAlreadyVisible, false);
    break;
   case AuxiliaryWindowType.Disassembly:
    {
     var svc = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DTEHost.HostDte);
     // Each step of the disassembly path throws if its piece is missing: the provider service
     // found by GUID, its CreateDisassemblyWindow method, and the object it returns.
     var disasmProvider = svc.GetService(new Guid("C237820F-D3E3-41E5-836B-AD3E964E23AB")) ?? throw new Exception("Failed to locate the disassembly window provider");
     var createMethod = disasmProvider.GetType().GetMethod("CreateDisassemblyWindow") ?? throw new Exception("Failed to locate the CreateDisassemblyWindow() method");
     // A one-slot argument array receives CreateDisassemblyWindow's single out parameter; after
     // Invoke, args[0] holds the created window object.
     object[] args = new object[1];
     createMethod.Invoke(disasmProvider, args);
     var disasmWindow = new DisassemblyWindowOpener(args[0] ?? throw new Exception("Failed to create the disassembly window"), this);
     disasmWindow.Show();
     return disasmWindow;
    }
   case AuxiliaryWindowType.CodeExplorer:
    DTEHost.codeExplorerWindow.ActivateWindow((CodeExplorerToolControl w) => result = w, ToolWindowActivationMode.DoNotActivateIfAlreadyVisible, false);
    break;
  }
  return result;
 }

 /// <summary>
 /// Throws ArgumentException for a null or empty path. Returns an editor view only when the
 /// document is open and its frame's DocView is a DocumentPane; otherwise returns null.
 /// </summary>
 public IEditorView FindDocumentWindow(string filePath)
 {
  if (string.IsNullOrEmpty(filePath))
   throw new ArgumentException(nameof(filePath));

  if (VsShellUtilities.IsDocumentOpen(new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)DTEHost.HostDte), filePath, Guid.Empty, out IVsUIHierarchy hierarchy, out uint itemID, out IVsWindowFrame windowFrame) && windowFrame != null)
  {
   windowFrame.GetProperty((int)__VSFPROPID.VSFPROPID_DocView, out var docView);
   return (docView as DocumentPane)?.GetEditorView();
  }
  return null;
 }

 public void OnOutputReceived(string text, string category)
 {
 }

 public void StepIntoInstruction(DebugSession debugger)
 {
  // Session state is prepared for a single-instruction step before DTE's StepInto is called with
  // waitForBreakOrEnd set.
  debugger.GetState().PrepareInstructionStep();
  DTEHost.HostDte.Debugger.StepInto(true);
 }

 public void AddBreakpointFromRequest(ComScope.BreakpointMessages.BreakpointRequest request)
 {
  switch (request.Kind)
  {
   case ComScope.BreakpointMessages.BreakpointKind.Source:
    DTEHost.HostDte.Debugger.Breakpoints.Add("", request.File, (int)request.Line + 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
    return;
   case ComScope.BreakpointMessages.BreakpointKind.Function:
    DTEHost.HostDte.Debugger.Breakpoints.Add(request.FunctionName, "", 1, 1, "", dbgBreakpointConditionType.dbgBreakpointConditionTypeWhenTrue, "", "", 1, "", 0, dbgHitCountType.dbgHitCountTypeNone);
    return;
   default:
    throw new Exception("Unsupported breakpoint type");
  }
 }

 /// <summary>
 /// Matches by PathComparison.AreEqual on the file and exact FileLine, and deletes only the first
 /// match. No match does nothing.
 /// </summary>
 public void RemoveBreakpoint(string file, int line)
 {
  foreach (Breakpoint breakpoint in DTEHost.HostDte.Debugger.Breakpoints)
  {
   if (PathComparison.AreEqual(breakpoint.File, file) && breakpoint.FileLine == line)
   {
    breakpoint.Delete();
    return;
   }
  }
 }

 public void ConfigureTerminal(DeviceTerminalSettings d, VisualGDBProjectSettings2 settings, string uniqueProjectName, IStringFormatter resolver)
 {
 }

 public IDisposable GetNullDisposable(string description)
 {
  return null;
 }

 /// <summary>
 /// Off the main thread the window is made topmost and shown with its own ShowDialog. On the main
 /// thread it goes through ModalDialogHost, which is created on first use. The window is pushed on
 /// modalWindows for the whole call and popped in finally. If showing fails, a still-visible window
 /// is closed before the exception is rethrown.
 /// </summary>
 [System.Diagnostics.DebuggerNonUserCode]
 public bool? ShowModalDialog(System.Windows.Window window)
 {
  if (!IsMainThread)
  {
   window.Topmost = true;
   return window.ShowDialog();
  }

  modalWindows.Push(window);
  try
  {
   if (modalDialogHost == null)
   {
    DTE dte = DTEHost.HostDte;
    var serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)dte);
    modalDialogHost = new ModalDialogHost(serviceProvider);
   }

   try
   {
    // Raising the depth before showing lets WarnUnexpectedModal tell dialogs shown here from modal
    // calls made any other way.
    Interlocked.Increment(ref modalInvocationDepth);
    return modalDialogHost.ShowDialog(window);
   }
   catch
   {
    // Closing is best effort; an error while closing is swallowed so the original exception is the
    // one rethrown.
    try
    {
     if (window.IsVisible)
      window.Close();
    }
    catch
    {
    }
    throw;
   }
   finally
   {
    Interlocked.Decrement(ref modalInvocationDepth);
   }
  }
  finally
  {
   modalWindows.Pop();
  }
 }

 public void WarnUnexpectedModal(System.Windows.Window window)
 {
  // Logs only on the main thread, and only when no ShowModalDialog call is in progress.
  if (IsMainThread && modalInvocationDepth == 0)
   Diagnostics2.DebugLog.Log("Unexpected modal invocation of " + window.GetType());
 }

 public bool IsTopmostModal(System.Windows.Window window)
 {
  // True only for the most recently pushed window still showing through ShowModalDialog; false
  // when none is.
  return modalWindows.Count > 0 && modalWindows.Peek() == window;
 }

 public void ApplyFilter(Predicate<string> filter)
 {
  SolutionConfigurationHelper.RemovePlatformsFromSolutionFile(DTEHost.HostDte, filter);
 }

 public LanguageSettings LanguageSettings => languageSettings;

 /// <summary>
 /// Reads the theme's combo box glyph brush and averages its RGB channels over 765 (3 × 255). For
 /// example, R = G = B = 200 gives 600 / 765 ≈ 0.78, which is above 0.5, so it returns true. A
 /// missing resource, a non-solid brush or any exception returns false.
 /// </summary>
 public static bool IsDarkThemeActive()
 {
  try
  {
   System.Windows.Application app = System.Windows.Application.Current;
   System.Windows.Media.Color? color = (app.TryFindResource(GalleRio.VsBrushKeys.ComboBoxGlyphKey) as System.Windows.Media.SolidColorBrush)?.Color;
   if (color.HasValue)
   {
    double brightness = (color.Value.R + color.Value.G + color.Value.B) / 765d;
    if (brightness > 0.5)
     return true;
   }
  }
  catch
  {
  }
  return false;
 }

 public bool IsDarkTheme => IsDarkThemeActive();

 /// <summary>
 /// Only the CodeJumps and AdvancedBuildLog pages are supported. Any other kind throws
 /// ArgumentException before the command is invoked. The options page class's type GUID string is
 /// passed as the command argument.
 /// </summary>
 public void OpenOptionsPage(OptionsPageKind page)
 {
  var command = new CommandID(VSConstants.GUID_VSStandardCommandSet97, ToolsOptionsCommandId);
  MenuCommandService commandService = m_Shell.GetService<IMenuCommandService, MenuCommandService>();
  string pageGuid;
  switch (page)
  {
   case OptionsPageKind.CodeJumps:
    pageGuid = typeof(VisualGDB.VSPackage.OptionsPages.CppLanguageService.CodeJumpsOptionsPage).GUID.ToString();
    break;
   case OptionsPageKind.AdvancedBuildLog:
    pageGuid = typeof(VisualGDB.VSPackage.OptionsPages.AdvancedBuildLogOptionsPage).GUID.ToString();
    break;
   default:
    throw new ArgumentException("page");
  }
  commandService.GlobalInvoke(command, pageGuid);
 }

 public void OnIdle()
 {
 }

 /// <summary>
 /// A null or nonexistent path is ignored. A file is checked out only when source control reports
 /// it under SCC. Failures are logged and never thrown to the caller.
 /// </summary>
 public void MakeFileWritable(string path)
 {
  try
  {
   if (path == null)
    return;
   if (!File.Exists(path))
    return;
   if (DTEHost.HostDte.SourceControl.IsItemUnderSCC(path))
    DTEHost.HostDte.SourceControl.CheckOutItem(path);
  }
  catch (Exception e)
  {
   Diagnostics2.DebugLog.LogException(e, "failed to check out " + path);
  }
 }

 /// <summary>
 /// The index selects which instance of the memory tool window to show. When a session exists it is
 /// flagged as having shown a memory window. The control is given the session's memory accessor,
 /// which is null when there is no session.
 /// </summary>
 public IAdvancedMemoryView ShowAdvancedMemoryWindow(int index)
 {
  AdvancedMemoryToolControl control = m_Shell.ShowAdvancedToolWindow<AdvancedMemoryToolControl, AdvancedMemoryToolWindow>(index);
  GdbDebugSession session = Session?.Session;
  if (session != null)
   session.MemoryWindowShown = true;
  control.AttachMemoryAccessor(index, Session.Session?.GetMemoryAccessor());
  return control;
 }

 /// <summary>
 /// Returns null when the wait dialog factory is unavailable or StartWaitDialog fails. The dialog
 /// is started with no delay and marquee progress, and the returned handle closes it on Dispose.
 /// </summary>
 public IMetricSink StartWaitDialog(string title, string message, bool driveWithOnIdleHandler)
 {
  IVsThreadedWaitDialogFactory factory = m_Shell.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>();
  if (factory == null)
   return null;

  factory.CreateInstance(out var waitDialog);
  int hr = waitDialog.StartWaitDialog(title, message, null, null, null, 0, driveWithOnIdleHandler, true);
  if (ErrorHandler.Succeeded(hr))
   return new WaitDialogHandle(waitDialog);

  return null;
 }

 public void SaveAllDocuments()
 {
  DTEHost.HostDte.Documents.SaveAll();
 }

 /// <summary>
 /// Returns false at once off the main thread, without running the method. Otherwise it runs method
 /// on a new STA thread and polls it every 100 ms while the wait dialog shows. When the user
 /// cancels, it calls alternateCancellationMethod if given, or aborts the worker, and stops
 /// waiting. An exception from the method is rethrown wrapped in TargetInvocationException. The
 /// dialog is ended in finally, with errors there ignored.
 /// </summary>
 public bool RunWithWaitDialog(ThreadStart method, string title, string message, bool allowCancel, ThreadStart alternateCancellationMethod)
 {
  Exception threadException = null;
  IVsThreadedWaitDialog2 waitDialog = null;
  try
  {
   if (!IsMainThread)
    return false;

   IVsThreadedWaitDialogFactory factory = m_Shell.GetService<SVsThreadedWaitDialogFactory, IVsThreadedWaitDialogFactory>();
   factory.CreateInstance(out waitDialog);
   waitDialog.StartWaitDialog(title, message, null, null, null, 0, allowCancel, true);

   var thread = new System.Threading.Thread(() =>
   {
    try
    {
     method();
    }
    catch (Exception ex)
    {
     // The worker only records its exception; the calling thread checks and rethrows it after the
     // wait loop.
     threadException = ex;
    }
   });
   thread.SetApartmentState(ApartmentState.STA);
   thread.Start();

   // Join with a 100 ms timeout keeps the calling thread polling HasCanceled instead of blocking
   // until the worker ends.
   while (!thread.Join(100))
   {
    waitDialog.HasCanceled(out bool canceled);
    if (canceled)
    {
     if (alternateCancellationMethod != null)
     {
      alternateCancellationMethod();
      break;
     }
     thread.Abort();
     break;
    }
   }

   if (threadException != null)
    throw new TargetInvocationException(threadException);
   return true;
  }
  catch
  {
   // Other failures, such as creating the dialog, make the call return false, unless the worker
   // had already failed, in which case its exception takes precedence.
   if (threadException != null)
    throw new TargetInvocationException(threadException);
   return false;
  }
  finally
  {
   try
   {
    if (waitDialog != null)
     waitDialog.EndWaitDialog(out int canceled);
   }
   catch
   {
   }
  }
 }

 /// <summary>
 /// Clears old build output and then brings the build pane to the front.
 /// </summary>
 public void ResetBuildPane()
 {
  BuildLogPane?.ClearPane();
  BuildLogPane?.ActivatePane();
 }

 /// <summary>
 /// Covers the remote debug, build and session panes; the diagnostic logs pane is left as it is.
 /// </summary>
 internal void SetPaneActivity(bool active)
 {
  if (!active)
  {
   RemoteDebugLogPane?.HidePane();
   BuildLogPane?.HidePane();
   SessionLogPane?.HidePane();
   return;
  }
  RemoteDebugLogPane?.ActivatePane();
  BuildLogPane?.ActivatePane();
  SessionLogPane?.ActivatePane();
 }

 /// <summary>
 /// IsShuttingDown is set before Shutdown handlers run, so they can see the host is going away. The
 /// document tracker is released afterwards.
 /// </summary>
 public void Dispose()
 {
  IsShuttingDown = true;
  Shutdown?.Invoke();
  ComReleaser.Release(ref documentTracker);
 }

 /// <summary>
 /// The watch writes to the General pane, which is DiagnosticLogsPane, without forcing the output
 /// window to activate.
 /// </summary>
 public ICommandOutput CreateTrackedWatch(BuildLogRequest serviceKey)
 {
  return DTEHost.solutionEvents.CreateWatch(serviceKey, GetOutputPane(ProjectSettingsKeys.General, false));
 }

 public void OnSessionEnded()
 {
 }

 public void OnStateChanged(SessionState state, bool force = false)
 {
 }

 public void OnSessionStarted()
 {
 }

 public void ShowProjectBrowser()
 {
  DTEHost.advancedBuildLogWindow.ActivateWindow(null, ToolWindowActivationMode.DoNotActivateIfAlreadyVisible, false);
 }

 /// <summary>
 /// False when there is no session, no state, or the session info reports no active session.
 /// </summary>
 public bool HasActiveGdbSession => Session.Session?.GetState()?.GetSessionInfo().ActiveSession != null;

 public ActivationMapper Commands => DTEHost.toolWindowHost;

 public Dispatcher UiDispatcher => dispatcher;

 public bool CommandsAvailable => DTEHost.Package.CommandManager.CommandsEnabled;

 public void RaiseDebuggerReady()
 {
  DTEHost.tracingHost.NotifyDebuggerReady();
 }

 private partial class OutputPane
 {
  /// <summary>
  /// Wraps an IDE output pane with a thread-safe text buffer and a set of open scopes. The scopes
  /// decide when the pane is activated and, for panes created with hideWhenNotUsed, hidden again.
  /// </summary>
  private IVsOutputWindowPane pane;
  private readonly bool hideWhenNotUsed;
  private System.Text.StringBuilder buffer = new System.Text.StringBuilder();
  private HashSet<OutputPaneScope> scopes = new HashSet<OutputPaneScope>();

  public OutputPane(IVsOutputWindowPane pane, bool hideWhenNotUsed)
  {
   this.pane = pane;
   this.hideWhenNotUsed = hideWhenNotUsed;
  }

  public void AppendText(string text, bool newLine)
  {
   // The buffer itself is the lock, so AppendText may be called from any thread while Flush drains
   // the buffer. For example, Append("a", false) then Append("b", true) buffers "ab" followed by a
   // newline.
   lock (buffer)
   {
    if (newLine)
    {
     buffer.AppendLine(text);
     return;
    }
    buffer.Append(text);
   }
  }

  public void Flush()
  {
   string text;
   // Text is taken and the buffer emptied under the lock, but OutputString is called after the
   // lock is released, so writers are not blocked by the IDE call. An empty buffer writes nothing.
   lock (buffer)
   {
    if (buffer.Length == 0)
     return;
    text = buffer.ToString();
    buffer.Length = 0;
   }
   pane.OutputString(text);
  }

  public void ClearPane()
  {
   pane.Clear();
  }

  public void ActivatePane()
  {
   pane.Activate();
  }

  public void HidePane()
  {
   pane.Hide();
  }

  /// <summary>
  /// A HashSet ignores a scope registered twice. The pane is activated when the first scope arrives
  /// or when the caller asks for it.
  /// </summary>
  public void RegisterScope(OutputPaneScope scope, bool activate)
  {
   scopes.Add(scope);
   if (scopes.Count == 1 || activate)
    pane.Activate();
  }

  /// <summary>
  /// The pane is hidden only when the last scope leaves and the pane was created with
  /// hideWhenNotUsed.
  /// </summary>
  public void UnregisterScope(OutputPaneScope scope)
  {
   scopes.Remove(scope);
   if (scopes.Count == 0 && hideWhenNotUsed)
    pane.Hide();
  }
 }

 private partial class DocumentTracker : ComHelperBase, IEventSource2, IVsRunningDocTableEvents, IDisposable
 {
  /// <summary>
  /// Listens to running document table events to track the active document and to attach a view
  /// from every registered watch to each document window when it is shown.
  /// </summary>
  private VisualGDBPackageCommon package;
  private AddInController host;
  private IVsRunningDocumentTable rdt;
  private uint rdtCookie;
  private string activePath;
  private IVsWindowFrame activeFrame;

  public event EventHandler ActiveDocumentChanged;

  /// <summary>
  /// Cached until the active window changes. It is first read from the running document table on
  /// the main thread using activeCookie, falling back to DTE's ActiveDocument. Any exception, such
  /// as there being no active document, yields null.
  /// </summary>
  public string ActiveDocumentPath
  {
   get
   {
    try
    {
     if (activePath == null)
     {
      if (activeCookie != uint.MaxValue)
       activePath = ServiceLocator.RunOnMainThread<string>(new ServiceLocator.DeferredAction<string>(GetDocumentPathFromTable));
      if (activePath == null)
       activePath = host.HostDte.ActiveDocument.FullName;
     }
     return activePath;
    }
    catch
    {
     return null;
    }
   }
  }

  /// <summary>
  /// uint.MaxValue marks that no document window has been shown yet, so the table lookup is
  /// skipped.
  /// </summary>
  private uint activeCookie = uint.MaxValue;
  private HashSet<DocumentWatch> watches = new HashSet<DocumentWatch>();

  public DocumentTracker(VisualGDBPackageCommon package, AddInController host, DebuggerToolHost owner)
  {
   this.package = package;
   this.host = host;
   rdt = package.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>();
   // Subscribes this object to running document table events; Dispose uses rdtCookie to
   // unsubscribe.
   rdt.AdviseRunningDocTableEvents(this, out rdtCookie);
  }

  public int OnAfterFirstDocumentLock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
  {
   return VSConstants.S_OK;
  }

  public int OnBeforeLastDocumentUnlock(uint docCookie, uint dwRDTLockType, uint dwReadLocksRemaining, uint dwEditLocksRemaining)
  {
   return VSConstants.S_OK;
  }

  /// <summary>
  /// Notifies the views bound to the saved document's cookie in every watch. An error in one watch
  /// is swallowed so the remaining watches are still notified.
  /// </summary>
  public int OnAfterSave(uint docCookie)
  {
   foreach (DocumentWatch watch in watches)
   {
    try
    {
     if (watch.bindingsByCookie.TryGetValue(docCookie, out List<DocumentWatch.DocumentWindowBinding> bindings))
     {
      foreach (DocumentWatch.DocumentWindowBinding binding in bindings)
       binding.bar?.OnDocumentSaved();
     }
    }
    catch
    {
    }
   }
   return VSConstants.S_OK;
  }

  public int OnAfterAttributeChange(uint docCookie, uint grfAttribs)
  {
   return VSConstants.S_OK;
  }

  /// <summary>
  /// Acts only when the shown document's cookie differs from the current one. It clears the cached
  /// path, raises ActiveDocumentChanged, and creates one binding per watch for the frame if that
  /// watch has none. Each binding is indexed by frame and by cookie. Showing the document that is
  /// already active does nothing.
  /// </summary>
  public int OnBeforeDocumentWindowShow(uint docCookie, int fFirstShow, IVsWindowFrame pFrame)
  {
   if (docCookie != activeCookie)
   {
    activeCookie = docCookie;
    activePath = null;
    activeFrame = pFrame;
    ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
    if (pFrame != null)
    {
     foreach (DocumentWatch watch in watches)
     {
      if (!watch.windowBindings.ContainsKey(pFrame))
      {
       var binding = new DocumentWatch.DocumentWindowBinding(pFrame, watch, this);
       watch.windowBindings[pFrame] = binding;
       DataExtensions.GetOrInsertNew(watch.bindingsByCookie, docCookie).Add(binding);
      }
     }
    }
   }
   return VSConstants.S_OK;
  }

  public int OnAfterDocumentWindowHide(uint docCookie, IVsWindowFrame pFrame)
  {
   foreach (DocumentWatch watch in watches)
   {
    try
    {
     // The bound view is disposed and the binding removed from both the frame map and the cookie
     // list, so a frame shown later gets a fresh binding.
     if (watch.windowBindings.TryGetValue(pFrame, out DocumentWatch.DocumentWindowBinding binding))
     {
      ((IDisposable)binding.bar)?.Dispose();
      watch.windowBindings.Remove(pFrame);
      DataExtensions.GetOrDefault(watch.bindingsByCookie, docCookie)?.Remove(binding);
     }
    }
    catch
    {
    }
   }
   return VSConstants.S_OK;
  }

  public void Dispose()
  {
   // A cookie of zero means already unsubscribed, so repeated Dispose calls do nothing.
   if (rdtCookie != 0)
   {
    rdt.UnadviseRunningDocTableEvents(rdtCookie);
    rdtCookie = 0;
   }
  }

  /// <summary>
  /// The watch is added at once, but its binding for the currently active frame is created in a
  /// queued call. The call checks for an existing binding because a window shown before it runs may
  /// already have bound that frame. Disposing the returned watch removes it from the tracker.
  /// </summary>
  public IDisposable RegisterWatch(IServiceFactory source)
  {
   var watch = new DocumentWatch(this, source);
   watches.Add(watch);
   ServiceLocator.BeginInvoke(() =>
   {
    IVsWindowFrame frame = activeFrame;
    if (frame != null && !watch.windowBindings.ContainsKey(frame))
    {
     var binding = new DocumentWatch.DocumentWindowBinding(frame, watch, this);
     watch.windowBindings[frame] = binding;
     DataExtensions.GetOrInsertNew(watch.bindingsByCookie, activeCookie).Add(binding);
    }
   });
   return watch;
  }

  private string GetDocumentPathFromTable()
  {
   IntPtr docData = IntPtr.Zero;
   string path = null;
   try
   {
    // Reads the path registered for activeCookie. The returned document data pointer carries a COM
    // reference that the finally block releases even if the call throws.
    rdt.GetDocumentInfo(activeCookie, out uint flags, out uint readLocks, out uint editLocks, out path, out IVsHierarchy hierarchy, out uint itemID, out docData);
   }
   finally
   {
    if (docData != IntPtr.Zero)
     Marshal.Release(docData);
   }
   return path;
  }

  private class DocumentWatch : IDisposable
  {
   private DocumentTracker tracker;
   public readonly IServiceFactory source;
   /// <summary>
   /// One binding per window frame. bindingsByCookie groups the same bindings by document, so one
   /// document shown in several frames lists all of them.
   /// </summary>
   public Dictionary<IVsWindowFrame, DocumentWindowBinding> windowBindings = new Dictionary<IVsWindowFrame, DocumentWindowBinding>();
   public Dictionary<uint, List<DocumentWindowBinding>> bindingsByCookie = new Dictionary<uint, List<DocumentWindowBinding>>();

   public DocumentWatch(DocumentTracker tracker, IServiceFactory source)
   {
    this.tracker = tracker;
    this.source = source;
   }

   /// <summary>
   /// Disposes the editor bar attachments, clears both indexes and removes itself from the tracker
   /// so later window events skip it.
   /// </summary>
   public void Dispose()
   {
    foreach (DocumentWindowBinding binding in windowBindings.Values)
     binding.attachment?.Dispose();

    windowBindings.Clear();
    bindingsByCookie.Clear();
    tracker.watches.Remove(this);
   }

   public class DocumentWindowBinding
   {
    /// <summary>
    /// Failures during creation are stored here instead of thrown, leaving bar or attachment null.
    /// </summary>
    public readonly Exception attachError;
    public readonly IDocumentView bar;
    public readonly IDisposable attachment;

    /// <summary>
    /// Creates a view for the tracker's ActiveDocumentPath and attaches its WPF element as an
    /// editor bar to the frame's text view. The path was reset just before, when a new window was
    /// shown, so it resolves to that window's document.
    /// </summary>
    public DocumentWindowBinding(IVsWindowFrame frame, DocumentWatch watch, DocumentTracker tracker)
    {
     try
     {
      bar = watch.source.Create(tracker.ActiveDocumentPath);
      if (bar != null)
      {
       IVsTextView textView = VsShellUtilities.GetTextView(frame);
       if (textView != null)
       {
        IEditorBarManager manager = DravidorLanguageService.CreateEditorBarManager(textView);
        if (manager != null)
         attachment = manager.AttachWpfBar(bar.Element, false);
       }
      }
     }
     catch (Exception ex)
     {
      attachError = ex;
     }
    }
   }
  }
 }

 private partial class WaitDialogHandle : IMetricSink, IDisposable
 {
  /// <summary>
  /// Wraps a started threaded wait dialog; Dispose ends it and UpdateProgress maps a fraction onto
  /// it.
  /// </summary>
  IVsThreadedWaitDialog2 m_waitDialog;

  public WaitDialogHandle(IVsThreadedWaitDialog2 waitDialog)
  {
   m_waitDialog = waitDialog;
  }

  public void Dispose()
  {
   m_waitDialog.EndWaitDialog(out int canceled);
  }

  public void UpdateProgress(string title, string dialogText, double progress)
  {
   bool canceled;
   // NaN or negative progress is sent as 0 of 0 steps. Otherwise the fraction is scaled to
   // thousandths; for example, 0.25 becomes 250 of 1000.
   if (double.IsNaN(progress) || progress < 0)
   {
    m_waitDialog.UpdateProgress(title, dialogText, null, 0, 0, false, out canceled);
    return;
   }
   m_waitDialog.UpdateProgress(title, dialogText, null, (int)(progress * 1000), 1000, false, out canceled);
  }
 }

 /// <summary>
 /// Lists the solution's projects as a flat sequence, expanding nested project containers
 /// recursively.
 /// </summary>
 public class ProjectEnumerator
 {
  private DTE dte;

  public ProjectEnumerator(DTE dte)
  {
   this.dte = dte;
  }

  /// <summary>
  /// A project of the first kind GUID yields nothing. Any project not of the second kind is yielded
  /// as a leaf. Projects of the second kind are not yielded themselves; the code recurses into
  /// their items whose Object is a Project. Items whose object cannot be cast are skipped.
  /// </summary>
  private IEnumerable<Project> EnumerateProjectTree(Project project)
  {
   if (project.Kind.Equals("{66A2671D-8FB5-11D2-AA7E-00C04F688DDE}"))
    yield break;

   if (!project.Kind.Equals("{66A26720-8FB5-11D2-AA7E-00C04F688DDE}", StringComparison.OrdinalIgnoreCase))
   {
    yield return project;
    yield break;
   }

   foreach (EnvDTE.ProjectItem item in project.ProjectItems)
   {
    if (!(item.Object is Project))
     continue;

    Project child = null;
    try
    {
     child = (Project)item.Object;
    }
    catch
    {
    }

    if (child == null)
     continue;

    foreach (Project nested in EnumerateProjectTree(child))
     yield return nested;
   }
  }

  /// <summary>
  /// Solution.Projects.Item counts from 1, so index i fetches Item(i + 1). A project that throws on
  /// access or is null is skipped, and enumeration is lazy, so the solution is read anew each time
  /// the sequence is enumerated.
  /// </summary>
  public IEnumerable<Project> AllProjects
  {
   get
   {
    int count = dte.Solution.Projects.Count;
    for (int i = 0; i < count; i++)
    {
     Project project = null;
     try
     {
      project = dte.Solution.Projects.Item(i + 1);
     }
     catch
     {
     }

     if (project == null)
      continue;

     foreach (Project nested in EnumerateProjectTree(project))
      yield return nested;
    }
   }
  }
 }

 private partial class TextViewEditor : IKeyValueStore
 {
  /// <summary>
  /// Exposes an open text view's buffer as line-based read and edit operations.
  /// </summary>
  private IVsTextView textView;
  private readonly IVsTextLines textLines;

  public TextViewEditor(IVsTextView textView)
  {
   this.textView = textView;
   this.textView.GetBuffer(out textLines);
  }

  public string GetText()
  {
   // Lines are rejoined with "\r\n", whatever line endings the buffer originally used.
   return string.Join("\r\n", LineEndings.ReadAllLines(textLines));
  }

  public string[] GetAllLines()
  {
   return LineEndings.ReadAllLines(textLines);
  }

  public string GetLine(int lineIndex)
  {
   // ThrowOnFailure turns a failing HRESULT, such as one for an out-of-range lineIndex, into an
   // exception. The exact line length is read first so only that line's text is fetched.
   ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(lineIndex, out int length));
   ErrorHandler.ThrowOnFailure(textLines.GetLineText(lineIndex, 0, lineIndex, length, out string retString));
   return retString;
  }

  public void InsertLine(int lineIndex, string line)
  {
   LineEndings.InsertLines(textLines, lineIndex, new[] { line }, 0, null);
  }

  public void AppendToLine(int lineIndex, string textToAppend)
  {
   // An empty range placed at the end of the line makes the replacement an insertion; for a line
   // of length 5 the text goes in at column 5.
   ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(lineIndex, out int lineLength));
   var coords = new SourceCoordinates(lineIndex, lineLength);
   LineEndings.ReplaceText(textLines, coords, coords, textToAppend);
  }

  public void PrependToLine(int lineIndex, string text)
  {
   ErrorHandler.ThrowOnFailure(textLines.GetLengthOfLine(lineIndex, out int lineLength));
   // Replaces the range from column 0 to the line's full length, so the line's previous content is
   // replaced by the given text.
   LineEndings.ReplaceText(textLines, new SourceCoordinates(lineIndex, 0), new SourceCoordinates(lineIndex, lineLength), text);
  }
 }

 private partial class SolutionConfigEntry : IProjectNode
 {
  /// <summary>
  /// Wraps a DTE solution configuration as a project node that can be deleted or made active.
  /// </summary>
  private SolutionConfiguration configuration;

  /// <summary>
  /// The platform part is null when the configuration is not a SolutionConfiguration2.
  /// </summary>
  public ConfigurationKey Key => new ConfigurationKey(configuration.Name, (configuration as SolutionConfiguration2)?.PlatformName);

  public SolutionConfigEntry(SolutionConfiguration configuration)
  {
   this.configuration = configuration;
  }

  public void Delete()
  {
   configuration.Delete();
  }

  public void Activate()
  {
   configuration.Activate();
  }
 }

 private partial class OutputPaneScope : IScopedLog, IDisposable
 {
  /// <summary>
  /// Holds one pane open for a logging caller. Registering in the constructor may activate the
  /// pane, and Dispose releases the hold so the pane may hide. WriteLine only buffers, like other
  /// pane output.
  /// </summary>
  private readonly OutputPane pane;

  public OutputPaneScope(bool activate, OutputPane pane)
  {
   this.pane = pane;
   this.pane.RegisterScope(this, activate);
  }

  public void Activate()
  {
   // ServiceLocator.Invoke runs pane activation through ServiceLocator's own mechanism, named on
   // the main-thread method it calls.
   ServiceLocator.Invoke(ActivatePaneOnMainThread, false);
  }

  public void Dispose()
  {
   // BeginInvoke queues the unregistration, so the pane may still count this scope for a short
   // time after Dispose returns.
   ServiceLocator.BeginInvoke(UnregisterOnMainThread);
  }

  public void WriteLine(string text)
  {
   pane.AppendText(text, true);
  }

  private void ActivatePaneOnMainThread()
  {
   pane.ActivatePane();
  }

  private void UnregisterOnMainThread()
  {
   pane.UnregisterScope(this);
  }
 }

 /// <summary>
 /// Disables the breakpoints that are enabled when it is created and re-enables exactly those on
 /// Dispose. Breakpoints that were already disabled stay disabled.
 /// </summary>
 private class BreakpointSuspension : IDisposable
 {
  private List<Breakpoint> disabledBreakpoints;
  private bool disposed;

  public BreakpointSuspension(AddInController host)
  {
   disabledBreakpoints = new List<Breakpoint>();
   ServiceLocator.Invoke(() =>
   {
    // If Dispose has already run and set disposed, nothing is disabled, so no breakpoint stays off
    // with nothing left to turn it back on.
    if (disposed)
     return;

    // An error while walking the collection stops disabling; breakpoints already recorded are
    // still re-enabled on Dispose.
    try
    {
     foreach (Breakpoint breakpoint in host.HostDte.Debugger.Breakpoints)
     {
      if (breakpoint.Enabled)
      {
       disabledBreakpoints.Add(breakpoint);
       breakpoint.Enabled = false;
      }
     }
    }
    catch
    {
    }
   }, false);
  }

  public void Dispose()
  {
   ServiceLocator.Invoke(ReenableBreakpoints, false);
  }

  private void ReenableBreakpoints()
  {
   // Set first, so a disabling pass that has not run yet sees it and skips its work.
   disposed = true;
   foreach (Breakpoint breakpoint in disabledBreakpoints)
   {
    // Each breakpoint is restored on its own, so one that fails to re-enable, for example because
    // it was deleted, does not stop the rest.
    try
    {
     breakpoint.Enabled = true;
    }
    catch
    {
    }
   }
  }
 }

 /// <summary>
 /// Drives the disassembly window object through reflection, so it depends only on its method names
 /// and signatures, not its type. The constructor throws when no debug session exists.
 /// </summary>
 private class DisassemblyWindowOpener : IDisassemblyWindow
 {
  private AddInController host;
  private object commandSource;
  private readonly GdbDebugSession session;

  private bool IsWindowVisible()
  {
   // Looks for a visible DTE window with the fixed ObjectKind; Show uses this to skip showing a
   // window already on screen.
   foreach (EnvDTE.Window window in host.HostDte.Windows)
   {
    if (window.ObjectKind == "{CF577B8C-4134-11D2-83E5-00C04F9902C1}" && window.Visible)
     return true;
   }
   return false;
  }

  public DisassemblyWindowOpener(object commandSource, DebuggerToolHost owner)
  {
   host = owner.DTEHost;
   this.commandSource = commandSource;
   session = owner.Session.Session ?? throw new Exception("Unable to locate the current session wrapper");
  }

  public void Show()
  {
   if (IsWindowVisible())
    return;

   // The Show(int, int) overload is found by signature and called with arguments 1 and 0.
   var showMethod = commandSource.GetType().GetMethod("Show", new[] { typeof(int), typeof(int) }) ?? throw new Exception("Failed to find the Show() method");

   showMethod.Invoke(commandSource, new object[] { 1, 0 });
  }

  public void NavigateToAddress(ulong address)
  {
   var codeContext = new DebugCodeContext(session, address, null, null, default(BreakpointLocationInfo));
   var findCodeContextInfo = commandSource.GetType().GetMethod("FindCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method");
   // A one-element array of the element type of FindCodeContext's second parameter receives its
   // output. The call passes the code context, that array, a count of 1 and 0.
   var arr = Array.CreateInstance(findCodeContextInfo.GetParameters()[1].ParameterType.GetElementType(), 1);

   object[] par = { codeContext, arr, 1, 0 };

   // A result of 0 returns without calling ShowCodeContext; any other result goes on to show the
   // code context.
   var findResult = (int)findCodeContextInfo.Invoke(commandSource, par);
   if (findResult == 0)
    return;

   var showCodeContextInfo = commandSource.GetType().GetMethod("ShowCodeContext") ?? throw new Exception("Failed to find the ShowCodeContext() method");

   showCodeContextInfo.Invoke(commandSource, new object[] { codeContext, 1 });
  }
 }

 /// <summary>
 /// Shows WPF dialogs owned by the shell's dialog owner window, disabling the shell's modeless UI
 /// while the dialog runs unless the shell reports a modal state or the state is unknown.
 /// </summary>
 private class ModalDialogHost
 {
  private const int ModalStatePropertyId = -9058;

  private DispatcherTimer timer;
  private readonly IVsUIShell uiShell;
  private readonly IVsShell shell;

  public ModalDialogHost(ServiceProvider serviceProvider)
  {
   // The 300 ms timer only reads IsShellModal and discards the value, so the shell property is
   // polled while the host exists.
   timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
   timer.Tick += OnTimerTick;
   timer.Start();
   uiShell = (IVsUIShell)serviceProvider.GetService(typeof(SVsUIShell)) ?? throw new Exception("Failed to obtain an instance of IVsUIShell");
   shell = (IVsShell)serviceProvider.GetService(typeof(SVsShell)) ?? throw new Exception("Failed to obtain an instance of IVsShell");
  }

  private void OnTimerTick(object sender, EventArgs e)
  {
   _ = IsShellModal;
  }

  /// <summary>
  /// Reads the shell's modal-state property by its fixed ID. True or false when it reads and
  /// converts to an integer, null when the call fails or conversion throws.
  /// </summary>
  private bool? IsShellModal
  {
   get
   {
    if (ErrorHandler.Succeeded(shell.GetProperty(ModalStatePropertyId, out object value)))
    {
     try
     {
      return Convert.ToInt32(value) != 0;
     }
     catch
     {
     }
    }
    return null;
   }
  }

  [System.Diagnostics.DebuggerNonUserCode]
  public bool? ShowDialog(System.Windows.Window window)
  {
   // The owner starts as the shell's dialog owner window and is replaced by the active
   // DialogBase's handle when that dialog's handle exists.
   ErrorHandler.ThrowOnFailure(uiShell.GetDialogOwnerHwnd(out IntPtr owner));
   DialogBase activeDialog = DialogBase.GetActiveDialog();
   if (activeDialog?.IsHandleCreated == true)
   {
    try
    {
     owner = activeDialog.Handle;
    }
    catch
    {
    }
   }

   new WindowInteropHelper(window).Owner = owner;

   // If the shell is already modal, or its state is unknown (null), the dialog is shown directly
   // without touching the modeless state.
   bool? result = IsShellModal;
   if (result ?? true)
    return window.ShowDialog();

   try
   {
    // Modeless UI is disabled only for the dialog's lifetime; the finally block re-enables it even
    // if ShowDialog throws.
    uiShell.EnableModeless(0);
    if (window.WindowStartupLocation == WindowStartupLocation.CenterOwner)
    {
     // CenterOwner becomes manual placement, and the window is centred through the shell once it
     // becomes visible.
     window.IsVisibleChanged += CenterOnOwner;
     window.WindowStartupLocation = WindowStartupLocation.Manual;
    }
    result = window.ShowDialog();
   }
   finally
   {
    uiShell.EnableModeless(1);
   }
   return result;
  }

  /// <summary>
  /// Runs when visibility changes and only acts once the window is visible; the shell centres it
  /// over its owner handle. Errors are ignored.
  /// </summary>
  private void CenterOnOwner(object sender, DependencyPropertyChangedEventArgs e)
  {
   try
   {
    var window = (System.Windows.Window)sender;
    if (window.IsVisible)
    {
     var helper = new WindowInteropHelper(window);
     uiShell.CenterDialogOnWindow(helper.Handle, helper.Owner);
    }
   }
   catch
   {
   }
  }
 }

 private partial class BuildSubscription
 {
  /// <summary>
  /// Holds the DTE and the completion callback; BuildSolution subscribes it before building and
  /// unsubscribes it if the build call throws.
  /// </summary>
  private Action onDone;
  private DTE dte;
  private BuildEvents buildEvents;

  public BuildSubscription(DTE dte, Action onDone)
  {
   this.dte = dte;
   this.onDone = onDone;
  }
 }

 private partial class SolutionHostAdapter : IProjectDescriptor
 {
  /// <summary>
  /// Presents the DTE solution as a project descriptor: projects, configurations, platforms and
  /// builds, all reached through the owner's DTEHost.
  /// </summary>
  private DebuggerToolHost owner;

  private AddInController Host => owner.DTEHost;

  public SolutionHostAdapter(DebuggerToolHost owner)
  {
   this.owner = owner;
  }

  /// <summary>
  /// When skipExcluded is set, it first collects names of projects whose context in the active
  /// solution configuration is not marked to build. Errors only shrink that set, or leave it null.
  /// Projects in the set are skipped by UniqueName, and a project that fails to wrap is skipped.
  /// The iterator is lazy, so all of this happens on the first MoveNext.
  /// </summary>
  public IEnumerable<ProjectHandle> GetProjects(bool skipExcluded = false)
  {
   HashSet<string> excluded = null;
   try
   {
    if (skipExcluded)
    {
     excluded = new HashSet<string>();
     foreach (SolutionContext context in Host.HostDte.Solution.SolutionBuild.ActiveConfiguration.SolutionContexts)
     {
      try
      {
       if (!context.ShouldBuild)
        excluded.Add(context.ProjectName);
      }
      catch
      {
      }
     }
    }
   }
   catch
   {
   }

   foreach (Project project in new ProjectEnumerator(Host.HostDte).AllProjects)
   {
    ProjectHandle handle = null;
    try
    {
     if (excluded?.Contains(project.UniqueName) == true)
      continue;
     handle = new AddInController.ProjectWrapper(Host, project);
    }
    catch
    {
    }

    if (handle == null)
     continue;

    yield return handle;
   }
  }

  /// <summary>
  /// Both paths come from the solution's FullName; the directory is the part before the file name.
  /// </summary>
  public string SolutionDirectory => Path.GetDirectoryName(Host.HostDte.Solution.FullName);

  public string SolutionPath => Host.HostDte.Solution.FullName;

  public ConfigurationKey[] Configurations => Host.HostDte.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>().Select(c => new ConfigurationKey(c.Name, c.PlatformName)).ToArray();

  /// <summary>
  /// A key with both parts null returns the active configuration. Otherwise the name must match
  /// exactly, while a null platform matches any platform and the first match is taken. For example,
  /// ("Debug", null) returns the first Debug configuration on any platform. No match or any
  /// exception returns null.
  /// </summary>
  public IProjectNode FindConfiguration(ConfigurationKey key)
  {
   try
   {
    if (key.Platform == null && key.Name == null)
     return new SolutionConfigEntry(Host.HostDte.Solution.SolutionBuild.ActiveConfiguration);

    SolutionConfiguration2 configuration = Host.HostDte.Solution.SolutionBuild.SolutionConfigurations.OfType<SolutionConfiguration2>()
     .FirstOrDefault(c => c.Name == key.Name && (key.Platform == null || c.PlatformName == key.Platform));
    if (configuration == null)
     return null;
    return new SolutionConfigEntry(configuration);
   }
   catch
   {
    return null;
   }
  }

  public void SetProjectBuildFlag(ConfigurationKey key, ProjectHandle project, bool shouldBuild, out bool changed)
  {
   SolutionConfigurationHelper.SetProjectBuildFlag(Host.HostDte.Solution, project, key.Name, key.Platform, shouldBuild, out changed);
  }

  /// <summary>
  /// The files are always copied. With activate set, the configuration with the current active name
  /// and the given platform is activated; if none matches, the active configuration is left as it
  /// is.
  /// </summary>
  public void AddPlatform(string platform, IEnumerable<string> files, bool activate)
  {
   new ProjectCreatorBase(Host, false).CopyFilesToProject(platform, files);
   if (activate)
   {
    DTE dte = Host.HostDte;
    string activeName = dte.Solution.SolutionBuild.ActiveConfiguration.Name;
    foreach (SolutionConfiguration2 configuration in dte.Solution.SolutionBuild.SolutionConfigurations)
    {
     if (configuration.Name == activeName && configuration.PlatformName == platform)
     {
      configuration.Activate();
      return;
     }
    }
   }
  }

  /// <summary>
  /// Compares lower-cased full paths, so a match ignores letter case and relative path forms. If no
  /// project matches, or enumeration throws, the file is added to the solution. Returns null when
  /// the project object is not a ProjectHierarchy.
  /// </summary>
  public HierarchyItemInfo GetOrAddProject(string projectFile)
  {
   string fullPath = Path.GetFullPath(projectFile).ToLower();
   Project project = null;
   try
   {
    project = new ProjectEnumerator(Host.HostDte).AllProjects.FirstOrDefault(p => Path.GetFullPath(p.FullName).ToLower() == fullPath);
   }
   catch
   {
   }

   if (project == null)
    project = Host.HostDte.Solution.AddFromFile(projectFile, false);

   return (project.Object as ProjectHierarchy)?.ItemInfo;
  }

  public void BuildSolution(Action onDone)
  {
   // The DTE window with the fixed GUID is activated, if found, before the build starts.
   Host.HostDte.Windows.Item("{34E76E81-EE4A-11D0-AE2E-00A0C90FFFC3}")?.Activate();
   var subscription = new BuildSubscription(Host.HostDte, onDone);
   // Subscribing before Build ensures the completion events are already hooked when the build
   // starts. Build(false) does not wait, so onDone is left to the subscription.
   subscription.Subscribe();
   try
   {
    Host.HostDte.Solution.SolutionBuild.Build(false);
   }
   catch
   {
    subscription.Unsubscribe();
    throw;
   }
  }

  /// <summary>
  /// Adds and removes solution configurations and platforms through SolutionConfigurationHelper and
  /// returns its result.
  /// </summary>
  public bool RebuildSettings(string[] configurations, string[] platforms, string[] removedConfigurations, string[] removedPlatforms)
  {
   return SolutionConfigurationHelper.RebuildSolutionSettings(Host.HostDte, configurations, platforms, removedConfigurations, removedPlatforms, false, null);
  }
 }
}
