/*
 * Provides static helpers shared across the host: waiting and progress display, UI-thread
 * dispatching, background threads, settings and registry paths, temp files, web proxies and a
 * cached loader for test frameworks. Most helpers read DefaultContext at call time to decide
 * whether to show UI, print to the console or post work to its UI dispatcher. The BSP manager is
 * built lazily on a dedicated STA thread under lockBSPManager, and InitializeStatics discards it
 * so that the next read rebuilds it. HostContext and its nested ProgressReporter write log and
 * progress lines to the console and pass finished lines to subscribers of OutputReceived.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Threading;
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.TestEngine;

public static class HostHelpers
{
    public const string ReturnedValueLabel = "[returned value]";

    /// <summary>
    /// Filled on the first read of LocalDataDirectory and reused after that.
    /// </summary>
    private static string cachedAppDataPath;
    private static string cachedAppDataPathWithoutNormalization;
    /// <summary>
    /// Created lazily by BspManager or by the thread that StartBspThread starts, and cleared by
    /// InitializeStatics. BspManager reads it without the lock on its fast path.
    /// </summary>
    private static BspPriorityComparer m_Manager;
    /// <summary>
    /// Thread that builds m_Manager. BspManager and InitializeStatics join it before the manager is
    /// used or discarded.
    /// </summary>
    private static Thread m_ManagerThread;
    /// <summary>
    /// Root directory that the entries in m_CachedTestFrameworks came from. When the root changes,
    /// the cache is emptied.
    /// </summary>
    private static string m_CachedTestFrameworkRootDir;
    internal static bool IsDiagnosticsEnabled;

    /// <summary>
    /// In unattended mode this prints the context text, or a default line, and then polls IsDone
    /// every ConditionCheckInterval with no time limit. Otherwise it asks the host's active
    /// toolchain to show indefinite progress. It falls back to ServerWaitDialog when there is no
    /// host, no toolchain, or the toolchain does not return true.
    /// </summary>
    public static void WaitForCondition(ConditionWaitContext context)
    {
        if (DefaultContext.IsUnattended)
        {
            Console.WriteLine(context.Text ?? "Waiting for background operation...");

            while (!context.IsDone)
                Thread.Sleep(context.ConditionCheckInterval);
            return;
        }

        IGdbSessionHost host = DefaultContext.CreateContext();
        // With no toolchain, the null-conditional call gives null, which is not true, so the
        // fallback dialog runs.
        if (host == null || host.ActiveToolchain?.RunIndefiniteProgressOp(context) != true)
            ServerWaitDialog.Run(context.TimeLimit, context.IsCompleted, context.Text);
    }
    /// <summary>
    /// Uses the same fallback order as WaitForCondition, but the fallback is RunWithProgress, which
    /// receives the cancel flag and the cancel handler.
    /// </summary>
    public static void ShowOperationProgress(OperationWaitContext context)
    {
        IGdbSessionHost host = DefaultContext.CreateContext();
        if (host == null || host.ActiveToolchain?.RunIndefiniteProgressOp(context) != true)
            RunWithProgress(context.Operation, context.Title, context.Text, context.IsCancellable, context.CancelHandler);
    }
    /// <summary>
    ///  Converts a path relative to the directory of this assembly to an absolute path.
    /// </summary>
    /// <param name="path">Relative path</param>
    /// <returns>Absolute path</returns>
    public static string GetAssemblyRelativePath(string path)
    {
        // Directory of the assembly that contains HostHelpers. This need not be the directory of
        // the process executable.
        string toolsDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        return PathUtils.Normalize(Path.Combine(toolsDir, path));
    }
    /// <summary>
    /// Throws when DefaultContext has no Session. A HostContext built with a null session, such as
    /// the initial DefaultContext, has none.
    /// </summary>
    public static Type[] HostTypes
    {
        get
        {
            var host = DefaultContext.Session;
            if (host == null)
                throw new Exception("VisualKernel host has not been initialized properly");

            return host.SupportedTypes;
        }
    }

    /// <summary>
    /// Returns as soon as BackgroundWorkQueue takes the job. The exception handler and the state
    /// object are passed along unchanged.
    /// </summary>
    public static void RunWithErrorHandler(Action job, Action<Exception> exceptionHandler = null, object state = null)
    {
        BackgroundWorkQueue.Enqueue(job, exceptionHandler, state);
    }
    /// <summary>
    /// Runs backgroundOp on a new thread and posts completer with its result to dispatcher. An
    /// exception from either step reaches exceptionHandler on the dispatcher thread; the default
    /// handler is MessageDialogs.HandleException. finallyBlock is posted after the success or
    /// failure post at the same priority, so it runs after that post, and its own exceptions are
    /// only logged.
    /// </summary>
    public static Thread RunBackgroundOpWithInvokedCompleter<_Ty>(Dispatcher dispatcher, Func<_Ty> backgroundOp, Action<_Ty> completer, Action<Exception> exceptionHandler = null, Action finallyBlock = null)
    {
        if (exceptionHandler == null)
            exceptionHandler = MessageDialogs.HandleException;

        Thread result = new Thread(() =>
        {
            try
            {
                _Ty value = backgroundOp();
                dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        if (completer != null)
                            completer(value);
                    }
                    catch (Exception ex)
                    { exceptionHandler(ex); }
                }));
            }
            catch (Exception ex2)
            {
                // ex2 is captured by the posted lambda, so the handler still sees this exception
                // after the worker thread has ended.
                dispatcher.BeginInvoke(new Action(() => exceptionHandler(ex2)));
            }
            finally
            {
                if (finallyBlock != null)
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        { finallyBlock(); }
                        catch (Exception ex3)
                        { Logger.Logger6.LogException(ex3, "exception in background task finalizer"); }
                    }));
            }
        });
        // The thread is not marked as a background thread, so it keeps the process alive until
        // backgroundOp returns. The thread is returned so callers can join it.
        result.Start();
        return result;
    }

    /// <summary>
    /// Computed once and cached. The fixed subfolder is appended to the normalized local
    /// application data folder.
    /// </summary>
    public static string LocalDataDirectory
    {
        get
        {
            if (cachedAppDataPath == null)
                cachedAppDataPath = PathUtils.NormalizeFolder(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) + @"\VisualGDB\VisualKernel";

            return cachedAppDataPath;
        }
    }
    /// <summary>
    /// Same folder as LocalDataDirectory, but PathUtils.NormalizeFolder is not applied. Also cached
    /// after the first read.
    /// </summary>
    public static string UnnormalizedDataDirectory
    {
        get
        {
            if (cachedAppDataPathWithoutNormalization == null)
                cachedAppDataPathWithoutNormalization = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VisualGDB\VisualKernel";
            return cachedAppDataPathWithoutNormalization;
        }
    }
    /// <summary>
    /// OverrideIfDefault chooses between the configured template directory and
    /// CustomProjectTemplates under LocalDataDirectory. Directory.CreateDirectory does nothing when
    /// the folder already exists.
    /// </summary>
    public static string GetProjectTemplateDirectory(bool createIfMissing)
    {
        string res = DefaultContext.AppSettings.Common.Directories.ProjectTemplateDirectory.OverrideIfDefault(Path.Combine(LocalDataDirectory, "CustomProjectTemplates"));
        if (createIfMissing)
            Directory.CreateDirectory(res);
        return res;
    }

    /// <summary>
    /// With no path given, the path last stored under key seeds the resolver. A non-null result is
    /// stored back under the same key, so the next call starts there. With a null key, nothing is
    /// looked up.
    /// </summary>
    public static string ResolveAndCache(MessageHandler handler, bool useLocalToolchain, string origPath = null, string key = null, RemotePathResolver.BrowseOptions options = null)
    {
        if (string.IsNullOrEmpty(origPath) && key != null)
            origPath = m_DefaultRemoteDirectories.GetValue(key) as string;

        string path = RemotePathResolver.Resolve(handler, useLocalToolchain, origPath, key, options);
        if (path != null)
            m_DefaultRemoteDirectories.SetValue(key, path);
        return path;
    }

    /// <summary>
    /// Uses the remote file system when RemoteHostSettings.IsValid accepts the settings, and the
    /// local one otherwise. Both are browsed through IFSAccessor.BrowseFolder.
    /// </summary>
    public static string BrowseRemoteOrLocalFolder(ZalmeZa.Commands.RemoteHostSettings settings, FolderBrowseRequest request)
    {
        IFSAccessor accessor;

        if (ZalmeZa.Commands.RemoteHostSettings.IsValid(settings))
            accessor = new RemoteFSAccessor(settings);
        else
            accessor = new LocalFSAccessor();

        return accessor.BrowseFolder(request);
    }
    /// <summary>
    /// A stored Yes or No answers at once without any UI. Otherwise, if DefaultContext.IsEnabled is
    /// true, the answer is false without asking. If not, a Yes/No box with a "do not show again"
    /// checkbox is shown. Ticking the box writes the answer through the ref parameter and saves
    /// DefaultContext.AppSettings, so the choice persists only if the ref points into those
    /// settings.
    /// </summary>
    public static bool ConfirmWithRemember(ref VisualGDBSettings.YesNoAsk cacheSettingInSubkey, string message)
    {
        switch (cacheSettingInSubkey)
        {
            case VisualGDBSettings.YesNoAsk.Yes:
                return true;
            case VisualGDBSettings.YesNoAsk.No:
                return false;
            default:
                if (DefaultContext.IsEnabled)
                    return false;

                bool hide = false;
                bool res = AdvancedMessageBox.Show(message, AdvancedMessageBox.MessageBoxImageType.Question, "Do not show this message again", ref hide, DialogResult.Yes, DialogResult.No) == DialogResult.Yes;

                if (hide)
                {
                    cacheSettingInSubkey = res ? VisualGDBSettings.YesNoAsk.Yes : VisualGDBSettings.YesNoAsk.No;
                    DefaultContext.AppSettings.Save();
                }

                return res;
        }
    }

    /// <summary>
    /// Goes through DefaultContext.Configure with a new line. For a HostContext this writes to the
    /// console and raises OutputReceived.
    /// </summary>
    public static void WriteLine(string value)
    {
        DefaultContext.Configure(LogVerbosity.Normal, value, true);
    }

    public static void OpenWebUrl(string link)
    {
        if (!link.StartsWith("http://") && !link.StartsWith("https://"))
            throw new Exception("Invalid URL: " + link);

        Process.Start(link);
    }

    /// <summary>
    /// Works like ResolveAndCache, but for file dialogs. The entry stored under tcID seeds
    /// templateName only when templateName and token are both empty. The chosen file is stored in
    /// normalized dictionary-key form.
    /// </summary>
    internal static string ExecuteAndCache(MessageHandler platform, string token = null, string templateName = null, string tcID = null, RemoteFileDialog.DialogMode templateType = RemoteFileDialog.DialogMode.Open, bool templateOverwritePolicy = false)
    {
        if (string.IsNullOrEmpty(templateName) && string.IsNullOrEmpty(token) && tcID != null)
            templateName = m_DefaultRemoteDirectories.GetValue(tcID) as string;

        string res = RemoteFileDialog.BrowseForFile(platform, token, templateName, tcID, templateType, templateOverwritePolicy);
        if (res != null)
            m_DefaultRemoteDirectories.SetValue(tcID, PathHelper.NormalizeForDictionaryKey(res));

        return res;
    }

    /// <summary>
    /// Lazy creation with a double check under lockBSPManager. With no project registry, or when
    /// DefaultContext.IsAvailable is false, the manager is built inline on the calling thread.
    /// Otherwise it is built on the STA thread from StartBspThread, and the caller waits 300 ms
    /// before switching to a progress dialog that joins that thread.
    /// </summary>
    internal static BspPriorityComparer BspManager
    {
        get
        {
            if (m_Manager != null)
                return m_Manager;

            lock (lockBSPManager)
            {
                // Returns a manager that another thread may have assigned after the unlocked
                // check above.
                if (m_Manager != null)
                    return m_Manager;

                if (DefaultContext?.ProjectRegistry == null || !DefaultContext.IsAvailable)
                    m_Manager = new BspPriorityComparer(DefaultContext?.ProjectRegistry != null, true);
                else
                {
                    // StartBspThread takes lockBSPManager again on this thread, which Monitor
                    // allows. If a builder thread already exists, it is the one that gets joined.
                    StartBspThread();
                    // If the builder thread failed, it has already shown an error and m_Manager is
                    // still null, so null is returned.
                    if (!m_ManagerThread.Join(300))
                        RunWithProgress(() => m_ManagerThread.Join(), "VisualKernel", "Waiting for BSP manager initialization", false, null);
                }


                return m_Manager;
            }
        }
    }

    /// <summary>
    /// Starts the builder thread at most once, until InitializeStatics clears m_ManagerThread.
    /// Calling it before BspManager is read lets construction overlap other work.
    /// </summary>
    public static void StartBspThread()
    {
        lock (lockBSPManager)
        {
            if (m_ManagerThread == null && m_Manager == null)
            {
                m_ManagerThread = new Thread(() =>
                {
                    try
                    {
                        m_Manager?.Dispose();
                        m_Manager = new BspPriorityComparer(DefaultContext?.ProjectRegistry != null, true);
                    }
                    catch (Exception ex)
                    {
                        // After a failure m_Manager stays null; the error is shown in a message
                        // box from this thread.
                        MessageDialogs.ShowException("Failed to initialize BSP manager: {0}", ex, MessageBoxButtons.OK);
                    }
                });
                // The apartment state must be set before Start; the builder then runs in an STA.
                m_ManagerThread.SetApartmentState(ApartmentState.STA);
                m_ManagerThread.Start();
            }
        }
    }

    /// <summary>
    /// Path of the assembly that contains this class, not necessarily the process executable.
    /// </summary>
    public static string ExecutablePath { get { return Assembly.GetExecutingAssembly().Location; } }


    /// <summary>
    /// Returns a registry key in the VisualGDB settings subkey in HKEY_CURRENT_USER.
    /// </summary>
    /// <returns>Key handle</returns>
    public static RegistryKey OpenLegacySettingsKey()
    {
        // CreateSubKey opens the key if it exists and creates it otherwise. The caller owns the
        // returned handle and disposes it.
        return Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\Settings");
    }

    /// <summary>
    /// Returns a registry key within the VisualKernel configuration root in HKEY_CURRENT_USER.
    /// </summary>
    public static RegistryKey OpenKernelRegistryKey(string extraSubkeyNameWithBackslashes, bool createIfMissing = true)
    {
        // TrimEnd drops trailing backslashes, so an empty extra name yields the configuration root
        // itself, and "Settings\\" yields the same key as "Settings".
        string key = (@"SOFTWARE\Dravidor\VisualGDB\VisualKernel\" + extraSubkeyNameWithBackslashes).TrimEnd('\\');
        if (createIfMissing)
            return Registry.CurrentUser.CreateSubKey(key);
        else
            return Registry.CurrentUser.OpenSubKey(key, createIfMissing);
    }
    /// <summary>
    /// Settings subkey under the configuration root. This is a different key from the one
    /// OpenLegacySettingsKey opens.
    /// </summary>
    public static RegistryKey OpenSettingsKey(bool createIfMissing = true)
    {
        return OpenKernelRegistryKey("Settings", createIfMissing);
    }

    /// <summary>
    /// Forgets what was read from the installed packages and toolchains (the BSP manager), so
    /// that the next use reads them again and sees what was installed, imported or removed since.
    /// </summary>
    internal static void InitializeStatics()
    {
        lock (lockBSPManager)
        {
            // A manager still being made on the helper thread is let finish first.
            m_ManagerThread?.Join();
            m_ManagerThread = null;
            // Disposal happens after the join, so a manager the thread has just finished is
            // disposed as well.
            m_Manager?.Dispose();
            m_Manager = null;
        }
    }

    /// <summary>
    /// Posts action to the UI dispatcher without waiting and returns true. With no dispatcher it
    /// returns false, and runs action inline first only when runIfNoDispatcher is set. Any
    /// exception, including one from that inline run, is swallowed and reported as false.
    /// </summary>
    public static bool TryBeginInvoke(Action action, bool runIfNoDispatcher = false)
    {
        try
        {
            Dispatcher dispatcher = DefaultContext.UiDispatcher;
            if (dispatcher == null)
            {
                if (runIfNoDispatcher)
                    action();
                return false;
            }

            dispatcher.BeginInvoke(action);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <param name="action">Action to be posted.</param>
    /// <returns>False if there is no dispatcher to post the action to.</returns>
    public static bool TryPostToDispatcher(Action action)
    {
        // Unlike TryBeginInvoke, exceptions thrown by the action on the dispatcher are caught and
        // logged, while errors from BeginInvoke itself reach the caller.
        Dispatcher dispatcher = DefaultContext.UiDispatcher;

        if (dispatcher == null)
            return false;

        dispatcher.BeginInvoke(new Action(() => {
            try
            {
                action.Invoke();
            }
            catch (Exception ex) { Logger.Logger6.LogException(ex, "uncaught exception from invoked delegate"); }
        }));
        return true;
    }

    /// <summary>
    /// GetTempFileName creates an empty file and returns its path. Any failure is replaced by a
    /// generic exception that does not carry the original.
    /// </summary>
    public static string CreateTempFilePath()
    {
        try
        {
            return Path.GetTempFileName();
        }
        catch
        {
            throw new Exception("GetTempFileName() failed. Please clean your temporary folder.");
        }
    }

    /// <summary>
    /// The returned handle deletes the file on Dispose.
    /// </summary>
    public static TempFileHandle CreateTempFile()
    {
        return new TempFileHandle(CreateTempFilePath());
    }

    /// <summary>
    /// Runs action synchronously on the UI dispatcher. With no dispatcher it either runs action on
    /// the current thread or returns default. Exceptions thrown by action on the dispatcher are
    /// discarded and leave default as the result. Other failures are logged and also give default,
    /// so callers cannot tell a failure from a default result.
    /// </summary>
    public static _Type InvokeOnUiThread<_Type>(ResultFunc<_Type> action, bool useCurrentThreadIfMinWindowIsNotRunning = false)
    {
        try
        {
            Dispatcher d = DefaultContext.UiDispatcher;
            if (d == null)
            {
                if (useCurrentThreadIfMinWindowIsNotRunning)
                    return action();
                return default(_Type);
            }

            // The lambda writes res on the dispatcher thread, and Invoke returns only after the
            // lambda has run.
            _Type res = default(_Type);
            d.Invoke(new ThreadStart(() =>
            {
                try { res = action(); }
                catch { }
            }));
            return res;
        }
        catch (Exception ex) { Logger.Logger6.LogException(ex, "invoked operation raised an exception"); return default(_Type); }
    }

    /// <summary>
    /// Runs an action on the dispatcher thread and returns the result (or rethrows an exception).
    /// If there's no dispatcher thread, runs the action synchronously.
    /// </summary>
    /// <returns>Return value or the exception raised by action.</returns>
    public static _Type InvokeWithResult<_Type>(ResultFunc<_Type> action)
    {
        // Runs action directly when there is no dispatcher or when DefaultContext.IsAvailable is
        // true, and HostContext always reports true. In those cases the current thread is used
        // even if it is not the dispatcher's thread. Dispatcher.Invoke called from the
        // dispatcher's own thread also runs inline.
        Dispatcher dispatcher = DefaultContext?.UiDispatcher;
        if (dispatcher == null || (DefaultContext?.IsAvailable ?? false))
            return action();

        Exception ex = null;
        _Type res = default(_Type);
        dispatcher.Invoke(new ThreadStart(() =>
        {
            try
            {
                res = action();
            }
            catch (Exception bgEx)
            { ex = bgEx; }
        }));

        // DialogException and OperationCanceledException are rethrown as they are, so callers can
        // catch them by type. Any other exception is wrapped in TargetInvocationException, with
        // the original as InnerException.
        if (ex != null)
        {
            if (ex is DialogException || ex is OperationCanceledException)
                throw ex;
            else
                throw new TargetInvocationException(ex);
        }
        else
            return res;
    }

    /// <summary>
    /// Adapts a void action to InvokeWithResult, so it gets the same choice of thread and the same
    /// exception wrapping.
    /// </summary>
    public static void InvokeBlocking(ThreadStart action)
    {
        InvokeWithResult(() => { action(); return 0; });
    }

    /// <summary>
    /// A configured directory wins, after surrounding spaces and double quotes are trimmed. An
    /// empty or missing setting falls back to TestFrameworks under LocalDataDirectory. The setting
    /// is read on every access, so an edit takes effect at once.
    /// </summary>
    public static string TestFrameworksRoot
    {
        get
        {
            string dir = DefaultContext.AppSettings.Common.Test.TestFrameworkDirectory?.Trim(' ', '\"');
            if (!string.IsNullOrEmpty(dir))
                return dir;

            return LocalDataDirectory + @"\TestFrameworks";
        }
    }

    /// <summary>
    /// Loads root\id\TestFramework.xml and reuses the cached definition while the file's last write
    /// time is unchanged. A null id gives null and a null folder. An id containing a slash or
    /// backslash throws ArgumentException.
    /// </summary>
    public static TestFrameworkDefinition LoadTestFramework(string id, out string folder)
    {
        if (id == null)
        {
            folder = null;
            return null;
        }

        if (id.IndexOfAny(new char[] { '\\', '/' }) != -1)
            throw new ArgumentException("Invalid test framework ID: " + id);

        string testFrameworkRootDir = TestFrameworksRoot;

        // The dictionary also serves as the lock, covering both the cache and
        // m_CachedTestFrameworkRootDir.
        lock (m_CachedTestFrameworks)
        {
            // Entries are keyed by id alone, so all of them are dropped when the root directory
            // changes, for example after the setting is edited.
            if (m_CachedTestFrameworkRootDir != testFrameworkRootDir)
            {
                m_CachedTestFrameworks.Clear();
                m_CachedTestFrameworkRootDir = testFrameworkRootDir;
            }

            string path = testFrameworkRootDir + "\\" + id + "\\TestFramework.xml";

            CachedFramework info;
            // For a missing file, File.GetLastWriteTime returns a fixed placeholder time rather
            // than throwing. That time differs from any cached stamp, so a deleted file takes this
            // branch and yields null.
            if (!m_CachedTestFrameworks.TryGetValue(id, out info) || info.LastWriteTime != File.GetLastWriteTime(path))
            {
                // folder is set before the existence check, so it is filled even when null is
                // returned.
                folder = Path.GetDirectoryName(path);

                if (!File.Exists(path))
                    return null;

                // An XML load failure reaches the caller and leaves any older entry in place.
                info = new CachedFramework
                {
                    FilePath = path,
                    Definition = XmlTools.LoadObject<TestFrameworkDefinition>(path),
                    LastWriteTime = File.GetLastWriteTime(path),
                };
                m_CachedTestFrameworks[id] = info;
            }

            folder = Path.GetDirectoryName(info.FilePath);
            return info.Definition;
        }
    }

    /// <summary>
    /// One cache entry: the definition, plus the file path and write time used to detect changes.
    /// </summary>
    private struct CachedFramework
    {
        public string FilePath;
        public DateTime LastWriteTime;
        public TestFrameworkDefinition Definition;
    }

    /// <summary>
    /// Keyed by framework id; also the lock object in LoadTestFramework.
    /// </summary>
    private static Dictionary<string, CachedFramework> m_CachedTestFrameworks = new Dictionary<string, CachedFramework>();


    /// <summary>
    /// Enumerates existing test frameworks. Returns definition->folder mapping.
    /// </summary>
    public static IEnumerable<KeyValuePair<TestFrameworkDefinition, string>> EnumerateTestFrameworks()
    {
        // Evaluated lazily: the scan and the logging happen while the caller iterates, and the
        // task log is disposed when iteration ends or the enumerator is disposed. Each subfolder
        // is yielded with its full path when its TestFramework.xml loads and its ID matches the
        // folder name, ignoring case. Other subfolders are logged and skipped, and nothing is
        // cached.
        using (var taskLog = Logger.Logger7.StartTask())
        {
            string rootDir = TestFrameworksRoot;
            taskLog?.Log($"Searching for test frameworks in {rootDir}...");

            if (Directory.Exists(rootDir))
                foreach (var dir in Directory.GetDirectories(rootDir))
                {
                    string path = Path.Combine(dir, "TestFramework.xml");
                    taskLog?.Log($"Trying {path}...");
                    TestFrameworkDefinition defn = null;
                    try
                    {
                        defn = XmlTools.LoadObject<TestFrameworkDefinition>(path);

                        // For example, a folder named Foo whose ID is foo matches, while an ID of
                        // bar is logged and skipped.
                        if (StringComparer.InvariantCultureIgnoreCase.Compare(defn.ID, Path.GetFileName(dir)) != 0)
                        {
                            taskLog?.Log("Mismatching test framework ID: " + defn.ID + " != " + Path.GetFileName(dir));
                            continue;
                        }
                    }
                    catch (Exception ex)
                    {
                        taskLog?.LogException(ex, @"Failed to load test framework definition");
                        continue;
                    }

                    yield return new KeyValuePair<TestFrameworkDefinition, string>(defn, dir);
                }
        }
    }

    public enum TestPathStyle
    {
        MsbuildStyle,
        ShellStyle,
        AbsolutePath,
    }

    /// <summary>
    /// Maps SYS:TESTFW_BASE to an MSBuild property reference, a shell variable reference, or the
    /// actual root path, depending on where the expanded text will be used.
    /// </summary>
    public static Dictionary<string, string> GetTestPathVariables(TestPathStyle type)
    {
        Dictionary<string, string> res = new Dictionary<string, string>();

        switch (type)
        {
            case TestPathStyle.MsbuildStyle: res["SYS:TESTFW_BASE"] = "$(TESTFW_BASE)"; break;
            case TestPathStyle.ShellStyle: res["SYS:TESTFW_BASE"] = "${TESTFW_BASE}"; break;
            case TestPathStyle.AbsolutePath: res["SYS:TESTFW_BASE"] = TestFrameworksRoot; break;
        }

        return res;
    }

    /// <summary>
    /// Returns null when no proxy is configured. With a user name set, credentials are built from
    /// that user name and the stored password. The true argument bypasses the proxy for local
    /// addresses.
    /// </summary>
    public static IWebProxy CreateProxy()
    {
        if (!string.IsNullOrEmpty(DefaultContext.AppSettings.Common.Other.Proxy))
        {
            if (!string.IsNullOrEmpty(DefaultContext.AppSettings.Common.Other.ProxyUserName))
                return new WebProxy(DefaultContext.AppSettings.Common.Other.Proxy, true, null, new NetworkCredential(DefaultContext.AppSettings.Common.Other.ProxyUserName, DefaultContext.AppSettings.Common.Other.ProxyPassword));
            else
                return new WebProxy(DefaultContext.AppSettings.Common.Other.Proxy);
        }

        return null;
    }

    /// <summary>
    /// Creates a WebClient instance that uses the configured network proxy.
    /// </summary>
    public static WebClient CreateWebClient()
    {
        WebClient wc = new WebClient();
        IWebProxy proxy = CreateProxy();
        // Proxy is assigned only when one is configured; otherwise WebClient keeps its default
        // proxy.
        if (proxy != null)
            wc.Proxy = proxy;
        return wc;
    }

    /// <summary>
    /// Runs action on an STA thread and returns its result. On an STA caller it runs inline unless
    /// mode is DirectCall. In DispatcherFirst mode it posts to the UI dispatcher and waits 200 ms
    /// for the call to start; if the call has not started, timedOut cancels the post and a new STA
    /// thread runs action instead. With no dispatcher, the post is dropped and the same fallback
    /// follows. Exceptions are wrapped in TargetInvocationException.
    /// </summary>
    public static _Ty InvokeOnSta<_Ty>(Func<_Ty> action, InvokeMode mode = InvokeMode.DispatcherFirst)
    { 
        if(Thread.CurrentThread.GetApartmentState() == ApartmentState.STA && mode != InvokeMode.DirectCall)
            return action();

        _Ty res = default(_Ty);
        Exception exception = null;
        WaitState state = new WaitState();

        if (mode == InvokeMode.DispatcherFirst)
        {
            // Locking on state makes start and timeout exclusive. The posted call either marks
            // itself started before the waiter gives up, or sees timedOut and returns without
            // running action.
            TryBeginInvoke(() =>
            {
                lock (state)
                {
                    if (state.timedOut)
                        return;
                    state.startedEvent.Set();
                }

                try
                {
                    res = action();
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                finally
                {
                    state.finishedEvent.Set();
                }
            }, false);

            // After the 200 ms wait fails, the started flag is checked again under the lock,
            // because the call may have started in between. In that case the code goes on to wait
            // for the call to finish.
            if (!state.startedEvent.WaitOne(200))
            {
                lock (state)
                {
                    if (!state.startedEvent.WaitOne(0))
                        state.timedOut = true;
                }
            }
        }
        else
            state.timedOut = true;

        if(state.timedOut)
        {
            Thread t = new Thread(() =>
            {
                try
                {
                    res = action();

                }
                catch (Exception ex)
                {
                    exception = ex;

                }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Join blocks the caller until the STA thread ends, so the call stays synchronous.
            t.Join();
        }
        else
            state.finishedEvent.WaitOne();

        if (exception != null)
            throw new TargetInvocationException(exception);

        return res;
    }

    /// <summary>
    /// A null object is ignored, and any exception from Dispose is swallowed.
    /// </summary>
    public static void DisposeSafely(IDisposable obj)
    {
        try
        {
            obj?.Dispose();
        }
        catch
        {
        }
    }
    /// <summary>
    /// A timer binds to Dispatcher.CurrentDispatcher of the thread that builds it. With
    /// createOnMainThread, the method therefore calls itself through InvokeWithResult so the timer
    /// is built on the UI dispatcher's thread, except in InvokeWithResult's direct-call cases. The
    /// timer starts at once because IsEnabled is set.
    /// </summary>
    public static DispatcherTimer CreateDispatcherTimer(int msInterval, EventHandler handler, bool createOnMainThread = false)
    {
        if (createOnMainThread)
            return InvokeWithResult(() => CreateDispatcherTimer(msInterval, handler, false));
        else
        {
            return new DispatcherTimer(TimeSpan.FromMilliseconds(msInterval), DispatcherPriority.Normal, handler, Dispatcher.CurrentDispatcher) { IsEnabled = true };
        }
    }

    /// <summary>
    /// Extension method. When a host session is available, the host shows the dialog; otherwise
    /// Window.ShowDialog does.
    /// </summary>
    [System.Diagnostics.DebuggerNonUserCode]
    public static bool? ShowWindowDialog(this Window wnd)
    {   
        var host = DefaultContext?.CreateContext();
        if (host == null)
            return wnd.ShowDialog();
        return host.ShowDialog(wnd);
    }

    /// <summary>
    /// Null, empty and URL-like paths that contain :// come back unchanged. Paths starting with /
    /// are normalized by PathHelper as Unix-style paths. All others are expanded by
    /// Path.GetFullPath against the current directory and optionally lower-cased; for example, a\b
    /// with current directory C:\x becomes C:\x\a\b. Any exception, such as one for illegal
    /// characters, returns the input unchanged.
    /// </summary>
    public static string NormalizePath(string path, bool lower = false)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (path.Contains("://"))
                return path;
            if (path.StartsWith("/"))
                return PathHelper.Normalize(path);
            if (lower)
                return Path.GetFullPath(path).ToLower();
            else
                return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Resolves the path under the TargetTools folder next to this assembly.
    /// </summary>
    public static string GetTargetToolPath(string path)
    {
        return GetAssemblyRelativePath(@"TargetTools\" + path);
    }

    /// <summary>
    /// Uses the host session's wait dialog first. If there is no host, or the host returns false,
    /// ProgressTrackingHelper runs the action instead.
    /// </summary>
    internal static void RunWithProgress(ThreadStart action, string operationName, string initialText, bool enableAbortButton = true, ThreadStart abortAction = null)
    {
        IGdbSessionHost host = DefaultContext?.CreateContext();
        if (host != null && host.RunWithWaitDialog(action, operationName, initialText, enableAbortButton, abortAction))
            return;

        ProgressTrackingHelper.RunSynchronouslyOrAsynchronouslyOnMainThread(action, operationName, initialText, enableAbortButton, abortAction);
    }

    /// <summary>
    /// The name joins a fixed prefix and uniqueAppID, so each app id maps to its own named block of
    /// 4096 bytes.
    /// </summary>
    public static SharedMemoryBlock CreateTestHostMapping(int uniqueAppID)
    {
        return new SharedMemoryBlock(string.Format("{0}TestHostConfigMapping_{1}", "VisualKernel", uniqueAppID), 4096, true);
    }

    /// <summary>
    /// True only when DefaultContext.RetryCount is above 9. HostContext reports 0, so for that
    /// context this is false.
    /// </summary>
    public static bool IsRecentHost
    {
        get { return DefaultContext.RetryCount > 9; }
    }

    /// <summary>
    /// Splits the setting on semicolons and drops entries that are not integers, as well as zeros.
    /// For example, 9600;abc;;115200 gives [9600, 115200], and a null setting gives an empty array.
    /// </summary>
    public static int[] SuggestedBaudRateList
    {
        get
        {
            return (DefaultContext.AppSettings.Common.GUI.SuggestedBaudRates ?? "").Split(';').Select(s =>
            {
                int value;
                if (int.TryParse(s, out value))
                    return value;
                return 0;
            }).Where(i => i != 0).ToArray();
        }
    }

    /// <summary>
    /// Calls RegistryKey.OpenBaseKey through reflection and parses the view enum by name at run
    /// time, to open HKEY_LOCAL_MACHINE in its 64-bit view.
    /// </summary>
    public static RegistryKey GetRegistry64View()
    {
        MethodInfo openBaseKey = typeof(RegistryKey).GetMethod("OpenBaseKey", BindingFlags.Static | BindingFlags.Public);
        Type viewType = openBaseKey.GetParameters()[1].ParameterType;
        return (RegistryKey)openBaseKey.Invoke(null, new object[] { RegistryHive.LocalMachine, Enum.Parse(viewType, "Registry64") });
    }

    #region Data members

    /// <summary>
    /// Public and writable: the helpers read it at call time, so replacing it redirects
    /// dispatching, settings and dialogs. The initial HostContext has no session. Its UiDispatcher
    /// belongs to whichever thread first touched HostHelpers, because HostContext captures
    /// Dispatcher.CurrentDispatcher when it is constructed.
    /// </summary>
    public static IHostServices DefaultContext = new HostContext(null, null);
    /// <summary>
    /// The services of the current host: its settings, projects and connections.
    /// </summary>
    public static IHostServices AppServices => DefaultContext;
    public static readonly HostRoles GlobalServices = new HostRoles();
    public static MessageRelay Messages = new MessageRelay();
    /// <summary>
    /// Registry-backed store of the last remote paths used, shared by ResolveAndCache and
    /// ExecuteAndCache under their key and tcID values.
    /// </summary>
    private static readonly RegistryStore m_DefaultRemoteDirectories = new RegistryStore("DefaultRemoteDirectories");

    /// <summary>
    /// Guards m_Manager and m_ManagerThread. BspManager takes it only after its unlocked check
    /// finds no manager.
    /// </summary>
    static object lockBSPManager = new object();

    internal static ConsoleLauncher SharedChannel = new ConsoleLauncher();

    #endregion

    /// <summary>
    /// Publish calls subscribers synchronously on the caller's thread, and does nothing when there
    /// are none.
    /// </summary>
    public class MessageRelay
    {
        public event Action<string> MessageReceived;

        public void Publish(string message)
        {
            MessageReceived?.Invoke(message);
        }
    }

    /// <summary>
    /// Console-oriented IHostServices. It has no project registry, IDE context, active window or
    /// registry root. It keeps its own settings, dispatcher and transfer gate, and writes log and
    /// progress output to the console.
    /// </summary>
    public class HostContext : IHostServices, IConsoleHost, IBulkProgressHost
    {
        /// <summary>
        /// Either the given factory, when that factory is in console mode, or a new one; never null
        /// after construction.
        /// </summary>
        private readonly ConnectionFactory _ProjectSettings;
        private readonly IDebugHost _Session;
        /// <summary>
        /// True after a progress line was written with a leading carriage return and no newline.
        /// The next log line first ends that line.
        /// </summary>
        bool seqprint;
        /// <summary>
        /// Worked out on the first read of IsUnattended and fixed after that.
        /// </summary>
        Nullable<bool> _IsBackgroundMode;
        /// <summary>
        /// Combined delegate behind OutputReceived, updated without a lock.
        /// </summary>
        Action<string> m_OutputHandler;

        public ConnectionFactory HostConnectionFactory
        {
            get { return _ProjectSettings; }
        }

        readonly VisualGDBSettings _Settings = new VisualGDBSettings(true);
        readonly Dispatcher _Dispatcher = Dispatcher.CurrentDispatcher;
        readonly OutgoingTransferGate _Device = new OutgoingTransferGate();

        public HostContext(IDebugHost session, ConnectionFactory projectSettings = null)
        {
            // A null factory, or one not in console mode, is replaced by a new ConnectionFactory.
            if (projectSettings?.IsConsoleMode == true)
                _ProjectSettings = projectSettings;
            else
                _ProjectSettings = new ConnectionFactory(true, false, true);
            _Session = session;
        }
        public IDebugHost Session
        {
            get { return _Session; }
        }

        public bool IsEnabled
        {
            get { return false; }
        }

        /// <summary>
        /// Returns true if the current instance of VisualKernel is running in the background
        /// </summary>
        public bool IsUnattended
        {
            get
            {
                // The run counts as unattended when the configured environment variable exists
                // with any value, even an empty one, or when the process name lower-cased is
                // msbuild. The settings are read through HostHelpers.DefaultContext, not through
                // this instance.
                if (_IsBackgroundMode == null)
                    _IsBackgroundMode = ((Environment.GetEnvironmentVariable(HostHelpers.DefaultContext.AppSettings.Common.Build.UnattendedBuildVariable) != null) || Path.GetFileNameWithoutExtension(Process.GetCurrentProcess().ProcessName).ToLower() == "msbuild");

                return _IsBackgroundMode.Value;
            }
        }
        public int RetryCount { get { return 0; } }

        public bool ShowDiagnostics
        {
            get { return HostHelpers.IsDiagnosticsEnabled; }
        }

        /// <summary>
        /// This context runs outside any IDE, so it reports no IDE version; callers treat 0 as
        /// "not hosted".
        /// </summary>
        public int Major2
        {
            get { return 0; }
        }

        /// <summary>
        /// Always true, which makes InvokeWithResult run actions on the calling thread for this
        /// context.
        /// </summary>
        public bool IsAvailable
        {
            get { return true; }
        }

        public IGdbSessionHost ProjectRegistry
        {
            get { return null; }
        }

        /// <summary>
        /// There is no IDE session host, so helpers that call CreateContext fall back to their own
        /// dialogs or to console handling.
        /// </summary>
        public IGdbSessionHost CreateContext()
        {
            return null;
        }

        public VisualGDBSettings AppSettings
        {
            get { return _Settings; }
        }

        public IBuildNotifier Toolchain
        {
            get { return null; }
        }

        public virtual ActiveProjectContext Platform
        {
            get { return null; }
        }

        /// <summary>
        /// Main thread Dispatcher
        /// </summary>
        public Dispatcher UiDispatcher
        {
            get { return _Dispatcher; }
        }

        /// <summary>
        /// Writes with a leading carriage return and no newline, so each progress update overwrites
        /// the same console line.
        /// </summary>
        private void WriteSeqLine(string line)
        {
            seqprint = true;
            Console.Write("\r" + line);
        }

        /// <summary>
        /// Add and remove use a compare-exchange loop. Each pass builds the combined delegate from
        /// the last value seen, and retries until no other thread has replaced m_OutputHandler in
        /// between.
        /// </summary>
        public event Action<string> OutputReceived
        {
            add
            {
                Action<string> prev = m_OutputHandler, prev2;
                do
                {
                    prev2 = prev;
                    prev = Interlocked.CompareExchange(ref m_OutputHandler, (Action<string>)Delegate.Combine(prev2, value), prev2);
                }
                while (prev != prev2);
            }
            remove
            {
                Action<string> prev = m_OutputHandler, prev2;
                do
                {
                    prev2 = prev;
                    prev = Interlocked.CompareExchange(ref m_OutputHandler, (Action<string>)Delegate.Remove(prev2, value), prev2);
                }
                while (prev != prev2);
            }
        }

        /// <summary>
        /// Ends any pending progress line first. Only writes with a newline are passed to
        /// OutputReceived; partial writes go to the console alone.
        /// </summary>
        private void InternalWriteLog(string message, bool newLine)
        {
            if (seqprint)
                Console.WriteLine("");
            seqprint = false;
            if (newLine)
            {
                Console.WriteLine(message);
                m_OutputHandler?.Invoke(message);
            }
            else
                Console.Write(message);
        }

        /// <summary>
        /// Prints the title, then runs the operation synchronously with a console ProgressReporter
        /// over the stage names.
        /// </summary>
        public _ResultType ExecuteSafe<_ResultType>(IOperationCallback<_ResultType> operation, string title, int overallStages, params string[] stages)
        {
            Console.WriteLine(title);
            seqprint = false;
            return operation(new ProgressReporter(this, stages));
        }

        public IBuildTask BeginTasks(params string[] stages)
        {
            return new ProgressReporter(this, stages);
        }

        public IBuildTask GetBulkOperationProgressAdapter(string[] stages) => BeginTasks(stages);

        /// <summary>
        /// Same path as ExecuteSafe. Exceptions from the operation reach the caller directly.
        /// </summary>
        public _ResultType Execute<_ResultType>(IOperationCallback<_ResultType> operation, string title, ErrorHandler2 errorHandler, params string[] stages)
        {
            Console.WriteLine(title);
            seqprint = false;
            return operation(new ProgressReporter(this, stages));
        }
        /// <summary>
        /// Shows the line as a warning through MessageDialogs instead of writing it to the console.
        /// </summary>
        public void Log(string line)
        {
            MessageDialogs.ShowWarning(line);
        }
        /// <summary>
        /// Writes the text through InternalWriteLog, so with useNewLine set it also reaches
        /// OutputReceived.
        /// </summary>
        public void Configure(LogVerbosity verbosity, string text, bool useNewLine)
        {
            InternalWriteLog(text, useNewLine);
        }

        public RegistryKey GetRegistryRoot()
        {
            return null;
        }

        /// <summary>
        /// Uses the build client taken from the environment, and returns null when there is none.
        /// </summary>
        public IBuildCommandRunner Resolve(BuildLogRequest request)
        {
            return InlineBuildClient.CreateFromEnvironment(0)?.OpenAdvancedOutputChannel(request);
        }

        public OutgoingTransferGate Device
        {
            get { return _Device; }
        }

        /// <summary>
        /// Nothing follows sessions in a host without an IDE unless a caller sets an observer.
        /// </summary>
        public IDebugSessionObserver SessionObserver { get; set; }

        /// <summary>
        /// A console host shows no busy state unless a caller sets an indicator.
        /// </summary>
        public IBusyIndicator BusyIndicator { get; set; }

        /// <summary>
        /// Searching the solution for release projects needs the project registry of an IDE.
        /// </summary>
        public bool IsStepIntoReleaseSupported
        {
            get { return ProjectRegistry != null; }
        }

        /// <summary>
        /// Tool windows with docked progress exist only in the IDE; an unattended run shows none.
        /// </summary>
        public bool DisableDockedProgress
        {
            get { return IsUnattended; }
        }

        readonly HostTransferSynchronizer _Synchronizer = new HostTransferSynchronizer();
        public HostTransferSynchronizer Synchronizer
        {
            get { return _Synchronizer; }
        }

        /// <summary>
        /// Set by an IDE that hosts this context; null in a command-line host.
        /// </summary>
        public IPlatformUI PlatformUI { get; set; }

        /// <summary>
        /// The team settings of the command-line host that this context was given, if any.
        /// </summary>
        public VisualGDB.Backend.TeamSettings.TeamSettingsEngine TeamSettings
        {
            get { return (_Session as VisualGDBHost.CommandLineHost)?.TeamSettingsEngine; }
        }

        /// <summary>
        /// A host without an IDE has no window of its own.
        /// </summary>
        public IHostWindow GetActiveWindow()
        {
            return null;
        }

        /// <summary>
        /// Unattended runs print the error; otherwise it is shown in a message box.
        /// </summary>
        public void ShowError(string message)
        {
            if (IsUnattended)
                InternalWriteLog("error: " + message, true);
            else
                MessageDialogs.ShowError(message);
        }

    /// <summary>
    /// Console IBuildTask. Finishing or skipping a task advances CurrentStage, which prints the
    /// next stage name. GUI actions run inline on the calling thread, and IsAborted is always
    /// false.
    /// </summary>
    private class ProgressReporter : IBuildTask, IGuiDispatcher
    {
        /// <summary>
        /// Index of the current stage. Setting it prints the stage name if it is within the stage list.
        /// </summary>
        public int CurrentStage
        {
            get { return m_CurrentStage; }
            set
            {
                m_CurrentStage = value;
                if (m_CurrentStage >= 0 && m_CurrentStage < m_Stages.Length)
                    m_Host.InternalWriteLog(m_Stages[m_CurrentStage], true);
            }
        }

        int m_CurrentStage;
        bool m_ThrowIfCanceled;
        HostContext m_Host;
        /// <summary>
        /// Width of the interactive progress bar, in characters.
        /// </summary>
        const int MaxChar = 60;
        readonly string[] m_Stages;

        /// <summary>
        /// CurrentStage starts at 0 without printing the first stage name, because the field is set
        /// here directly rather than through the setter.
        /// </summary>
        public ProgressReporter(HostContext host, string[] stages)
        {
            m_Host = host;
            m_Stages = stages;
        }

        public void AppendLogLine(string line)
        {
            m_Host.InternalWriteLog(line, true);
        }
        public void FlagTaskAsSkipped(int taskNumber)
        {
        }
        public void QueueGUIAction(Action action)
        {
            action();
        }
        public _Result InvokeGUIAction<_Result>(ValueFactory<_Result> action)
        {
            return action();
        }
        public bool IsAborted { get { return false; } }
        public bool ThrowIfCanceled { get { return m_ThrowIfCanceled; } set { m_ThrowIfCanceled = value; } }
        public event ThreadStart Aborted;

        public void ReportTaskProgress(string s = null)
        {
        }

        /// <summary>
        /// Unattended output is a percentage: 30 done of 120 total prints "... 25% ....".
        /// Interactive output is a 60-character bar: 30 of 120 gives 15 dots and 45 spaces. A total
        /// of zero or less prints question marks, or "running" when unattended, and done &gt;=
        /// total prints a full bar. Output errors are ignored.
        /// </summary>
        public void ReportTaskProgress(long done, long total, string s = null)
        {
            try
            {
                if (m_Host.IsUnattended)
                {
                    string str;
                    if (total <= 0 || done >= total)
                        str = "... running ....";
                    else
                    {
                        // Multiplying before dividing, in long arithmetic, keeps integer
                        // precision; 1 of 3 gives 33.
                        int perc = (int)(done * 100 / total);
                        str = string.Format("... {0}% ....", perc);
                    }

                    if (!string.IsNullOrEmpty(s))
                        str = str + " " + s;

                    m_Host.WriteSeqLine(str);
                }
                else
                {
                    if (total <= 0)
                        m_Host.WriteSeqLine("[" + new string('?', MaxChar) + "]");
                    else if (done >= total)
                        m_Host.WriteSeqLine("[" + new string('.', MaxChar) + "]");
                    else
                    {
                        int count = (int)(done * MaxChar / total);
                        m_Host.WriteSeqLine("[" + new string('.', count) + new string(' ', MaxChar - count) + "]");
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Success and failure alike just move on to the next stage.
        /// </summary>
        public void ReportTaskCompletion(bool success)
        {
            CurrentStage++;
        }

        public void SkipCurrentTask()
        {
            CurrentStage++;
        }
    }
    }

    /// <summary>
    /// Owns a file path and deletes the file on Dispose. A missing file or a failed delete is
    /// ignored, so Dispose can be called more than once.
    /// </summary>
    public class TempFileHandle : IDisposable
    {
        public readonly string FilePath;

        public TempFileHandle(string filePath)
        {
            FilePath = filePath;
        }

        public void Dispose()
        {
            try
            {
                File.Delete(FilePath);
            }
            catch
            {
            }
        }

        public override string ToString()
        {
            return FilePath;
        }
    }

    /// <summary>
    /// Shared between InvokeOnSta and the call it posts. On the dispatcher path, timedOut is read
    /// and written only under lock(state).
    /// </summary>
    private class WaitState
    {
        public bool timedOut;
        public ManualResetEvent startedEvent = new ManualResetEvent(false);
        public ManualResetEvent finishedEvent = new ManualResetEvent(false);
    }

    /// <summary>
    /// Lets code on managed thread 1 open nested scopes that hold back deferred callbacks. When the
    /// outermost scope is disposed, the queued callbacks run in order. Defer always goes through
    /// the UI dispatcher first, then queues or runs the callback depending on the depth at that
    /// moment. s_Depth and s_Queue are not locked, so they must only be touched on the dispatcher's
    /// thread.
    /// </summary>
    public static class DeferredCallQueue
    {
        private static int s_Depth;
        private static Queue<ThreadStart> s_Queue = new Queue<ThreadStart>();

        public static IDisposable EnterScope()
        {
            // On any other thread no scope is opened and null is returned. A using statement
            // accepts null, so callers need no check.
            if (Thread.CurrentThread.ManagedThreadId != 1)
                return null;
            return new DeferredScope();
        }

        public static void Defer(ThreadStart callback)
        {
            // With no dispatcher the callback is dropped, because runIfNoDispatcher is false.
            // Exceptions from the callback are swallowed.
            TryBeginInvoke(() =>
            {
                try
                {
                    if (s_Depth != 0)
                        s_Queue.Enqueue(callback);
                    else
                        callback();
                }
                catch
                {
                }
            }, false);
        }

        private class DeferredScope : IDisposable
        {
            public DeferredScope()
            {
                s_Depth++;
            }

            public void Dispose()
            {
                s_Depth--;
                // Callbacks deferred while the queue is draining see depth 0 when they are
                // dispatched, so they run immediately instead of being queued.
                if (s_Depth == 0)
                {
                    while (s_Queue.Count > 0)
                    {
                        ThreadStart callback = s_Queue.Dequeue();
                        try
                        {
                            callback();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }

    public static class AndroidProjectKeys
    {
        public const string AndroidPlatformName = "Android";
        public const string AndroidProjectExtension = ".androidproj";
    }

    public static class MakefileLimits
    {
        public const string MaxItemsPerLineKey = "MaxMakefileItemsPerLine";
    }

    /// <summary>
    /// Parameterless function that returns a value; used by InvokeOnUiThread and InvokeWithResult.
    /// </summary>
    public delegate _Type ResultFunc<_Type>();

    /// <summary>
    /// Chooses how InvokeOnSta runs its action. SpawnThread uses a new STA thread unless the caller
    /// is already STA. DirectCall always uses a new STA thread. DispatcherFirst tries the UI
    /// dispatcher for 200 ms first, and also runs inline on an STA caller.
    /// </summary>
    public enum InvokeMode
    {
        SpawnThread,
        DispatcherFirst,
        DirectCall,
    }
}
