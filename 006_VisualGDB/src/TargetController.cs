/*
 * Wraps one command backend, local or remote, behind a single target object that runs processes,
 * moves files and synchronizes directories. Process calls first pass their environment through
 * ExpandEnvironment, which rewrites %NAME% references to suit the backend's variable style. They
 * then hand off to the backend with a listener such as CommandCapture, OutputLineSplitter or
 * AsyncProcess, which turns pipe events into lines and an exit code. Synchronous helpers block on
 * the listener's exit event and read the code it stored. Directory sync picks a path by backend
 * type: SSH-style hosts use the shared sync engine, WSL-style backends copy through mapped Windows
 * paths, and custom transports use their bulk transfer interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using BSPEngine;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.GUI.WPF;
using VisualGDBExtensibility;
using VisualGDB.Backend;

public class TargetController : IDisposable, IVisualGDBTarget
{
    /// <summary>
    /// Every process, transfer and download call goes through this backend; its concrete type also
    /// decides IsLocal and which sync path is taken.
    /// </summary>
    public readonly ICommandContext Backend;
    public readonly RemoteHostSettings RemoteSettings;
    /// <summary>
    /// This is the local file system for a local or null backend and a shell-based file system
    /// otherwise; it is fixed at construction.
    /// </summary>
    public readonly IRemoteFileOps Provider;

    public const string SyncCacheFileName = "DravidorSyncCache.dat";
    const string SyncLogFileName = "DravidorSync.log";

    public string TargetHostName { get { return this.RemoteSettings?.HostName; } }

    /// <summary>
    /// Cache of remote environment variable values keyed by name. It is filled on first lookup and
    /// never cleared, so a value changed on the target after that lookup is not seen by this
    /// controller. Access is guarded by locking the dictionary itself.
    /// </summary>
    Dictionary<string, string> envCache = new Dictionary<string, string>();
    /// <summary>
    /// Matches %NAME% where NAME is one or more letters, digits, underscores, hyphens or dots;
    /// group 1 is the bare name. A lone % or an empty %% does not match and is left in place.
    /// </summary>
    private Regex envVarNameRe = new Regex(@"\%([a-zA-Z0-9_\-\.]+)\%");

    /// <summary>
    /// Create a local target
    /// </summary>
    internal TargetController(LocalTarget inputExecutor)
    {
        // The local constructor leaves RemoteSettings null, so TargetHostName returns null for
        // such controllers.
        Backend = inputExecutor;
        this.Provider = CreateProvider(inputExecutor);
    }

    /// <summary>
    /// Create a local target
    /// </summary>
    public static TargetController Create()
    {
        return new TargetController(new LocalTarget());
    }

    public TargetController(ICommandContext inputExecutor, RemoteHostSettings inServer, bool autoConnect)
    {
        // A null backend is rejected here, so Backend is non-null for every controller built
        // through this constructor.
        Backend = inputExecutor ?? throw new ArgumentNullException("target");
        Provider = CreateProvider(inputExecutor);
        this.RemoteSettings = inServer;
    }

    private static IRemoteFileOps CreateProvider(ICommandContext source)
    {
        // A null source also maps to the local file system, so a provider exists even when no
        // backend was given.
        if (source is LocalTarget || source == null) return LocalFileSystem.Instance;
        else return new ShellFileSystem(source);
    }

    public string SettingsKey { get { return HostHelpers.AppServices.HostConnectionFactory.GetHomeDirectory(this.RemoteSettings); } }

    public bool TransferFiles(string targetDirectory, IEnumerable<LocalUploadFile> localFiles, IEnumerable<FileEntry2> generatedFiles, OutputLineHandler2 outputHandler = null, TransferProgressHandler progressHandler = null, ErrorHandler errorHandler = null)
    {
        return Backend.ExecuteTool(targetDirectory, localFiles, generatedFiles, outputHandler, progressHandler, errorHandler);
    }

    public static void ReconnectIfNeeded(ref TargetController controller)
    {
        // Only backends that expose connection info are validated; for other backends, and for a
        // null controller, the reference is left untouched.
        var hostConnection = controller?.Backend as IHostConnectionInfo;
        if (hostConnection != null && !hostConnection.Validate())
        {
            // The old controller is disposed first, and the caller's reference is then overwritten
            // through ref, so any other copy of the old reference now points at a disposed
            // backend. RemoteSettings is read after Dispose, which works because it is a plain
            // field.
            controller.Dispose();
            controller = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(controller.RemoteSettings, AccessFlags8.Read, null);
        }
    }

    public bool TryExecuteScript(string script, string arguments, string workingDirectory, out string result, OutputLineHandler2 outputHandler)
    {
        return Backend.TryResolve(script, arguments, workingDirectory, out result, outputHandler);
    }

    public IConnection StartRawProcess(ControllerBase receiver, string command, string arguments, string workingDirectory, ModifiedEnvirionment modifiedEnvironment, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Environment values are expanded for this backend before launch, as in every
        // process-starting call in this class.
        return Backend.StartProcess(receiver, command, arguments, workingDirectory, ExpandEnvironment(modifiedEnvironment), flags);
    }

    public IConnection StartProcess(ControllerBase receiver, CommandLineAction req, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        return Backend.StartProcess(receiver, req.Command, req.Arguments, req.WorkingDirectory, ExpandEnvironment(req.Environment), flags);
    }

    public ISession StartCapturedProcess(IPipeEventListener listener, string command, string arguments, string workingDirectory, ModifiedEnvirionment modifiedEnvironment, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        return Backend.LaunchCommand(listener, command, arguments, workingDirectory, ExpandEnvironment(modifiedEnvironment), flags);
    }

    public ISession StartCapturedAction(IPipeEventListener listener, CommandLineAction req, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        return Backend.LaunchCommand(listener, req.Command, req.Arguments, req.WorkingDirectory, ExpandEnvironment(req.Environment), flags);
    }

    public ITerminalSession OpenConsole(CommandLineAction req, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.EnableTerminalEmulation)
    {
        // Caption for the console; it keeps the default text when Path rejects the command string,
        // for example because it holds characters not allowed in a path.
        string provisionalProgramName = "Program Console";
        try { provisionalProgramName = Path.GetFileNameWithoutExtension(req.Command); } catch { }
        bool badServices;

        // Local consoles run through ProcessExitTracker directly; remote ones are built from a
        // captured session wrapped in ProcessOutputStream.
        if (IsLocal)
            return new ProcessExitTracker(req, provisionalProgramName, (string)null, false, out badServices, true, false);

        var res = new ProcessOutputStream() { Caption = provisionalProgramName, Action = req };
        var session = StartCapturedAction(res, req, flags);
        // The session is attached only after it starts; when the backend cannot start it, the
        // output stream is dropped and null is returned.
        if (session != null)
        {
            res.Session = session;
            return res;
        }

        return null;
    }

    public IConnection StartSessionRaw(ControllerBase receiver, string command, string arguments, string workingDirectory, ModifiedEnvirionment modifiedEnvironment, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Locally the receiver gets the raw process. Remotely, output arrives as arbitrary text
        // chunks, so OutputLineSplitter reassembles whole lines before the receiver sees them, and
        // the session is wrapped in ProcessPipe so it looks like a connection.
        if (IsLocal)
            return StartRawProcess(receiver, command, arguments, workingDirectory, modifiedEnvironment, flags);

        var splitter = new OutputLineSplitter() { Listener = receiver };
        var session = StartCapturedProcess(splitter, command, arguments, workingDirectory, modifiedEnvironment, flags);
        if (session == null)
            return null;
        return new ProcessPipe() { Pipe = session };
    }

    public IConnection StartSession(ControllerBase receiver, CommandLineAction req, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        return StartSessionRaw(receiver, req.Command, req.Arguments, req.WorkingDirectory, req.Environment, flags);
    }

    public int ExecuteCommand(string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, OutputLineHandler2 outputHandler = null, int timeoutMS = -1, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Collection is off here, so lines reach only outputHandler and are not stored. Disposing
        // the collector at the end of the using block also disposes the process it holds,
        // including on the timeout path.
        using (CommandCapture collector = new CommandCapture(false))
        {
            collector.OutputHandler = outputHandler;

            var proc = Backend.StartProcess(collector, command, arguments, workingDirectory, ExpandEnvironment(modifiedEnvironment), flags);
            // This -1, and the one returned on timeout below, cannot be told apart by callers from
            // a process that exited with -1 or closed without reporting a code.
            if (proc == null)
                return -1;

            collector.process = proc;
            // A timeoutMS of -1 waits without limit; any other value is passed to WaitOne, so 0
            // polls only once.
            if (timeoutMS == -1)
                collector.Wait();
            else if (!collector.TryWrite(timeoutMS))
                return -1;
            proc.Close();

            // Count holds the exit code stored by OnPipeClosed, or -1 when the pipe closed with no
            // code.
            return collector.Count;
        }
    }

    public int ExecuteWithOutput(string command, string arguments, StringBuilder output, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, int timeoutMS = -1, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Every line, whatever stream it came from, is appended to output in arrival order; the
        // line type is ignored.
        return ExecuteCommand(command, arguments, workingDirectory, modifiedEnvironment, (line, type) => output.AppendLine(line), timeoutMS, flags);
    }

    public bool Succeeds(string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, OutputLineHandler2 outputHandler = null, int timeoutMS = -1, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Only exit code 0 counts as success; start failures and timeouts give -1 and so count as
        // failure.
        return ExecuteCommand(command, arguments, workingDirectory, modifiedEnvironment, outputHandler, timeoutMS, flags) == 0;
    }

    public List<string> ExecuteLines(string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, int timeoutMS = -1, bool returnNullOnError = true)
    {
        // The exit code is discarded. With returnNullOnError left true, a nonzero exit yields null
        // instead of lines.
        int dummy;
        return ExecuteCapture(out dummy, command, arguments, workingDirectory, modifiedEnvironment, timeoutMS, returnNullOnError, VisualGDBExtensibility.CommandFlags.None, null);
    }

    public string ExecuteFirstLine(string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, int timeoutMS = -1, bool returnNullOnError = true)
    {
        int dummy;
        var lines = ExecuteCapture(out dummy, command, arguments, workingDirectory, modifiedEnvironment, timeoutMS, returnNullOnError, VisualGDBExtensibility.CommandFlags.None, null);

        // Null covers a failed start, a timeout, a nonzero exit when returnNullOnError is set, and
        // a command that printed nothing.
        if (lines == null || lines.Count < 1)
            return null;
        return lines[0];
    }

    public List<string> ExecuteCapture(out int exitCode, string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, int timeoutMS = -1, bool returnNullOnError = true, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None, OutputLineHandler2 outputHandler = null)
    {
        // Preset so that the early null returns for a failed start or a timeout leave exitCode at
        // -1.
        exitCode = -1;
        using (CommandCapture collector = new CommandCapture(true))
        {
            collector.OutputHandler = outputHandler;

            var proc = Backend.StartProcess(collector, command, arguments, workingDirectory, ExpandEnvironment(modifiedEnvironment), flags);
            if (proc == null)
                return null;

            collector.process = proc;
            if (timeoutMS == -1)
                collector.Wait();
            else if (!collector.TryWrite(timeoutMS))
                return null;
            proc.Close();

            exitCode = collector.Count;

            // The list holds all stdout lines first and then all stderr lines, not their
            // interleaved order. For example, stdout "a","b" and stderr "e" give ["a","b","e"].
            if (exitCode == 0 || !returnNullOnError)
            {
                List<string> result = new List<string>();
                result.AddRange(collector.Entries);
                collector.AppendErrorLines(result);
                return result;
            }

            return null;
        }
    }

    public string[] ExecuteArray(out int exitCode, string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, int timeoutMS = -1, bool returnNullOnError = true, OutputLineHandler2 outputHandler = null)
    {
        var lines = ExecuteCapture(out exitCode, command, arguments, workingDirectory, modifiedEnvironment, timeoutMS, returnNullOnError, VisualGDBExtensibility.CommandFlags.None, outputHandler);
        if (lines == null)
            return null;
        return lines.ToArray();
    }

    /// <summary>
    /// Text is encoded as ASCII, so any non-ASCII character becomes '?' on the target;
    /// UploadTempFile uses UTF-8 instead.
    /// </summary>
    public bool UploadTextFile(string targetDirectory, string fileName, string text)
    {
        return Backend.ExecuteTool(targetDirectory, null, new List<FileEntry2>() { new FileEntry2(fileName, Encoding.ASCII.GetBytes(text)) }, null, null, null);
    }

    public bool UploadText(string remotePath, string text)
    {
        return Backend.ExecuteTool(null, null, new List<FileEntry2>() { new FileEntry2(remotePath, Encoding.ASCII.GetBytes(text)) }, null, null, null);
    }

    public bool UploadPair(string remotePath, string localPath, OutputLineHandler2 outputHandler = null)
    {
        return Backend.ExecuteTool(null, new LocalUploadFile[] { new LocalUploadFile(remotePath, localPath) }, null, outputHandler, null, null);
    }

    public byte[] DownloadBytes(string remotePath)
    {
        // Backends that expose an SSH worker are read straight into memory through a stream. Any
        // other backend takes the path below through a temporary local file.
        SshConnectionWorker connection = (Backend as IHostConnectionInfo)?.HostName;
        if (connection != null)
        {
            using (SshChannelEvents stream = connection.OpenRead(remotePath))
            using (MemoryStream buffer = new MemoryStream())
            {
                StreamCopier.Copy(stream, buffer, null, -1L);
                return buffer.ToArray();
            }
        }

        // The temporary file is deleted in the finally block whether the download succeeded or
        // threw. Errors while deleting are swallowed so they cannot replace the result or the
        // original exception.
        string tempFile = HostHelpers.CreateTempFilePath();
        string error = null;
        try
        {
            if (!TryDownload(remotePath, tempFile, out error, null))
            {
                // The backend's error text is added to the message only when it is non-empty.
                if (!string.IsNullOrEmpty(error))
                    throw new Exception("Cannot download " + remotePath + ": " + error);
                throw new Exception("Cannot download " + remotePath);
            }
            return File.ReadAllBytes(tempFile);
        }
        finally
        {
            try
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
            catch { }
        }
    }

    public string DownloadText(string remotePath)
    {
        // Bytes are decoded as UTF-8, unlike the ASCII encoding UploadTextFile uses when writing.
        return Encoding.UTF8.GetString(DownloadBytes(remotePath));
    }

    /// <summary>
    /// Returns false and stores an error message in lastError if the operation fails
    /// </summary>
    public bool TryDownload(string filePath, string destPath, out string lastError, SimpleProgressHandler progressReport = null)
    {
        return Backend.TryExecute(filePath, destPath, out lastError, progressReport);
    }

    public void DownloadOrThrow(string remotePath, string localPath, SimpleProgressHandler progressReport = null)
    {
        // Turns a false result from TryDownload into an exception carrying the backend's error
        // text.
        if (!TryDownload(remotePath, localPath, out string error, progressReport))
            throw new Exception("Failed to downnload " + remotePath + ": " + error);
    }

    public string UploadTempFile(string fileName, string data, bool modify = false)
    {
        string quoted;
        try
        {
            // The backend's ToolName serves as the temporary folder, the same value TempDirectory
            // reports for a non-null backend.
            string folder = Backend.ToolName;
            if (!Backend.ExecuteTool(folder, null, new FileEntry2[] { new FileEntry2(fileName, Encoding.UTF8.GetBytes(data)) }, null, null, null))
                return null;

            // The returned path is joined with a forward slash whatever the local path convention.
            quoted = folder + "/" + fileName;
            // On remote targets the file can be made writable for all users. The path is wrapped
            // in single quotes and each embedded quote becomes '\'' so the shell reads it
            // literally; for example /tmp/a'b becomes '/tmp/a'\''b'. The chmod result is not
            // checked.
            if (modify && !IsLocal)
                Succeeds("chmod", "a+w '" + quoted.Replace("'", "'\\''") + "'", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None);
        }
        catch (Exception ex)
        {
            // Any failure, including one from the upload itself, is logged and reported as a null
            // path rather than thrown.
            Logger.TraceLog.ReportException(ex, "failed to upload " + fileName);
            return null;
        }
        return quoted;
    }

    public ILogSession OpenCommandSession(string command, string arguments, string workingDirectory = null, ModifiedEnvirionment modifiedEnvironment = null, VisualGDBExtensibility.CommandFlags flags = VisualGDBExtensibility.CommandFlags.None)
    {
        // Unlike ExecuteCommand, the collector is not disposed here: the caller owns the returned
        // session and must dispose it to release the process. On a failed start the collector is
        // dropped and null is returned.
        CommandCapture collector = new CommandCapture(true);
        var proc = Backend.StartProcess(collector, command, arguments, workingDirectory, ExpandEnvironment(modifiedEnvironment), flags);
        if (proc == null)
            return null;
        collector.process = proc;
        return collector;
    }

    public void OpenSession(string command, string arguments, ref ILogSession session)
    {
        // Replaces the caller's session through ref with a new one that has no working directory
        // or environment; the previous session is not disposed here.
        session = OpenCommandSession(command, arguments, null, null, VisualGDBExtensibility.CommandFlags.None);
    }

    public void Dispose()
    {
        // Disposing the controller disposes the backend it was given, so a backend shared with
        // another controller also becomes unusable there.
        if (Backend != null)
            Backend.Dispose();
    }

    public bool IsLocal { get { return Backend is LocalTarget; } }

    private string GetCachedEnvironmentVariable(string name)
    {
        // Local lookups read this process's environment directly and bypass the cache.
        if (IsLocal)
            return Environment.GetEnvironmentVariable(name);

        lock (envCache)
        {
            string result;

            // Only successful lookups are cached; a failed or empty echo returns null and is
            // retried on the next call.
            if (envCache.TryGetValue(name, out result))
                return result;

            // The value is read by running echo $NAME on the target, so it is whatever that shell
            // expands the variable to.
            var matches = ExecuteLines("echo", "$" + name);

            if (matches == null || matches.Count == 0)
                return null;

            // A multi-line value is rejoined with \n; echo output "a" and "b" becomes "a\nb".
            if (matches.Count == 1)
                envCache[name] = result = matches[0];
            else
                envCache[name] = result = string.Join("\n", matches.ToArray());

            return result;
        }
    }

    public string ExpandVariables(string data, ExpectedEnvironmentStyle requiredStyle)
    {
        // Data comes back unchanged when the backend expects Windows-style variables, which
        // already use %NAME%, and when it is empty or holds no '%'.
        if (requiredStyle == ExpectedEnvironmentStyle.WindowsStyleVars || string.IsNullOrEmpty(data) || data.IndexOf('%') == -1)
            return data;
        int curPos = 0;
        StringBuilder sb = new StringBuilder();

        foreach (Match m in envVarNameRe.Matches(data))
        {
            var varName = m.Groups[1].ToString();
            string toSubst;
            // For Unix-style backends the reference is rewritten rather than resolved, leaving
            // expansion to the target shell: %HOME%/bin becomes ${HOME}/bin.
            if (requiredStyle == ExpectedEnvironmentStyle.UnixStyleVars)
                toSubst = "${" + varName + "}";
            else
            {
                // For any other style the value is looked up now, locally or through the cached
                // remote echo. An unknown variable becomes an empty string, so %FOO%x becomes x
                // when FOO has no value.
                toSubst = GetCachedEnvironmentVariable(varName);

                if (toSubst == null)
                    toSubst = "";
            }

            // Copies the literal text between the previous match and this one, then the
            // substitute, and moves curPos past the whole %NAME% token. In "a%X%b" the match
            // starts at index 1 with length 3, so "a" is copied and curPos becomes 4.
            int newPos = m.Groups[0].Index;
            sb.Append(data.Substring(curPos, newPos - curPos));
            sb.Append(toSubst);
            curPos = newPos + m.Groups[0].Length;
        }

        // Appends the text after the last match; when nothing matched, this copies the whole
        // string.
        if (curPos < data.Length)
            sb.Append(data.Substring(curPos));
        return sb.ToString();
    }

    private ExpandedEnvironment ExpandEnvironment(ModifiedEnvirionment source)
    {
        // A null environment is passed on as null rather than as an empty one.
        if (source == null)
            return null;
        var result = new ExpandedEnvironment();
        // The backend's variable style decides how %NAME% references in each value are rewritten;
        // variable names are copied as they are.
        var expectedStyle = Backend.Style;
        if (source.Records != null)
            foreach (var record in source.Records)
                result.Records.Add(new ModifiedEnvirionment.Record(record.VariableName, ExpandVariables(record.Value, expectedStyle)));
        if (source.EnvironmentSetupFiles != null)
            result.EnvironmentSetupFiles = new List<string>(source.EnvironmentSetupFiles);
        return result;
    }

    public bool SubscribeOutput(string path, OutputLineHandler2 outputHandler)
    {
        try
        {
            var operation = Provider.CreateDirectory(path);
            // Stderr lines are reported as errors and lines from any other source as info.
            if (outputHandler != null)
                operation.Notified += (source, text) => outputHandler(text, source == ReceiveSource.Stderr2 ? VisualGDB.Backend.OutputLineType.Error : VisualGDB.Backend.OutputLineType.Info);
            operation.Compute();
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the output handler, is reported as a warning
            // through the same handler and turns into false.
            outputHandler?.Invoke(ex.Message, VisualGDB.Backend.OutputLineType.Warning);
            return false;
        }
    }

    public bool FileExists(string path)
    {
        return FileSystemExtensions.RunOrDefault<bool>(Provider.CheckDirectoryExists(path));
    }

    public bool PathExists(string path)
    {
        return FileSystemExtensions.RunOrDefault<bool>(Provider.CheckFileExists(path));
    }

    public bool IsDirectory(string path)
    {
        return FileSystemExtensions.TryRun(Provider.DeleteFile(path));
    }

    public bool IsFile(string path)
    {
        return FileSystemExtensions.TryRun(Provider.DeleteDirectory(path));
    }

    public bool? IsCommandAvailable(string file)
    {
        // Gives a three-way answer. It is true when which finds the command, false when which
        // itself is found but the command is not, and null when even which fails, so availability
        // cannot be judged.
        if (Succeeds("which", file, null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
            return true;
        else if (Succeeds("which", "which", null, null, null, -1, VisualGDBExtensibility.CommandFlags.None))
            return false;
        else
            return null;
    }

    /// <summary>
    /// Gathers local files under directory into result as upload pairs. The remote name of each is
    /// its path relative to baseDirectory, with forward slashes. Errors on a single file, on a
    /// directory listing or on a subdirectory listing go to errorSink, and collection continues
    /// with whatever remains.
    /// </summary>
    public static void CollectFiles(string directory, KeyValuePair<Regex, bool>[] fileRules, List<LocalUploadFile> result, string baseDirectory, bool recursive, ISyncErrorSink errorSink, List<Regex> excludedDirectories)
    {
        if (excludedDirectories != null)
        {
            // Exclusion rules test only the last path component. They apply to the starting
            // directory as well as to each subdirectory reached by recursion, and an excluded
            // directory is reported as ignored with none of its contents collected.
            string directoryName = Path.GetFileName(directory);
            foreach (Regex rule in excludedDirectories)
            {
                if (rule.IsMatch(directoryName))
                {
                    errorSink?.ReportIgnored(directory);
                    return;
                }
            }
        }

        try
        {
            // This is the base path length plus one for the separator. Base C:\src\ trims to
            // C:\src (6 chars), giving 7, so C:\src\sub\a.c becomes sub\a.c and then sub/a.c. The
            // cut assumes every collected file lies under baseDirectory.
            int prefixLength = baseDirectory.TrimEnd('\\', '/').Length + 1;
            foreach (string file in Directory.GetFiles(directory))
            {
                try
                {
                    string fileName = Path.GetFileName(file);
                    bool include = false;
                    // A null rule set takes every file, while an empty array takes none, because
                    // include starts out false.
                    if (fileRules == null)
                        include = true;
                    else
                    {
                        // Every rule is checked and the last match wins. With (*.c, true) followed
                        // by (test*, false), test.c is skipped and main.c is kept. Rules with a
                        // null pattern are ignored.
                        foreach (var rule in fileRules)
                        {
                            if (rule.Key != null && rule.Key.IsMatch(fileName))
                                include = rule.Value;
                        }
                    }

                    if (!include)
                        continue;

                    result.Add(new LocalUploadFile(file.Substring(prefixLength).Replace('\\', '/'), file));
                }
                catch (Exception ex)
                {
                    errorSink?.ReportException(ex);
                }
            }
        }
        catch (Exception ex)
        {
            errorSink?.ReportException(ex);
        }

        try
        {
            // Subdirectories are visited after this directory's files, depth first, each with the
            // same rules and base directory.
            if (recursive)
            {
                foreach (string subdirectory in Directory.GetDirectories(directory))
                    CollectFiles(subdirectory, fileRules, result, baseDirectory, recursive, errorSink, excludedDirectories);
            }
        }
        catch (Exception ex)
        {
            errorSink?.ReportException(ex);
        }
    }

    /// <summary>
    /// Several of the explicit interface members below throw where the matching public helpers
    /// would return false, null or -1.
    /// </summary>
    string IVisualGDBTarget.HostName { get { return TargetHostName; } }

    CommandOutput IVisualGDBTarget.RunCommandSynchronously(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables)
    {
        return ((IVisualGDBTarget)this).RunCommandSynchronously(new ProcessLaunchParameters(executable, arguments, workingDirectory, environmentVariables), -1);
    }

    CommandOutput IVisualGDBTarget.RunCommandSynchronously(ProcessLaunchParameters parameters, int timeoutMS)
    {
        using (CommandCapture collector = new CommandCapture(true))
        {
            // Follows the same steps as ExecuteCapture, but a failed start and a timeout are
            // thrown instead of returned, and stdout and stderr stay in separate arrays.
            var proc = Backend.StartProcess(collector, parameters.Executable, parameters.Arguments, parameters.WorkingDirectory, ExpandEnvironment(ModifiedEnvirionment.FromDictionary(parameters.EnvironmentVariables)), VisualGDBExtensibility.CommandFlags.None);
            if (proc == null)
                throw new Exception("Cannot run command: " + parameters.Executable + " " + parameters.Arguments);

            collector.process = proc;
            if (timeoutMS == -1)
                collector.Wait();
            else if (!collector.TryWrite(timeoutMS))
                throw new TimeoutException();
            proc.Close();

            // ExitCode is -1 when the pipe closed without reporting a code.
            return new CommandOutput() { ExitCode = collector.Count, Output = collector.stdout.ToArray(), ErrorOutput = collector.stderr.ToArray() };
        }
    }

    IAsyncProcess IVisualGDBTarget.CreateAsynchronousProcess(string executable, string arguments, string workingDirectory, Dictionary<string, string> environmentVariables)
    {
        return ((IVisualGDBTarget)this).CreateAsynchronousProcess(new ProcessLaunchParameters(executable, arguments, workingDirectory, environmentVariables));
    }

    IAsyncProcess IVisualGDBTarget.CreateAsynchronousProcess(ProcessLaunchParameters parameters)
    {
        // The process is only prepared here; nothing runs until the caller invokes Start on the
        // returned object.
        return new AsyncProcess(this, parameters);
    }

    void IVisualGDBTarget.DownloadDirectoryWithGUI(string dirRemote, string dirLocal, string title, string extraParameters)
    {
        // In both directions Target holds the local directory and Destination the remote one,
        // while Source picks the flow. Overwrite is forced to Always, so no local cache sink is
        // created for this request.
        var req = new DeploymentPlan()
        {
            Source = SyncDirection.Download,
            Destination = dirRemote,
            Target = dirLocal,
            OverwriteTrigger = QuickSyncOverwriteTrigger.Always,
        };
        // The extra parameters string is passed as the item name for this single request.
        this.RunSync(new DeploymentPlan[] { req }, new string[] { extraParameters }, title, null, false);
    }

    void IVisualGDBTarget.UploadDirectoryWithGUI(string dirLocal, string dirRemote, string title, string extraParameters)
    {
        var req = new DeploymentPlan()
        {
            Source = SyncDirection.Upload,
            Destination = dirRemote,
            Target = dirLocal,
            OverwriteTrigger = QuickSyncOverwriteTrigger.Always,
        };
        this.RunSync(new DeploymentPlan[] { req }, new string[] { extraParameters }, title, null, false);
    }

    void IVisualGDBTarget.DownloadFile(string remotePath, string localPath)
    {
        string err;
        // A failure surfaces as an exception that includes the backend's error text.
        if (!this.TryDownload(remotePath, localPath, out err, null))
            throw new Exception("Cannot download " + remotePath + ": " + err);
    }

    void IVisualGDBTarget.UploadFile(string localPath, string remotePath)
    {
        if (!this.TransferFiles(null, new LocalUploadFile[] { new LocalUploadFile(remotePath, localPath) }, null, null, null, null))
            throw new Exception("Cannot upload " + localPath);
    }

    public byte[] ReadBytes(string src, int maxSize)
    {
        return Backend.ExportBytes(src, maxSize);
    }

    public override string ToString()
    {
        if (RemoteHostSettings.IsValid(RemoteSettings))
            return "Target controller for " + RemoteSettings.ToString();
        return "Local target controller";
    }

    /// <summary>
    /// Falls back to the local temp folder when there is no backend, which only the internal
    /// constructor can produce.
    /// </summary>
    public string TempDirectory { get { if (Backend == null) return Path.GetTempPath(); return Backend.ToolName; } }

    /// <summary>
    /// Runs one sync request on whichever of three backend kinds this controller wraps and throws
    /// for any other kind. Only the SSH-style path returns a real SourceLocation; the other two
    /// return the default value.
    /// </summary>
    public SourceLocation SyncDirectory(DeploymentPlan request, IBuildLogHost callback, IFileSink cache = null, IBuildGraphService graph = null)
    {
        // Target is the local side and is made absolute first, so relative paths resolve against
        // the current directory and the log and copy paths all use the same form. This changes the
        // caller's request object.
        request.Target = Path.GetFullPath(request.Target);
        if (Backend is IHostConnectionInfo target)
        {
            StreamWriter writer = null;
            var metadata = new SyncMetadataHandler(target, graph);
            bool log = HostHelpers.AppServices.AppSettings.Common.SSH.LogDravidorSyncTransfers;
            // When transfer logging is on, the local directory is created up front so the log file
            // can be written inside it. The metadata handler records that directory, and its
            // CanResolve then matches the log file there.
            if (log)
            {
                Directory.CreateDirectory(request.Target);
                writer = File.CreateText(Path.Combine(request.Target, SyncLogFileName));
                metadata.LoadMetadata(request.Target);
            }

            // using accepts a null writer, so one block serves both the logging and non-logging
            // cases; the log is closed when the sync returns or throws.
            using (writer)
            {
                var settings = target.HostSettings;
                // Per-host settings can switch off the sync agent and supply a timestamp delta.
                // Like Target above, these are written into the caller's request object.
                if (settings.DisableDravidorSync)
                    request.Options |= OverwriteMode.DisableSyncAgent;

                request.Timeout = new IndexedFlag()
                {
                    IsEnabled = settings.DisableTarTimestamps,
                    Index = settings.TimestampDelta,
                };

                var session = target.HostName;
                var qt = HostHelpers.AppServices.HostConnectionFactory.SyncEngine;
                // Console logging is a setting on the shared engine, so each call sets it to match
                // its own logging choice.
                qt.Native.EnableConsoleLogging = log;
                return qt.SyncCachedFolder(session, request, callback, cache, metadata, writer);
            }
        }

        var lxss = Backend as LxssTargetBackend;
        if (lxss != null)
        {
            // The direction decides the copy. Uploads copy from the local Target to the Windows
            // form of the Linux Destination path, and downloads copy the other way. A path that
            // cannot be mapped comes back null and fails the request.
            string srcBase = request.Source == SyncDirection.Upload ? request.Target : lxss.Instance.WSLPathToWindows(request.Destination);
            if (srcBase == null) throw new Exception("Invalid LXSS path: " + request.Destination);
            string dstBase = request.Source == SyncDirection.Download ? request.Target : lxss.Instance.WSLPathToWindows(request.Destination);
            if (dstBase == null) throw new Exception("Invalid LXSS path: " + request.Destination);
            // The destination root is created before copying so the copy always has a folder to
            // write into.
            Directory.CreateDirectory(dstBase);
            FileHelper.CopyDirectory(srcBase, dstBase, null);
            return default(SourceLocation);
        }

        var customExecutor = Backend as CustomRemoteTargetWrapper;
        if (customExecutor != null)
        {
            // Custom transports must offer bulk transfer; one that does not makes the request
            // throw rather than fall through.
            var bulkTargetProvider = customExecutor.GetBulkTransferTarget() ?? throw new Exception("Custom target transport does not implement IBulkTransferTarget");
            bulkTargetProvider.TransferDirectory(new TransferRemoteDirectoryRequest()
            {
                Upload = request.Source == SyncDirection.Upload,
                LocalDirectory = request.Target,
                RemoteDirectory = request.Destination,
            }, null);
            return default(SourceLocation);
        }

        throw new Exception("This target type does not support running QuickSync requests");
    }

    public RemoteFileSet QueryDirectory(string targetPath, IBuildLogHost callback = null, OverwriteMode options = OverwriteMode.None, PathMask[] masks = null)
    {
        var qt = HostHelpers.AppServices.HostConnectionFactory.SyncEngine;
        // A local target passes no session to the engine and lists the path as given. WSL-style
        // backends list the mapped Windows path, and SSH-style hosts list through their
        // connection.
        if (Backend is LocalTarget)
        {
            return qt.ListRemoteFolders(null, targetPath, callback, options, masks);
        }

        var winTarget = Backend as LxssTargetBackend;
        if (winTarget != null)
        {
            string winPath = winTarget.Instance.WSLPathToWindows(targetPath) ?? throw new Exception("Invalid LXSS path: " + targetPath);
            return qt.ListRemoteFolders(null, winPath, callback, options, masks);
        }

        var sshTarget = Backend as IHostConnectionInfo;
        if (sshTarget != null)
        {
            return qt.ListRemoteFolders(sshTarget.HostName, targetPath, callback, options, masks);
        }

        throw new Exception("This target type does not support running QuickSync-based directory queries");
    }

    public SourceLocation SyncDirectoryWithReporter(DeploymentPlan req, IBuildTask output = null, IFileSink cache = null, IBuildGraphService graph = null)
    {
        // Wraps the task output in a progress reporter that keeps no warning list.
        return SyncDirectory(req, new SyncProgressReporter(output, null), cache, graph);
    }

    internal SourceLocation SyncDirectories(DeploymentPlan[] requests, string[] itemNames, string title, ITransferOptionsSource options, bool showProgressMessageBoxOnSuccess = false)
    {
        return RunSync(requests, itemNames, title, new ITransferOptionsSource[] { options }, showProgressMessageBoxOnSuccess);
    }

    internal SourceLocation RunSync(DeploymentPlan[] requests, string[] itemNames, string title, ITransferOptionsSource[] extraOptions = null, bool showProgressMessageBoxOnSuccess = false)
    {
        List<string> strongWarnings = new List<string>();
        // The callback runs once and handles all requests in order, appending each result.
        // strongWarnings is shared, so warnings from every request reach the final dialog.
        IOperationCallback<SourceLocation> transfer = delegate (IBuildTask output)
        {
            SourceLocation result = default(SourceLocation);
            for (int i = 0; i < requests.Length; i++)
            {
                ITransferOptionsSource actualOptions = null;
                var req = requests[i];
                // A single option source applies to every request. With several, request i takes
                // entry i, and requests past the end of the array get none.
                if (extraOptions != null)
                {
                    if (extraOptions.Length == 1)
                        actualOptions = extraOptions[0];
                    else if (i < extraOptions.Length)
                        actualOptions = extraOptions[i];
                }

                // A cache sink, when there is one, lives only for its own request and is disposed
                // before the next request starts.
                using (var cache = GetCacheSink(actualOptions, req, ITransferOptionsSource.TransferAction.None))
                {
                    result = SourceLocation.Append(result, SyncDirectory(req, new SyncProgressReporter(output, strongWarnings), cache, null));
                }

                // Marks the current item as completed before the next request begins.
                output.ReportTaskCompletion(true);
            }

            return result;
        };

        // Item names must pair one to one with requests; otherwise they are replaced by each
        // request's Destination.
        if (itemNames == null || itemNames.Length != requests.Length)
            itemNames = DataExtensions.ArraySelect(requests, r => r.Destination);

        var finalResult = HostHelpers.AppServices.Execute(transfer, title, null, itemNames);
        // The summary dialog appears only when asked for. Warning text is offered through a detail
        // link only when some warnings were collected.
        if (showProgressMessageBoxOnSuccess)
        {
            var alert = new AdvancedMessageBox("Synchronization complete. " + finalResult.Summarize(), "VisualKernel", AdvancedMessageBox.MessageBoxImageType.Info, null, new AdvancedMessageBox.ButtonDescription[] { (AdvancedMessageBox.ButtonDescription)DialogResult.OK });
            if (strongWarnings.Count > 0)
                alert.SetDetailProvider(string.Format("View {0} warnings", strongWarnings.Count), () => string.Join("\n", strongWarnings.ToArray()));
            alert.ShowDialog();
        }
        // Written after any dialog has been dismissed, since ShowDialog blocks until then.
        Logger.Default.WriteLine(string.Format("Synchronized {0} folders. ", requests.Length) + finalResult.ToString());
        return finalResult;
    }

    /// <summary>
    /// Caching applies only to uploads whose overwrite trigger is the local cache, and only when an
    /// options source exists. Otherwise the result is null, which the callers' using blocks accept.
    /// </summary>
    static IFileSink GetCacheSink(ITransferOptionsSource extra, DeploymentPlan req, ITransferOptionsSource.TransferAction action)
    {
        if (req.Source == SyncDirection.Upload && req.OverwriteTrigger == QuickSyncOverwriteTrigger.LocalCache)
            return extra?.CreateSink(req.Target, req.Destination, action);
        return null;
    }

    internal ItemLocation2 SyncWithReport(DeploymentPlan[] requests, IBuildOutputSink output, ITransferOptionsSource options, ITransferOptionsSource.TransferAction action = ITransferOptionsSource.TransferAction.None, Action<ProgressInfo> progressCallback = null)
    {
        SourceLocation result = default(SourceLocation);
        // One tracker spans all requests, so its warning count and clock-skew flag add up over the
        // whole batch. A signaled completion handle on the output also cancels the sync partway
        // through.
        var tracker = new SyncWarningTracker(output, progressCallback);
        foreach (var req in DataExtensions.EnsureNotNull(requests))
        {
            using (var cache = GetCacheSink(options, req, action))
            {
                result = SourceLocation.Append(result, SyncDirectory(req, tracker, cache, null));
            }
        }

        // Clock-skew warnings are left out of the warning count, so they are summarized here as
        // one hint. The host's current offset is added when the backend exposes connection
        // settings.
        if (tracker.ClockSkewDetected)
        {
            output?.WriteLine("The target's clock might be out-of-sync with this computer's clock. Use the Tools->VisualKernel->SSH Host Manager->Host-wide Settings to configure the timestamp offset.", VisualGDB.Backend.OutputLineType.Warning);

            var host = Backend as IHostConnectionInfo;
            if (host != null)
            {
                var settings = host.HostSettings;
                output?.WriteLine(string.Format("Current timestamp offset for {0} is {1} (generation={2}).", host.SshSettings.HostName, settings.TimestampDelta, settings.SettingsGeneration), VisualGDB.Backend.OutputLineType.Warning);
            }
        }

        return new ItemLocation2(result, tracker.WarningCount);
    }

    /// <summary>
    /// Checks existence first so a missing file yields null instead of a download attempt.
    /// </summary>
    public string ReadTextIfExists(string path)
    {
        if (!PathExists(path))
            return null;
        return DownloadText(path);
    }

    /// <summary>
    /// Turns chunked process output into whole lines for a ControllerBase receiver. Each stream
    /// keeps its own pending buffer, so partial lines from stdout and stderr never mix.
    /// </summary>
    private class OutputLineSplitter : IPipeEventListener
    {
        public ControllerBase Listener;
        private ProcessPipe pipe;
        /// <summary>
        /// Holds the unfinished tail of each stream: index 0 for stdout and index 1 for every other
        /// source.
        /// </summary>
        private string[] buffers = new string[] { "", "" };

        public void PipeCreated(ISession session)
        {
            // The pipe wrapper is created once when the session starts, so every line and the
            // close event are reported against the same connection object.
            pipe = new ProcessPipe() { Pipe = session };
        }

        public void TextReceived(string text, ReceiveSource source)
        {
            int index = source == ReceiveSource.Stdout ? 0 : 1;
            buffers[index] += text;
            int start = 0;
            // Each complete line is cut at \n with a trailing \r removed, so \r\n and \n endings
            // give the same text. A buffer "ab\r\ncd" yields "ab" and keeps "cd" until its newline
            // arrives.
            int end = buffers[index].IndexOf('\n');
            while (end != -1)
            {
                string line = buffers[index].Substring(start, end - start).TrimEnd('\r');
                Listener.OnTextReceived(pipe, source, line);
                start = end + 1;
                end = buffers[index].IndexOf('\n', end + 1);
            }

            // When the text ended exactly on a newline nothing is pending and the buffer is reset;
            // otherwise only the text after the last newline is kept.
            if (start >= buffers[index].Length)
            {
                buffers[index] = "";
                return;
            }
            buffers[index] = buffers[index].Substring(start);
        }

        public void PipeClosed(int? exitCode)
        {
            // Text still in a buffer without a final newline is not delivered when the pipe
            // closes.
            Listener.OnPipeClosed(pipe, exitCode);
        }
    }

    /// <summary>
    /// Presents a captured session as a connection for callers that expect IConnection.
    /// </summary>
    private class ProcessPipe : IConnection, IDisposable
    {
        public ISession Pipe;

        public bool TryOpen()
        {
            return Pipe.TryConnect();
        }

        public void Send(string text)
        {
            // A newline is always appended, so callers pass a line without its terminator.
            Pipe.Configure(text + "\n");
        }

        public void Dispose()
        {
            Pipe.Dispose();
        }

        public bool IsOpen { get { return Pipe.IsConnected; } }

        /// <summary>
        /// Close does nothing; the session is released only through Dispose.
        /// </summary>
        public void Close()
        {
        }
    }

    /// <summary>
    /// Listener used by the synchronous helpers. It forwards each line to an optional handler and
    /// can store stdout and stderr lines. When the pipe closes it signals exitEvent, so a waiting
    /// thread can read the exit code from Count.
    /// </summary>
    public class CommandCapture : ILogSession, IDisposable, ControllerBase
    {
        public OutputLineHandler2 OutputHandler;
        public IConnection process;
        private bool collectOutput;
        /// <summary>
        /// The event resets manually, so once the pipe closes every later wait returns at once.
        /// </summary>
        public readonly EventWaitHandle exitEvent = new ManualResetEvent(false);
        public List<string> stdout = new List<string>();
        public List<string> stderr = new List<string>();

        public CommandCapture(bool collectOutput = true)
        {
            this.collectOutput = collectOutput;
        }

        /// <summary>
        /// Holds the exit code, or -1 when the pipe closed without one; it stays 0 until
        /// OnPipeClosed runs.
        /// </summary>
        public int Count { get; set; }

        public void OnTextReceived(IConnection pipe, ReceiveSource source, string line)
        {
            if (line == null)
                return;
            try
            {
                // Handler exceptions are swallowed so a failing handler cannot stop lines from
                // being stored.
                OutputHandler?.Invoke(line, VisualGDB.Backend.OutputLineType.Raw);
            }
            catch { }

            if (collectOutput)
            {
                // Only Stderr2 lines count as errors; lines from any other source are stored as
                // stdout.
                if (source == ReceiveSource.Stderr2)
                {
                    stderr.Add(line);
                    return;
                }
                stdout.Add(line);
            }
        }

        public void OnPipeClosed(IConnection pipe, int? exitCode)
        {
            if (exitCode.HasValue)
                Count = exitCode.Value;
            else
                Count = -1;
            // The exit code is stored before the event is set, so a thread released by Wait or
            // TryWrite sees the final value.
            exitEvent.Set();
        }

        /// <summary>
        /// Waits up to timeoutMS for the pipe to close and reports whether it did.
        /// </summary>
        public bool TryWrite(int timeoutMS)
        {
            return exitEvent.WaitOne(timeoutMS, false);
        }

        public bool Wait()
        {
            return exitEvent.WaitOne();
        }

        public List<string> Entries { get { return stdout; } }

        /// <summary>
        /// Joins all stderr lines with \n, or gives an empty string when there were none.
        /// </summary>
        public string FilePath { get { return string.Join("\n", stderr.ToArray()); } }

        public void Dispose()
        {
            // Disposal releases the process and clears the field, so a second Dispose does nothing
            // and a later Append sends nothing.
            if (process != null)
            {
                process.Dispose();
                process = null;
            }
        }

        internal void AppendErrorLines(List<string> result)
        {
            result.AddRange(stderr);
        }

        /// <summary>
        /// Sends text to the running process as one line; it is ignored once the process has been
        /// released.
        /// </summary>
        public void Append(string text)
        {
            if (process != null)
                process.Send(text);
        }
    }

    private class ExcludePatternFilter
    {
        Regex[] filters;
        public ExcludePatternFilter(string[] sources)
        {
            filters = sources.Select(s => GlobPattern.ToGlobRegex(s, true)).ToArray();
        }

        /// <summary>
        /// A file is rejected when any glob matches its file name alone. If matching throws, the
        /// file is treated as included.
        /// </summary>
        public bool IsIncluded(string fileName)
        {
            try
            {
                string tail = Path.GetFileName(fileName);
                foreach (var f in filters)
                    if (f.IsMatch(tail))
                        return false;
            }
            catch { }

            return true;
        }
    }

    /// <summary>
    /// Wraps one backend process that the caller starts later, feeds input and waits on or reacts
    /// to. Start must come before SendLine, SendBreak or Kill, each of which throws otherwise.
    /// </summary>
    class AsyncProcess : ControllerBase, IAsyncProcess, IDisposable
    {
        TargetController Parent;
        ProcessLaunchParameters Parameters;
        IConnection Process;
        bool isExited;
        bool isDisposed;
        ManualResetEvent exitHandle = new ManualResetEvent(false);
        int exitCode = -1;

        public AsyncProcess(TargetController parent, ProcessLaunchParameters parameters)
        {
            this.Parent = parent;
            this.Parameters = parameters;
        }

        public void OnTextReceived(IConnection pipe, ReceiveSource stream, string line)
        {
            // Stderr2 lines are raised as error output and every other source as standard output.
            LineOutput?.Invoke(this, (stream != ReceiveSource.Stderr2 ? StandardStreamType.StdOut : StandardStreamType.StdError), line);
        }

        public void OnPipeClosed(IConnection pipe, int? exitCode)
        {
            // Exit handlers run before the wait handle is set and before ExitCode is assigned, so
            // inside a handler ExitCode still holds its earlier value; the code is available from
            // the argument.
            if (ProcessExited != null)
                ProcessExited(this, exitCode);
            exitHandle.Set();
            isExited = true;
            if (exitCode != null)
                this.exitCode = exitCode.Value;
            else
                this.exitCode = -1;
        }

        public void Start()
        {
            if (Process != null)
                throw new Exception("The process has already been started");

            // Uses the parent's backend and environment expansion, so the process runs on the same
            // target as every other call on that controller.
            this.Process = Parent.Backend.StartProcess(this, Parameters.Executable, Parameters.Arguments, Parameters.WorkingDirectory, Parent.ExpandEnvironment(ModifiedEnvirionment.FromDictionary(Parameters.EnvironmentVariables)), VisualGDBExtensibility.CommandFlags.None);

            if (Process == null)
                throw new Exception("Failed to start " + Parameters.Executable + " " + Parameters.Arguments);
        }

        public void SendBreak()
        {
            if (Process == null)
                throw new Exception("Asynchronous process has not been started");
            if (isDisposed)
                throw new Exception("The process has been killed/disposed");
            Process.TryOpen();
        }

        public void SendLine(string line)
        {
            if (Process == null)
                throw new Exception("Asynchronous process has not been started");
            if (isDisposed)
                throw new Exception("The process has been killed/disposed");
            Process.Send(line);
        }

        public void Kill()
        {
            if (Process == null)
                throw new Exception("Asynchronous process has not been started");

            if (isDisposed)
                throw new Exception("The process has been killed/disposed");

            // Kill is Dispose after the checks. A killed process reports HasExited as true and
            // releases WaitForExit, while ExitCode keeps -1 unless the pipe reported a code.
            Dispose();
        }

        public event LineReceivedHandler LineOutput;

        /// <summary>
        /// The interface event is routed to LineOutput, so subscribing through either name
        /// registers the same handler.
        /// </summary>
        event LineReceivedHandler IAsyncProcess.LineReceived
        {
            add { LineOutput += value; }
            remove { LineOutput -= value; }
        }

        public event ProcessExitedHandler ProcessExited;

        public void Dispose()
        {
            // The body runs once. It marks the process exited and signals the handle so pending
            // WaitForExit calls return.
            if (!isDisposed)
            {
                Process.Dispose();
                isDisposed = true;
                isExited = true;
                exitHandle.Set();
            }
        }

        public bool HasExited { get { return isExited; } }

        public bool WaitForExit(int milliseconds = -1)
        {
            // A value of -1 waits without limit; any other value returns false if the process has
            // not exited in time.
            if (milliseconds == -1)
                return exitHandle.WaitOne();
            return exitHandle.WaitOne(milliseconds, false);
        }

        public int ExitCode { get { return exitCode; } }
    }

    /// <summary>
    /// Supplies host lookups to the sync engine and lets it identify the sync log file inside the
    /// directory being logged.
    /// </summary>
    private class SyncMetadataHandler : IExpressionResolver
    {
        private InstallPath logDirectory;
        private IHostConnectionInfo host;
        private readonly IBuildGraphService resolver;

        public SyncMetadataHandler(IHostConnectionInfo host, IBuildGraphService resolver)
        {
            this.host = host;
            this.resolver = resolver;
        }

        public IBuildGraphService Resolver { get { return resolver; } }

        public IDescribable ResolveExpression(string name)
        {
            return host.GetHost(name);
        }

        public bool TryResolve(InstallPath path, string name)
        {
            // Nothing is ever resolved here; the result is always false.
            return false;
        }

        public bool CanResolve(InstallPath path, string name)
        {
            // Matches only the log file name in the recorded directory, comparing the directory
            // case-insensitively; the result is false while the recorded DirectoryPath is null.
            return logDirectory.DirectoryPath != null && name == SyncLogFileName && StringComparer.InvariantCultureIgnoreCase.Compare(path.DirectoryPath, logDirectory.DirectoryPath) == 0;
        }

        internal void LoadMetadata(string directory)
        {
            logDirectory = InstallPath.FromPath(directory);
        }
    }

    /// <summary>
    /// Gives the permission bits used by the sync reporters below, chosen by file extension.
    /// </summary>
    public class FileModeResolver : IFileModeManager
    {
        /// <summary>
        /// The extension list comes from settings, split on ';', and is read once when the resolver
        /// is created; a null setting passes null to ExtensionSet.
        /// </summary>
        private TarHeaderWriter.ExtensionSet executableExtensions = new TarHeaderWriter.ExtensionSet(HostHelpers.AppServices.AppSettings.Common.SSH.ExecutableExtensions?.Split(';'));

        public int GetFileMode(InstallPath path)
        {
            // Extensions are compared without the leading dot. A listed one gets octal 755 (493,
            // rwxr-xr-x) and any other gets 644 (420, rw-r--r--).
            if (executableExtensions.Contains(PathHelper.GetExtension(path.FullPath).TrimStart('.')))
                return Convert.ToInt32("755", 8);
            return Convert.ToInt32("644", 8);
        }
    }

    /// <summary>
    /// Progress sink for interactive syncs. It forwards progress and warnings to the task log and,
    /// when given, to the shared list that RunSync shows at the end.
    /// </summary>
    class SyncProgressReporter : IBuildLogHost
    {
        private IBuildTask m_InnerLogger;
        private List<string> strongWarnings;

        public IFileModeManager FileModeManager { get { return m_FileModeManager; } }
        readonly IFileModeManager m_FileModeManager = new FileModeResolver();

        public SyncProgressReporter(IBuildTask innerLogger, List<string> strongWarnings = null)
        {
            this.m_InnerLogger = innerLogger;
            this.strongWarnings = strongWarnings;
        }

        public void LogInternalEvent(InternalEvent item)
        {
            Logger.LogInternalEvent(item);
        }

        public void OnProgressUpdated(ProgressInfo progress)
        {
            // A negative fraction marks progress without a known total, so only the message is
            // shown.
            if (progress.Fraction < 0d)
            {
                m_InnerLogger?.ReportTaskProgress(progress.Message);
                return;
            }
            m_InnerLogger?.ReportTaskProgress(progress.Completed, progress.Total, progress.Message);
        }

        public void OnWarning(SyncError warning)
        {
            m_InnerLogger?.AppendLogLine(warning.ToString());
            // Warnings reach both the task log and the strong-warning list when one was supplied.
            this.strongWarnings?.Add(warning.ToString());
        }
    }

    /// <summary>
    /// Progress sink for report-style syncs. It counts warnings, detects clock-skew messages and
    /// lets the output's completion handle cancel the transfer.
    /// </summary>
    class SyncWarningTracker : IBuildLogHost
    {
        private IBuildOutputSink output;
        private readonly EventWaitHandle manualCancelEvent;
        private readonly Action<ProgressInfo> progressCallback;

        public IFileModeManager FileModeManager { get { return m_FileModeManager; } }
        readonly IFileModeManager m_FileModeManager = new FileModeResolver();

        public int WarningCount { get; private set; }
        public bool ClockSkewDetected { get; private set; }

        public SyncWarningTracker(IBuildOutputSink output, Action<ProgressInfo> progressCallback)
        {
            this.output = output;
            // A null output gives no cancel handle, so such a sync cannot be cancelled this way.
            this.manualCancelEvent = this.output?.GetCompletionHandle();
            this.progressCallback = progressCallback;
        }

        public void LogInternalEvent(InternalEvent item)
        {
            Logger.LogInternalEvent(item);
        }

        public void OnProgressUpdated(ProgressInfo progress)
        {
            // Cancellation is polled on every progress update with a zero wait; throwing here
            // aborts the sync from inside the engine's callback.
            if (manualCancelEvent?.WaitOne(0) ?? false)
                throw new OperationCanceledException();

            progressCallback?.Invoke(progress);
        }

        public void OnWarning(SyncError warning)
        {
            bool isClockWarning = false;
            // A stderr warning whose Path text contains both "stamp" and "in the future" is taken
            // as timestamp skew on the target. It sets ClockSkewDetected and is left out of
            // WarningCount, though it is still printed.
            if (warning.Warning.WarningType == QuickSyncWarningType.StderrLine && warning.Warning.Path != null && warning.Warning.Path.Contains("stamp") && warning.Warning.Path.Contains("in the future"))
            {
                ClockSkewDetected = true;
                isClockWarning = true;
            }

            if (!isClockWarning)
                WarningCount++;

            output?.WriteLine(warning.Warning.ToString(), VisualGDB.Backend.OutputLineType.Warning);
        }
    }

    /// <summary>
    /// Receives problems met by CollectFiles: exceptions while listing or adding files, and
    /// directories skipped by an exclusion rule.
    /// </summary>
    public interface ISyncErrorSink
    {
        void ReportException(Exception ex);
        void ReportIgnored(string path);
    }
}
