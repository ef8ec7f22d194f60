/*
 * Executes lists of custom project actions (variable assignments, command lines, scripts, file and
 * directory transfers, delays and nested action lists loaded from XML) on local or remote hosts
 * taken from a project context. RunActions walks a list and passes each entry to RunAction, which
 * expands variables in the action and dispatches on its type to an executor that throws on
 * failure. RunActions stops at the first exception and reports it. All output goes through
 * WriteOutput to the context writer, an optional external build task and an optional output pane.
 * Cancellation is one shared wait handle that delays and command waits observe, and
 * ActionListRunner wraps this for user-triggered lists, counting failures instead of stopping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.ProjectEngine;
using VisualGDBExtensibility;

/// <summary>
/// Runs actions against one project context and also acts as the output sink handed to the
/// synchronization calls in the transfer executors. Disposing it releases the output pane obtained
/// in the constructor.
/// </summary>
internal class ProjectActionRunner : IBuildOutputSink, IDisposable
{
    /// <summary>
    /// Supplies variables, remote hosts, the sync cache, the output writer and the default
    /// cancellation signal. The constructor rejects a null or disposed context.
    /// </summary>
    private ProjectContext4 m_Context;
    private readonly bool m_RunInBackground;
    /// <summary>
    /// Tracks the base directory for relative paths of nested action lists and which list files are
    /// currently running.
    /// </summary>
    private readonly ScriptDirectoryStack pathResolver;
    /// <summary>
    /// Cancellation handle shared by delays and command waits: either a private event set when the
    /// external task raises Aborted, or the context's CancellationSignal. Every use tolerates null.
    /// </summary>
    private EventWaitHandle m_AbortedEvent;
    /// <summary>
    /// Output pane selected by the settings key passed to the constructor; null when no key was
    /// given.
    /// </summary>
    private IScopedLog m_ProgressLogger;
    /// <summary>
    /// External build task that receives every output line and all copy and sync progress reports.
    /// </summary>
    private IBuildTask m_ExternalLogger;
    /// <summary>
    /// Only when this is set can a command line marked for background mode run without being waited
    /// on.
    /// </summary>
    private readonly bool m_LogAllActionsToUI;
    /// <summary>
    /// When set, output is also written to the context's own output writer, not just to the task
    /// and the pane.
    /// </summary>
    private readonly bool m_AlwaysLog;

    /// <summary>
    /// Both expansion and assignment go through this transformer, so a variable set by one action
    /// changes the expansion of every later action run in the same context.
    /// </summary>
    private VariableManager Variables => m_Context.CommandTransformer;

    /// <summary>
    /// A non-null logToStream becomes the external logger: it is told to throw when canceled, and
    /// its Aborted event sets a fresh private ManualResetEvent. Without it, cancellation follows
    /// the context's own signal. The output pane is fetched through HostHelpers.InvokeWithResult
    /// only when a settings key is supplied.
    /// </summary>
    public ProjectActionRunner(ProjectContext4 ctx, ProjectSettingsKeys? ss = null, bool runAsync = false,
        bool logToUI = false, bool alwaysLog = false, IBuildTask logToStream = null)
    {
        if (ctx == null)
            throw new ArgumentNullException(nameof(ctx));
        if (ctx.IsDisposed)
            throw new InvalidOperationException("Cannot run custom action list on a disposed project context");
        // Rooted at the project directory, so relative references in a top-level list resolve
        // against it.
        pathResolver = new ScriptDirectoryStack(ctx.ProjectDirectory);
        m_Context = ctx;
        m_RunInBackground = runAsync;
        if (ss.HasValue)
            m_ProgressLogger = HostHelpers.InvokeWithResult<IScopedLog>(() => HostHelpers.AppServices.ProjectRegistry?.GetOutputPane(ss.Value, true));
        if (logToStream != null)
        {
            m_AbortedEvent = new ManualResetEvent(false);
            logToStream.ThrowIfCanceled = true;
            logToStream.Aborted += () => m_AbortedEvent.Set();
            m_ExternalLogger = logToStream;
        }
        else
            m_AbortedEvent = ctx.CancellationSignal;

        m_LogAllActionsToUI = logToUI;
        m_AlwaysLog = alwaysLog;
    }

    /// <summary>
    /// Keeps the current base directory plus a stack of earlier ones. Example: with prefix C:\P,
    /// the reference lists\a.xml resolves to C:\P\lists\a.xml; while it runs the prefix is
    /// C:\P\lists, so b.xml inside it becomes C:\P\lists\b.xml, and leaving the scope restores
    /// C:\P.
    /// </summary>
    public class ScriptDirectoryStack
    {
        private string m_Prefix;

        private Stack<string> m_Stack = new Stack<string>();
        HashSet<string> m_HashSet = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        public ScriptDirectoryStack(string pathPrefix)
        {
            m_Prefix = pathPrefix;
        }


        //Path can either be absolute or relative
        internal string ResolvePath(string path)
        {
            // With no prefix the path is returned untouched. Otherwise Path.Combine also returns a
            // rooted second argument unchanged, so absolute paths survive either way.
            if (string.IsNullOrEmpty(m_Prefix))
                return path;
            return Path.Combine(m_Prefix, path);
        }

        /// <summary>
        /// The returned scope must be disposed to restore the previous directory; RunAction does
        /// this with a using block. Entering a.xml from inside a.xml, directly or through b.xml,
        /// throws instead of recursing forever.
        /// </summary>
        public IDisposable EnterDirectory(string path)
        {
            return new DirectoryScope(this, path);
        }

        class DirectoryScope : IDisposable
        {
            private ScriptDirectoryStack m_Resolver;
            string m_Path;

            public DirectoryScope(ScriptDirectoryStack resolver, string path)
            {
                m_Resolver = resolver;
                m_Path = path;
                // The set records the files currently being run, compared case-insensitively. A
                // file that is already running cannot be entered again.
                if (!m_Resolver.m_HashSet.Add(m_Path))
                    throw new InvalidOperationException("Action list " + m_Path + " is already running");
                // The set is checked before anything is pushed, so a rejected entry leaves the
                // stack and prefix unchanged and needs no Dispose.
                m_Resolver.m_Stack.Push(m_Resolver.m_Prefix);
                // The new prefix is the directory of the list file itself, not its full path.
                m_Resolver.m_Prefix = Path.GetDirectoryName(path);
            }

            /// <summary>
            /// Undoes the constructor in reverse. Scopes must be disposed in the opposite order of
            /// creation for the popped prefix to be the right one.
            /// </summary>
            public void Dispose()
            {
                m_Resolver.m_HashSet.Remove(m_Path);
                m_Resolver.m_Prefix = m_Resolver.m_Stack.Pop();
            }
        }
    }

    public void Dispose()
    {
        m_ProgressLogger?.Dispose();
    }

    /// <summary>
    /// Compares the expanded expression with the expected value using ordinal, case-sensitive
    /// string equality, with null on either side treated as empty. Example: an expression expanding
    /// to "Debug" matches Value "Debug" but not "debug".
    /// </summary>
    public bool EvaluateCondition(CustomActionCondition customActionCondition)
    {
        return (Variables.ExpandVariables(customActionCondition?.Expression) ?? "") == (customActionCondition?.Value ?? "");
    }

#region Output generation

    /// <summary>
    /// Convenience overload that writes plain text without a command attached.
    /// </summary>
    void WriteOutput(string message, OutputLineType lineType = OutputLineType.Raw)
    {
        WriteOutput(message, lineType, null);
    }

    /// <summary>
    /// The line type only affects the context writer. The external task and the pane receive the
    /// bare text whatever its type. A non-null action makes the context writer log the text as a
    /// command run.
    /// </summary>
    void WriteOutput(string lines, OutputLineType lineType, CommandLineAction commandLineAction)
    {
        if (m_AlwaysLog && m_Context != null)
        {
            if (commandLineAction!= null)
                m_Context.GetOutputWriter()?.RunCommand(lines, commandLineAction);
            else
                m_Context.WriteLine(lines, lineType);
        }

        m_ExternalLogger?.AppendLogLine(lines);
        m_ProgressLogger?.Write(lines);
    }

    #endregion


    /// <summary>
    /// Null or empty lists succeed immediately. Actions flagged SkipWhenRunningCommandList are
    /// announced and skipped. The first exception, including cancellation, stops the remaining
    /// actions, is written as an error, and yields false.
    /// </summary>
    public bool RunActions(List<CustomActionBase> actions)
    {
        if (actions == null || actions.Count == 0)
            return true;
        try
        {
            foreach (CustomActionBase action in actions)
            {
                if (action.SkipWhenRunningCommandList)
                {
                    WriteOutput("Skipping disabled action: " + action, OutputLineType.Info);
                    continue;
                }

                RunAction(action);
            }
        }
        catch (Exception ex)
        {
            WriteOutput(ex.Message, OutputLineType.Error);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each action is expanded before it is executed, so executors see final values. Cases are
    /// tried in order, so a type deriving from another listed type must appear above it. An action
    /// of any other type matches no case and is ignored without output.
    /// </summary>
    public void RunAction(CustomActionBase action)
    {
        switch (action)
        {
            case VisualGDBProjectHelpers.SetVariableFromCommandAction sva:
                ExecuteSetVariableFromCommandAction(Variables.ExpandVariables(sva, true));
                break;

            case VisualGDBProjectHelpers.SetVariableFromExpression sfe:
                ExecuteSetVariableFromExpressionAction(Variables.ExpandVariables(sfe));
                break;

            case CommandLineAction cla:
                RunCommandLine(Variables.ExpandVariables(cla, true));
                break;

            case VisualGDBProjectHelpers.SourceTransferAction sta:
                ExecuteQuickSyncAction(Variables.ExpandVariables(sta));
                break;

            case VisualGDBProjectHelpers.CreateTarballAction cta:
                ExecuteCreateTarballAction(Variables.ExpandVariables(cta));
                break;

            case VisualGDBProjectHelpers.FileTransferAction fta:
                ExecuteFileAction(Variables.ExpandVariables(fta));
                break;

            case VisualGDBProjectHelpers.DirectoryTransferAction dta:
                ExecuteDirectoryAction(Variables.ExpandVariables(dta));
                break;

            case VisualGDBProjectHelpers.SetVariableFromFileAction fla:
                ExecuteFileToVariableAction(Variables.ExpandVariables(fla));
                break;


            case VisualGDBProjectHelpers.DelayAction da:
                ExecuteDelayAction(Variables.ExpandVariables(da));
                break;

            case VisualGDBProjectHelpers.ScriptAction psa:
                ExecuteScriptAction(Variables.ExpandVariables(psa));
                break;

            // A nested list runs only when it has no condition or its condition holds. Its
            // relative path is resolved against the directory of the list that references it.
            case ExternalActionListReference eap:
                try
                {
                    if (eap.Condition != null && !EvaluateCondition(eap.Condition))
                        return;
                    // A path that expands to null makes the reference do nothing.
                    string fullPath = Variables.ExpandVariables(eap.RelativePath);
                    if (fullPath != null)
                    {
                        if (!PathUtils.IsPathRooted(fullPath))
                            fullPath = pathResolver?.ResolvePath(fullPath) ?? fullPath;
                        var list = BSPEngine.XmlTools.LoadObject<VisualGDBProjectHelpers.ReusableCustomActionList>(fullPath);
                        // Because the nested RunActions catches its own exceptions, a failure
                        // inside the nested list is reported there and the outer list carries on.
                        using (pathResolver?.EnterDirectory(fullPath))
                            RunActions(list.Actions);
                    }
                }
                catch (Exception ex)
                {
                    // Load failures and recursion are downgraded to a warning naming the
                    // unexpanded path, so the enclosing list keeps running.
                    WriteOutput(
                        "Failed to run actions from " + eap.RelativePath + ": " + ex.Message,
                        OutputLineType.Warning);
                }

                break;
        }
    }

    #region Specific action types

    /// <summary>
    /// Runs a command on the chosen host, then extracts a value from its output lines with the
    /// action's regular expression.
    /// </summary>
    void ExecuteSetVariableFromCommandAction(VisualGDBProjectHelpers.SetVariableFromCommandAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        TargetController engine = m_Context.GetRemoteHost(action.RemoteHost, true);
        if (engine == null)
            throw new Exception($"Error: no host specified for the following action: {action}");
        var lines = engine.ExecuteLines(action.Command, action.Arguments, action.WorkingDirectory,
            action.Environment, 60000, false);
        string value = lines == null ? null : VisualGDBProjectHelpers.SetVariableFromCommandAction.ParseOutput(action.RegularExpression, lines.ToArray());
        // A null command result or a failed parse is logged as an error without throwing, so the
        // variable keeps its previous value and the list continues.
        if (value != null)
        {
            Variables.SetReplacementVariable(action.VariableName, value);
            if (DebugOutputFlags.IsVerbose)
                WriteOutput("$(" + action.VariableName + ") set to " + value, OutputLineType.Info);
        }
        else
            WriteOutput("Cannot set the value of " + action.VariableName + ". Cannot parse command output.",
                OutputLineType.Error);
    }

    /// <summary>
    /// The stored value is the expression after RunAction's expansion, not the raw text.
    /// </summary>
    void ExecuteSetVariableFromExpressionAction(VisualGDBProjectHelpers.SetVariableFromExpression action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        Variables.SetReplacementVariable(action.VariableName, action.Expression);
    }

    /// <summary>
    /// Fails with the host's error text when the script reports one, or with a generic message
    /// otherwise.
    /// </summary>
    void ExecuteCreateTarballAction(VisualGDBProjectHelpers.CreateTarballAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        WriteOutput("'Create tarball' custom action is deprecated. Please use the advanced folder synchronization action.", OutputLineType.Warning);
        var engine = m_Context.GetRemoteHost(action.RemoteHost, false);
        if (engine == null)
            throw new Exception($"Error: no host specified for the following action: {action}");
        if (!engine.TryExecuteScript(action.RemoteDirectory, action.LocalFile, "cjhf", out var error,
            new OutputLineHandler2(m_Context.WriteLine)))
        {
            if (error != null)
                throw new Exception($"Error: {error}");
            else
                throw new Exception("Failed to retrieve a tarball: unknown error");
        }
    }

    /// <summary>
    /// With a label and an active window's progress presenter, the delay is shown as an indefinite
    /// progress operation. That operation is limited to the delay time and polls the abort event
    /// without blocking. A true result from it ends the action.
    /// </summary>
    void ExecuteDelayAction(VisualGDBProjectHelpers.DelayAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        if (!action.Label.IsNullOrEmpty())
        {
            IProgressPresenter current = HostHelpers.AppServices.GetActiveWindow()?.ProgressPresenter;
            using (var ctx = new ConditionWaitContext
            {
                Text = action.Label,
                TimeLimit = action.DelayTimeInMilliseconds,
                IsCompleted = () => m_AbortedEvent?.WaitOne(0) == true
            })
                if (current != null && current.RunIndefiniteProgressOp(ctx))
                    return;
        }

        // Cancellation only shortens the wait and never throws here. Example: a 5000 ms delay
        // aborted after 2 s returns after 2 s; the next command line then sees the set event and
        // cancels.
        if (m_AbortedEvent == null)
            Thread.Sleep(action.DelayTimeInMilliseconds);
        else
            m_AbortedEvent.WaitOne(action.DelayTimeInMilliseconds);
    }


    /// <summary>
    /// Materialises the script text as a file on the target host, runs it as a command line on that
    /// same host, and always removes the file afterwards.
    /// </summary>
    void ExecuteScriptAction(VisualGDBProjectHelpers.ScriptAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        var engine = m_Context.GetRemoteHost(action.RemoteHost, true);
        if (engine == null)
            throw new Exception($"Error: could not create a target for the following action: {action}");

        string fileName, localLocation;
        if (engine.IsLocal)
        {
            // Locally the script gets a .bat extension. Any file at the original extension-less
            // temp path is then deleted.
            fileName = HostHelpers.CreateTempFilePath();
            localLocation = Path.ChangeExtension(fileName, ".bat");
            File.WriteAllText(localLocation, action.ScriptFileContents);
            FileHelper.DeleteFileIfExists(fileName);
        }
        else
        {
            // Windows line endings are turned into LF for remote hosts. Example: "echo a\r\necho
            // b" becomes "echo a\necho b". Null contents become an empty script.
            string workFile = (action.ScriptFileContents?.Replace("\r\n", "\n") ?? "");
            if (action.ExplicitPath == null)
                localLocation = engine.UploadTempFile(Guid.NewGuid().ToString(), workFile, false);
            else
            {
                engine.UploadText(localLocation = action.ExplicitPath, workFile);
            }

            if (!engine.IsLocal) //On POSIX, and when not running under Cygwin/MinGW/etc., we have to mark the file as executable first
                engine.Succeeds("chmod", "+x \"" + localLocation + "\"", null, null, null, -1, CommandFlags.None);
        }

        try
        {
            RunCommandLine(new CommandLineAction {Command = localLocation, RemoteHost = action.RemoteHost});
        }
        finally
        {
            // Runs in finally, so the script file is removed whether the command succeeded, failed
            // or was canceled. Errors during deletion go through TryRun.
            FileSystemExtensions.TryRun(engine.Provider.DeleteFile(localLocation));
        }
    }

    /// <summary>
    /// Turns the action into a sync request and runs it with this runner as the output sink and the
    /// context's shared sync cache. The resulting summary is then logged.
    /// </summary>
    void ExecuteQuickSyncAction(VisualGDBProjectHelpers.SourceTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        var engine = m_Context.GetRemoteHost(action.RemoteHost, false);
        if (engine == null)
            throw new Exception("Error: no host specified for the following action: " + action);
        var req = action.ToQuickSyncRequest(null);

        ItemLocation2 result = engine.SyncWithReport(new[] {req}, this,
            m_Context.SyncCache, ITransferOptionsSource.TransferAction.SendRemainingLocalFiles, null);
        WriteOutput(result.Item.ToString(), OutputLineType.Info);
    }

    /// <summary>
    /// Builds a one-item upload plan that always overwrites and syncs it with the shared cache.
    /// Progress goes to the external task through SyncDirectoriesProgress.
    /// </summary>
    void ExecuteDirectoryAction(VisualGDBProjectHelpers.DirectoryTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        var engine = m_Context.GetRemoteHost(action.SourceHost, false);
        if (engine == null)
            throw new Exception("Error: no host specified for the following action: " + action);
        var req = new DeploymentPlan()
        {
            Source = SyncDirection.Upload,
            Target = action.DestinationDirectoryPath,
            Destination = action.SourceDirectoryPath,
            OverwriteTrigger = QuickSyncOverwriteTrigger.Always
        };
        ItemLocation2 result = engine.SyncWithReport(new[] {req}, this,
            m_Context.SyncCache, ITransferOptionsSource.TransferAction.SendRemainingLocalFiles, SyncDirectoriesProgress);
        WriteOutput(result.Item.ToString(), OutputLineType.Info);
    }

    /// <summary>
    /// Reads the file locally when the host is missing or local, and downloads it otherwise. Read
    /// or download errors propagate to the caller.
    /// </summary>
    void ExecuteFileToVariableAction(VisualGDBProjectHelpers.SetVariableFromFileAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        var engine = m_Context.GetRemoteHost(action.RemoteHost, false);
        string value;

        if (engine == null || engine.IsLocal)
            value = File.ReadAllText(action.FilePath);
        else
            value = engine.DownloadText(action.FilePath);

        if (value != null)
        {
            // Surrounding whitespace is trimmed. Example: a file containing "1.2.3\n" sets the
            // variable to "1.2.3". A null download leaves the variable unchanged.
            value = value.Trim();
            Variables.SetReplacementVariable(action.VariableName, value);
        }

        if (DebugOutputFlags.IsVerbose)
            WriteOutput("$(" + action.VariableName + ") set to " + value, OutputLineType.Info);
    }


    /// <summary>
    /// Starts the command, waits for it unless it runs in background mode, and turns cancellation
    /// or a non-zero exit code into an exception.
    /// </summary>
    public void RunCommandLine(CommandLineAction action, CommandFlags flags = CommandFlags.None)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);
        RunCommand("", action); //This way the command itself will be logged as well
        // Background mode needs both UI logging on the runner and BackgroundMode true on the
        // action. The callback then disposes the connection itself when the pipe closes, and this
        // method returns right after starting, with no exit-code check.
        bool runBackground = (m_LogAllActionsToUI && action.BackgroundMode == true);
        var handler = new CommandExecutionCallback(WriteOutput, runBackground);
        IConnection aci;
        if (action.IsRemote)
        {
            // Terminal emulation is requested only for cancellable foreground commands.
            if (m_AbortedEvent != null && !runBackground)
                flags |= CommandFlags.EnableTerminalEmulation;
            aci = m_Context.GetRemoteHost(action.RemoteHost, false).StartProcess(handler, action, flags);
        }
        else
        {
            // The agent executable is supplied only when a cancellation handle exists.
            var session = new DeviceSession(action, handler,
                m_AbortedEvent != null ? ProjectInfo2.FindAgentExecutable(true) : null,
                true, null, false);
            if ((flags & CommandFlags.RunInSeparateWindow) == CommandFlags.RunInSeparateWindow)
                session.RunInConsoleWindow();
            session.StartAndForget();
            aci = session;
        }

        if (runBackground)
            return;

        using (aci)
        {
            // Nulls are filtered first, so without an abort event the array has one element and
            // index 1 can never come back. If both handles are already set, WaitAny returns the
            // lower index, so completion wins over cancellation.
            if (WaitHandle.WaitAny(new[] {handler.finishedEvent, m_AbortedEvent}.WhereNotNull().ToArray()) == 1)
            {
                // On cancellation the message is written, TryOpen is called on the connection, and
                // OperationCanceledException is thrown. The using block still disposes the
                // connection.
                WriteOutput("Sending Ctrl-C...\n", OutputLineType.Info);
                aci.TryOpen();
                throw new OperationCanceledException();
            }
            else
            {
                aci.Close();
            }

            // An exit code of -1, recorded when the pipe closed without one, counts as a failure
            // here too.
            if (handler.exitCode != 0)
            {
                LogFailedAction(action, handler.exitCode, true);
                throw new ToolStartupException(
                    action, action.RemoteHost,
                    "Command-line action failed", new string[0], handler.exitCode, null);
            }
        }
    }

    /// <summary>
    /// successfulExit tells whether the process actually exited with a code or could not be
    /// executed at all. The environment is printed only in verbose mode.
    /// </summary>
    void LogFailedAction(CommandLineAction action, int exitCode, bool successfulExit)
    {
        WriteOutput("-------------------------------------------------------------", OutputLineType.Raw);
        if (successfulExit)
            WriteOutput("Command exited with code " + exitCode, OutputLineType.Raw);
        else
            WriteOutput("Cannot execute command", OutputLineType.Raw);
        WriteOutput("Executable: " + action.Command, OutputLineType.Raw);
        WriteOutput("Arguments: " + action.Arguments, OutputLineType.Raw);
        WriteOutput("Directory: " + action.WorkingDirectory, OutputLineType.Raw);
        if (DebugOutputFlags.IsVerbose)
            WriteOutput(
                "Environment: " + (action.Environment == null ? "(empty)" : action.Environment.ToString()),
                OutputLineType.Raw);
    }

    /// <summary>
    /// A null host means the local file system. The caller treats a null result as a missing file
    /// or failed stat.
    /// </summary>
    static FileSnapshot GetAccessInfo(TargetController host, string absolutePath)
    {
        if (host != null)
            return FileSystemExtensions.RunOrDefault(host.Provider.StatFile(absolutePath));
        else
            return FileSystemExtensions.RunOrDefault(LocalFileSystem.Instance.StatFile(absolutePath));
    }
    
    /// <summary>
    /// Copies a single file between any combination of local and remote hosts. Overwrite checks run
    /// first, and afterwards the destination's modification time is set to the source's.
    /// </summary>
    void ExecuteFileAction(VisualGDBProjectHelpers.FileTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Verbose);
        var srcHost = m_Context.GetRemoteHost(action.SourceHost, false);
        var dstHost = m_Context.GetRemoteHost(action.DestinationHost, false);
        // Local hosts are normalised to null, so the branches below only need to tell null (local)
        // apart from remote.
        if (srcHost is { IsLocal: true })
            srcHost = null;
        if (dstHost is { IsLocal: true })
            dstHost = null;

        // The destination directory must exist before copying. Locally it is created.
        if (dstHost == null)
            Directory.CreateDirectory(Path.GetDirectoryName(action.DestinationFilePath));
        else
            dstHost.SubscribeOutput(PathHelper.GetDirectoryName(action.DestinationFilePath), new OutputLineHandler2(WriteOutput));
        
        var srcAccess = GetAccessInfo(srcHost, action.SourceFilePath);
        // Checks are skipped when the trigger has the zero value or the source cannot be stat'ed,
        // and the copy then always happens.
        if (action.OverwriteTrigger != 0 && srcAccess != null)
        {
            var dstAccess = GetAccessInfo(dstHost, action.DestinationFilePath);

            if (action.OverwriteTrigger == QuickSyncOverwriteTrigger.OnlyIfMissing && dstAccess != null)
            {
                WriteOutput(action.DestinationFilePath + " already exists. Skipping...", OutputLineType.Info);
                return;
            }
            else if (action.OverwriteTrigger == QuickSyncOverwriteTrigger.Stat && srcAccess.HasSameModifiedTime(dstAccess))
            {
                WriteOutput(action.DestinationFilePath + " matches " + action.SourceFilePath + ". Skipping...", OutputLineType.Info);
                return;
            }
        }

        if (srcHost == null && dstHost == null)
            File.Copy(action.SourceFilePath, action.DestinationFilePath, true);
        else if (srcHost != null && dstHost != null)
        {
            // Between two remote hosts, a direct stream copy is used only when both backends
            // expose a connection worker.
            SshConnectionWorker srcEngine = (srcHost.Backend as IHostConnectionInfo)?.HostName;
            SshConnectionWorker dstEngine = (dstHost.Backend as IHostConnectionInfo)?.HostName;

            if (srcEngine != null && dstEngine != null) //Direct copy
            {
                using (var src = srcEngine.OpenRead(action.SourceFilePath))
                using (var dst = dstEngine.CreateFile(action.DestinationFilePath, src.Length, default(DateTime), null))
                    StreamCopier.Copy(src, dst, ReportCopyProgress, -1L);
            }
            else //Through TMP
            {
                // Otherwise the file is downloaded to a local temp file and uploaded from it. The
                // temp file is deleted in finally, with deletion errors ignored.
                string tmp = HostHelpers.CreateTempFilePath();
                try
                {
                    if (!srcHost.TryDownload(action.SourceFilePath, tmp, out var error, null))
                    {
                        if (error != null)
                            throw new Exception($"Error: {error}");
                        else
                            throw new Exception("Failed to download a file: unknown error");
                    }

                    if (!dstHost.TransferFiles(null,
                        new[] {new LocalUploadFile(action.DestinationFilePath, tmp)}, null, null, null, null))
                        throw new Exception("Failed to upload " + action.SourceFilePath);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tmp))
                            File.Delete(tmp);
                    }
                    catch
                    {
                    }
                }

            }
        }
        else if (srcHost != null)
        {
            // Remote to local: a download straight to the destination path, with byte progress
            // forwarded to the external task.
            if (!srcHost.TryDownload(action.SourceFilePath, action.DestinationFilePath, out var error,
                new SimpleProgressHandler(ReportCopyProgress)))
            {
                if (error != null)
                    throw new Exception($"Error: {error}");
                else
                    throw new Exception("Failed to download a file: unknown error");
            }
        }
        else
        {
            // Local to remote: an upload of the local source file to the destination path.
            if (!dstHost.TransferFiles(null, new[] { new LocalUploadFile(action.DestinationFilePath, action.SourceFilePath) }, null, null, new TransferProgressHandler(SyncDirectoriesProgress), null))
                throw new Exception("Failed to upload " + action.SourceFilePath);
        }

        if (srcAccess != null)
        {
            // Errors while setting the time go through TryRun.
            if (dstHost != null)
                FileSystemExtensions.TryRun(dstHost.Provider.SetFileTime(action.DestinationFilePath, srcAccess.ModifiedTime));
            else
                FileSystemExtensions.TryRun(LocalFileSystem.Instance.SetFileTime(action.DestinationFilePath, srcAccess.ModifiedTime));
        }
    }

    /// <summary>
    /// Forwards byte progress of single-file copies to the external task, if any.
    /// </summary>
    public void ReportCopyProgress(long done, long total)
    {
        m_ExternalLogger?.ReportTaskProgress(done, total, null);
    }

    /// <summary>
    /// Progress callback for file uploads; only the byte counts are forwarded, not the file counts.
    /// </summary>
    void SyncDirectoriesProgress(int done, int total, long bytesDone, long bytesTotal)
    {
        m_ExternalLogger?.ReportTaskProgress(bytesDone, bytesTotal, null);
    }

    /// <summary>
    /// Progress callback for directory syncs, passing the status message along with the counts.
    /// </summary>
    void SyncDirectoriesProgress(ProgressInfo status)
    {
        m_ExternalLogger?.ReportTaskProgress(status.Completed, status.Total, status.Message);
    }

    /// <summary>
    /// Runs a command on an Android device through adb. An unconfigured SDK is reported as an error
    /// without throwing, so the list continues.
    /// </summary>
    void ExecuteAndroidCommandLineAction(VisualGDBProjectHelpers.AndroidCommandLineAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        if (!HostHelpers.AppServices.AppSettings.AndroidChecks.SDKValid)
        {
            WriteOutput("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
            return;
        }

        AdbCommand devbridge = new AdbCommand(AndroidSdkTools.AdbPath, null);

        if (!devbridge.RunCommand(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, action.AndroidDeviceName, new OutputLineHandler2(WriteOutput)))
        {
            throw new Exception("Failed to execute a command on an Android device!");
        }
    }

    /// <summary>
    /// Resolves the device from its target name, then pushes the local file to it or pulls from it
    /// depending on PushNotPull.
    /// </summary>
    void ExecuteAndroidFileTransferAction(VisualGDBProjectHelpers.AndroidFileTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        if (!HostHelpers.AppServices.AppSettings.AndroidChecks.SDKValid)
        {
            WriteOutput("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
            return;
        }

        AdbCommand devbridge = new AdbCommand(AndroidSdkTools.AdbPath, null);

        AdbCommand.DeviceInfo destination = DeviceActions.GetDeviceFromAndroidTargetName(action.AndroidDeviceName);

        if (action.PushNotPull)
            devbridge.FilePush(action.LocalFilePath, action.AndroidFilePath, destination, new OutputLineHandler2(WriteOutput));
        else
            devbridge.FilePull(action.AndroidFilePath, action.LocalFilePath, destination, new OutputLineHandler2(WriteOutput));
    }

    /// <summary>
    /// Pulls a whole directory from the device into the local directory.
    /// </summary>
    void ExecuteAndroidDirectoryTransferAction(VisualGDBProjectHelpers.AndroidDirectoryTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        if (!HostHelpers.AppServices.AppSettings.AndroidChecks.SDKValid)
        {
            WriteOutput("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
            return;
        }

        AdbCommand devbridge = new AdbCommand(AndroidSdkTools.AdbPath, null);
        AdbCommand.DeviceInfo destination = DeviceActions.GetDeviceFromAndroidTargetName(action.AndroidDeviceName);

        devbridge.FilePull(action.AndroidDirectory, action.LocalDirectory, destination, new OutputLineHandler2(WriteOutput));
    }

    /// <summary>
    /// Collects matching local files first, reports how many will be sent, then copies them to the
    /// device directory. A failed copy throws.
    /// </summary>
    void ExecuteAndroidSourceTransferAction(VisualGDBProjectHelpers.AndroidSourceTransferAction action)
    {
        WriteOutput(action.ToString(), OutputLineType.Info);

        if (!HostHelpers.AppServices.AppSettings.AndroidChecks.SDKValid)
        {
            WriteOutput("Android SDK path not specified. Skipping action execution!", OutputLineType.Error);
            return;
        }


        List<LocalUploadFile> outputFiles;
        CollectSourceFiles(action.LocalDirectory, action.IncludeSubdirectories, action.FileMasks, action.SelectedDirectories, out outputFiles, new SyncEventListener(m_Context, new OutputLineHandler2(WriteOutput)), null);

        WriteOutput($"Sending {outputFiles.Count} files to the Android device.", OutputLineType.Info);

        AdbCommand devbridge = new AdbCommand(AndroidSdkTools.AdbPath, null);

        if (!devbridge.CopyDirectoryToTarget(outputFiles, action.LocalDirectory, action.AndroidDirectory, action.AndroidDeviceName, new OutputLineHandler2(WriteOutput)))
        {
            throw new Exception("Failed to upload a directory to an Android device!");
        }

    }
    #endregion

    /// <summary>
    /// filemasks must not be null, since its Count is read unconditionally. Each mask is turned
    /// into a regular expression with a flag by ParseWildcardFilter, and every collected file is
    /// made relative to localPath.
    /// </summary>
    protected void CollectSourceFiles(string localPath, bool includeSubdirectories, List<string> filemasks, List<string> selectedDirectories, out List<LocalUploadFile> outputFiles, TargetController.ISyncErrorSink fetchCallback, List<System.Text.RegularExpressions.Regex> excludeSubdirectories = null)
    {
        // The local path is converted to POSIX form before any combining or collecting.
        localPath = PathUtils.FormatPosixPath(localPath);

        KeyValuePair<System.Text.RegularExpressions.Regex, bool>[] filemasksArray = new KeyValuePair<System.Text.RegularExpressions.Regex, bool>[filemasks.Count];

        for (int i = 0; i < filemasks.Count; i++)
        {
            filemasksArray[i] = ProjectContext4.ParseWildcardFilter(filemasks[i], false);
        }


        outputFiles = new List<LocalUploadFile>();

        // Selected directories are used only when subdirectories are included and at least one is
        // listed. Otherwise the whole tree, or just its top level, is collected.
        if (includeSubdirectories && selectedDirectories != null && selectedDirectories.Count > 0)
        {
            foreach (var selectedDirectory in selectedDirectories)
            {

                // Example: ["src", "inc\\*", "*"] collects src recursively, only the top level of
                // inc, and only the top level of the root.
                if (selectedDirectory.EndsWith("\\*")) //special case for content only directory uploads
                {
                    var contentOnly = selectedDirectory.Substring(0, selectedDirectory.Length - "\\*".Length);
                    TargetController.CollectFiles(System.IO.Path.Combine(localPath, contentOnly), filemasksArray, outputFiles, localPath, false, fetchCallback, excludeSubdirectories);
                }
                else if (selectedDirectory == "*")
                {
                    TargetController.CollectFiles(localPath, filemasksArray, outputFiles, localPath, false, fetchCallback, excludeSubdirectories);
                }
                else
                {
                    TargetController.CollectFiles(System.IO.Path.Combine(localPath, selectedDirectory), filemasksArray, outputFiles, localPath, includeSubdirectories, fetchCallback, excludeSubdirectories);
                }
            }
        }
        else
        {
            TargetController.CollectFiles(localPath, filemasksArray, outputFiles, localPath, includeSubdirectories, fetchCallback, excludeSubdirectories);
        }
    }

    /// <summary>
    /// Forwards sink output to the context's writer, doing nothing when the context or writer is
    /// missing.
    /// </summary>
    public void WriteLine(string text, OutputLineType type)
    {
        m_Context?.GetOutputWriter()?.WriteLine(text, type);
    }

    public void RunCommand(string lines, CommandLineAction commandLineAction)
    {
        m_Context?.GetOutputWriter()?.RunCommand(lines, commandLineAction);
    }

    /// <summary>
    /// Lets sync operations observe the same cancellation handle the runner uses, falling back to
    /// the context's signal.
    /// </summary>
    public EventWaitHandle GetCompletionHandle()
    {
        return m_AbortedEvent ?? m_Context?.CancellationSignal;
    }

    public void SetBuildMode(VirtualProjectBuildType buildType, bool sync)
    {
        m_Context?.GetOutputWriter()?.SetBuildMode(buildType, sync);
    }

    /// <summary>
    /// Receives process output and termination for one command. RunCommandLine waits on
    /// finishedEvent and then reads exitCode.
    /// </summary>
    public class CommandExecutionCallback : ControllerBase
    {
        public int exitCode;
        private bool m_DisposeOnExit;
        private OutputLineHandler2 m_Output;
        public ManualResetEvent finishedEvent = new ManualResetEvent(false);

        public CommandExecutionCallback(OutputLineHandler2 output, bool disposeOnExit)
        {
            m_Output = output;
            m_DisposeOnExit = disposeOnExit;
        }

        public void OnTextReceived(IConnection connection, ReceiveSource source, string line)
        {
            if (line == null)
                return;
            // Standard output and standard error map to the two line types RawStderr and Raw.
            m_Output?.Invoke(line, source == ReceiveSource.Stdout ? OutputLineType.RawStderr : OutputLineType.Raw);
        }

        /// <summary>
        /// The exit code is stored before finishedEvent is set, so a waiter woken by the event sees
        /// the final value. A missing code becomes -1.
        /// </summary>
        public void OnPipeClosed(IConnection connection, int? code)
        {
            if (code.HasValue)
                exitCode = code.Value;
            else
                exitCode = -1;
            finishedEvent.Set();
            // Only background commands ask for this, since no waiting caller disposes their
            // connection. Disposal runs on a new thread and its exceptions are swallowed.
            if (m_DisposeOnExit)
            {
                new Thread(() =>
                {
                    try
                    {
                        connection.Dispose();
                    }
                    catch
                    {
                    }
                }).Start();
            }
        }
    }

    /// <summary>
    /// Reports file-collection problems through the runner's output: exceptions as errors, and
    /// skipped items only in verbose mode.
    /// </summary>
    private class SyncEventListener : TargetController.ISyncErrorSink
    {
        private ProjectContext4 m_Context;
        private OutputLineHandler2 m_Output;

        public SyncEventListener(ProjectContext4 ctx, OutputLineHandler2 output)
        {
            m_Context = ctx;
            m_Output = output;
        }

        public void ReportException(Exception e)
        {
            m_Output?.Invoke(e.Message, OutputLineType.Error);
        }

        public void ReportIgnored(string message)
        {
            if (DebugOutputFlags.IsVerbose)
                m_Output?.Invoke("Skipping " + message + " due to global excluded subdirectory list", OutputLineType.Raw);
        }
    }

    /// <summary>
    /// Entry point for user-triggered named action lists, running them either on a background
    /// thread or as a tracked task with a failure count.
    /// </summary>
    public class ActionListRunner
    {
        private readonly ProjectContext4 m_Context;
        private readonly bool m_RunInBackground;

        public ActionListRunner(ProjectContext4 ctx, bool runInBackground)
        {
            m_Context = ctx;
            // Called before any list runs, so action types are available when lists are executed.
            ProjectContext4.EnsureAssembliesLoaded();
            m_RunInBackground = runInBackground;
        }

        /// <summary>
        /// Empty or null-list inputs do nothing. Background lists run on a new thread whose
        /// exceptions are only logged, and the method returns before any completion message.
        /// </summary>
        public void Run(VisualGDBProjectHelpers.NamedCustomActionList actionList)
        {
            if (actionList == null || actionList.List.Count < 1)
                return;

            if (actionList.RunInBackground)
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText("Running custom action list..."));
                        ExecuteActions(null, actionList.List);
                        HostHelpers.TryPostToDispatcher(() => HostHelpers.AppServices.ProjectRegistry.SetStatusText(null));
                    }
                    catch (Exception ex)
                    {
                        Logger.BuildMessageLog.LogException(ex, "failed to execute a background action list");
                    }
                });
                // SetApartmentState has to be called before Start to take effect.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                return;
            }

            var actionNames = actionList.List.Select(a => a.ToString());
            // Foreground lists run through ExecuteSafe with the action names shown as steps. Its
            // result is the number of failed actions, with 0 used as the fallback value.
            int failedCount = HostHelpers.AppServices.ExecuteSafe<int>(task => ExecuteActions(task, actionList.List), "Executing actions...", 0, actionNames.ToArray());

            if (m_Context.ProjectSettings2.CustomShortcuts?.ShowMessageAfterExecuting ?? false)
            {
                AdvancedMessageBox messageBox;
                if (failedCount != 0)
                    messageBox = new AdvancedMessageBox("Failed executing custom shortcut. See the Output pane for more details.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Warning, "Do not show this message again", new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)System.Windows.Forms.DialogResult.OK });
                else
                    messageBox = new AdvancedMessageBox("The custom shortcut was executed successfully. See the Output pane for more details.", "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Info, "Do not show this message again", new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)System.Windows.Forms.DialogResult.OK });

                messageBox.ShowDialog();
                // Ticking the box turns off future messages and saves the settings immediately. A
                // save failure propagates out of Run.
                if (messageBox.CheckBoxIsChecked)
                {
                    m_Context.ProjectSettings2.CustomShortcuts.ShowMessageAfterExecuting = false;
                    m_Context.ProjectSettings2.SaveOrThrow();
                }
            }
        }

        /// <summary>
        /// Unlike RunActions, a failing action does not stop the list. Each action reports success
        /// or failure to the task, and cancellations are reported but not counted. Example: three
        /// actions where the second throws an I/O error and the third is canceled give a count of 1
        /// and the failure summary.
        /// </summary>
        private int ExecuteActions(IBuildTask task, List<CustomActionBase> actions)
        {
            // A fresh runner per call writes to the custom-shortcuts pane, always logs to the
            // context, allows background commands and uses the task for cancellation and progress.
            using (var runner = new ProjectActionRunner(m_Context, ProjectSettingsKeys.CustomShortcuts, m_RunInBackground, true, true, task))
            {
                int failedCount = 0;
                foreach (CustomActionBase action in actions)
                {
                    if (action.SkipWhenRunningCommandList)
                    {
                        runner.WriteOutput(string.Format("Skipping disabled action: {0}", action), OutputLineType.Warning);
                        continue;
                    }

                    try
                    {
                        runner.RunAction(action);
                        task?.ReportTaskCompletion(true);
                    }
                    catch (Exception ex)
                    {
                        if (!(ex is OperationCanceledException))
                            failedCount++;
                        Logger.BuildMessageLog.LogException(ex, "failed to execute a custom action");
                        runner.WriteOutput(ex.Message, OutputLineType.Error);
                        task?.ReportTaskCompletion(false);
                    }
                }

                if (failedCount != 0)
                    runner.WriteOutput("Failed executing custom shortcut. See the log above for more details.", OutputLineType.Raw);
                else
                    runner.WriteOutput("The custom shortcut was executed successfully. See the log above for more details.", OutputLineType.Raw);
                return failedCount;
            }
        }
    }
}
