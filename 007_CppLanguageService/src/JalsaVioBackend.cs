/*
 * Connects one C/C++ project to an out-of-process code database and forwards editor requests to
 * it. The constructor builds the source list, default and per-file compiler flags and
 * header-discovery settings from a profile. It then registers a factory in `m_BackendQueue` that
 * creates the remote `GraphModel`, and almost every later call is marshalled through that holder
 * with `ExecuteWithRetry` or `ExecuteAction`. Editor text flows in through `RegisterOpenDocument`
 * and `FlushOpenDocuments`, and it is cached so that `LoadSourceText` serves the open buffer
 * before remote or disk content. An optional background thread scans the project for task comments
 * against an on-disk cache. `Dispose` sets the shutdown flag, releases the remote objects and
 * nulls the queue, and several methods check for that null.
 */
using ZalmeZa;
using GalleRio.CppEngine;
using Microsoft.VisualStudio;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using Microsoft.VisualStudio.TextManager.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Implements `CodeDatabaseBackEnd` for a single project file. Instance state is shared between the
/// UI thread, the comment-scan thread and callbacks run by the backend holder.
/// </summary>
internal class JalsaVioBackend : CodeDatabaseBackEnd, IDisposable
{
    /// <summary>
    /// Directory used as the database key; the task-comment cache file `CommentTasks.dat` is
    /// created inside it.
    /// </summary>
    string m_DatabaseKey;
    /// <summary>
    /// Default flags for C and C++ translation units. They are set in the constructor, can be
    /// replaced by `args=` lines in external source lists, and are replaced again by
    /// `ProjectFlagsChanged`.
    /// </summary>
    CompilerFlagsForJalsaVio _DefaultCFLAGS, _DefaultCPPFLAGS;
    /// <summary>
    /// Per-file flag overrides keyed by normalized absolute path, compared case-insensitively.
    /// `ReparseFiles` updates it in place.
    /// </summary>
    Dictionary<string, CompilerFlagsForJalsaVio> m_PerFileArguments;
    readonly CppLanguageEngine service;
    readonly string[] m_DownloadableHeaderDirectories;
    /// <summary>
    /// Holder for the remote `GraphModel`; every database query goes through it. `Dispose` sets it
    /// to null, so methods that test for null become no-ops after shutdown.
    /// </summary>
    RemoteObjectHolder<GraphModel> m_BackendQueue;
    /// <summary>
    /// `m_OpenProjectFiles` maps project files to an enabled flag. `m_ExternalSourceFiles` is
    /// created lazily by `LoadExternalSourceList` and stays null when the profile names no external
    /// lists.
    /// </summary>
    SourceFileCollection m_OpenProjectFiles, m_ExternalSourceFiles;
    readonly string m_ProjectPath;
    public readonly EngineLogger.ILogScope ProjectBackendLog, HeaderDiscoveryLog, CodeGenerationLog, PreprocessorLog;
    readonly k71 m_CCB;
    readonly List<string> sourceSet;
    readonly JalsaVioProfile.JalsaVioDataBlock _PrebuiltSourceConfiguration;
    public HeaderDiscoveryMode DiscoveryMode;
    readonly k3 _DelayedEventProcessor = new k3();
    public readonly IRemoteFSServerStatisticsObject Statistics;
    CompilerFlagsProvider _FlagParser;
    public readonly DomainSpecificLanguageExtension LanguageExtension;
    public readonly IClangJalsaVioCompatibleProject CompatibleProject;
    Thread m_BackendThread;
    /// <summary>
    /// Set by `Dispose` and polled by the comment-scan thread, which returns as soon as it sees the
    /// flag.
    /// </summary>
    bool m_ShuttingDown;
    /// <summary>
    /// Files opened in the editor that are not project sources; `IsTrackedFile` consults this set
    /// as a last resort. Keys compare case-insensitively.
    /// </summary>
    Dictionary<string, bool> m_OpenSourceFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Documents waiting to have their editor text pushed to the backend. The map is locked on
    /// every access because `FlushOpenDocuments` drains it while other calls add to it or remove
    /// from it.
    /// </summary>
    Dictionary<string, OpenDocument> m_OpenSourceFileMap = new Dictionary<string, OpenDocument>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Latest flushed editor text per path. `LoadSourceText` returns it ahead of disk or remote
    /// content until the document is closed.
    /// </summary>
    Dictionary<string, string> m_OpenSourceFileContents = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Injection point last computed for the main Arduino sketch. `ReportArduinoPrototypes`
    /// forwards it, and closing or flushing the sketch recomputes it.
    /// </summary>
    ArduinoPrototypeLocator.InjectionPoint m_LastReportedArduinoMain;
    /// <summary>
    /// Monotonic counter used by `ScheduleUpdate`, so that only the most recent preprocessing
    /// request does any work.
    /// </summary>
    int m_NextRequestID;
    PerProjectJalsaVioSettings _Settings;
    string[] m_SourceRoots;
    readonly bool _IsVCPPBased;
    a53 _RemoteFSAccessServer;
    public CppLanguageEngine HostInstance
    {
        get
        {
            return service;
        }
    }
    /// <summary>
    /// Turns local paths into absolute ones. URLs (anything containing `://`) and paths that
    /// `GetFullPath` rejects are returned unchanged, because the exception is swallowed.
    /// </summary>
    public static string NormalizePath(string path)
    {
        try
        {
            if (!IsUrl(path))
                return Path.GetFullPath(path);
        }
        catch
        {
        }
        return path;
    }
    /// <summary>
    /// Builds the per-file override map from the profile. Relative entries are resolved against the
    /// project directory, so `src\a.c` under `C:\proj` becomes the key `C:\proj\src\a.c`.
    /// </summary>
    private static Dictionary<string, CompilerFlagsForJalsaVio> CreatePerFilePropertyMap(string projectDir, JalsaVioProfile profile)
    {
        Dictionary<string, CompilerFlagsForJalsaVio> ret = new Dictionary<string, CompilerFlagsForJalsaVio>(StringComparer.InvariantCultureIgnoreCase);
        // A null profile or a missing per-file list yields an empty map rather than null, so later
        // `TryGetValue` calls need no null check.
        if (profile != null && profile.PerFileConfigurations != null)
            foreach (var cfg in profile.PerFileConfigurations)
            {
                try
                {
                    string key = cfg.FilePathRelativeToProject;
                    if (!IsUrl(key))
                        key = NormalizePath(Path.Combine(projectDir, cfg.FilePathRelativeToProject));
                    // A later entry for the same path, differing only in case, overwrites an
                    // earlier one. An entry whose path cannot be combined is skipped silently.
                    ret[key] = cfg.CompilerArgumentsOverride;
                }
                catch
                {
                }
            }
        return ret;
    }
    /// <summary>
    /// Order matters in this constructor. `_FlagParser` must exist before the default flags are
    /// parsed, and `_RemoteFSAccessServer` must be assigned before `StatisticsObject` is created,
    /// because that constructor subscribes to it. It must also be in place before the backend
    /// factory lambda reads it.
    /// </summary>
    public JalsaVioBackend(CppLanguageEngine service, string ProjectPath, string databaseKey, SourceFileCollection sourceFiles, JalsaVioProfile profile, ItemResolver scheduler, IClangJalsaVioCompatibleProject project)
    {
        this.LanguageExtension = project?.LanguageExtension;
        CompatibleProject = project;
        _FlagParser = new CompilerFlagsProvider(service);
        m_CCB = new k71(service.Settings.CodeCompletion.MaxHintLineLength, service.Settings.CodeCompletion.MaxPrecedingCommentLines, service.Settings.CodeCompletion.MaxFollowingCommentLines, service.Settings.CodeCompletion.MaxDeclarationLines);
        // Each download root is normalized to end in exactly one separator, so that
        // `IsDownloadablePath` does plain prefix matching without partial-directory matches.
        m_SourceRoots = profile?.SystemTUDirectoryPrefixes?.Select(EnsureOnlyTrailingSeparator)?.ToArray();
        _IsVCPPBased = profile != null && profile.IsVCPPBased;
        ProjectBackendLog = service.logger.BeginScope(EngineLogger.Component.ProjectBackend, null, false);
        HeaderDiscoveryLog = service.logger.BeginScope(EngineLogger.Component.HeaderDiscovery, null, false);
        CodeGenerationLog = service.logger.BeginScope(EngineLogger.Component.CodeGeneration, null, false);
        PreprocessorLog = service.logger.BeginScope(EngineLogger.Component.Preprocessor, null, false);
        this.service = service;
        // Without a profile, settings fall back to the struct default. The per-project nullable
        // options then defer to the global settings in `GetFormatter`.
        _Settings = profile?.Settings ?? default(PerProjectJalsaVioSettings);
        m_DatabaseKey = databaseKey;
        sourceSet = BuildSourceList(ProjectPath, profile?.ExternalSourceSetFiles);
        _PrebuiltSourceConfiguration = profile?.RawDataBlock;
        // The second argument marks the C (`true`) versus C++ (`false`) flag set.
        _DefaultCFLAGS = _FlagParser.GetFlags(profile?.DefaultCFLAGS, true, null);
        _DefaultCPPFLAGS = _FlagParser.GetFlags(profile?.DefaultCXXFLAGS, false, null);
        m_PerFileArguments = CreatePerFilePropertyMap(Path.GetDirectoryName(ProjectPath), profile);
        m_OpenProjectFiles = sourceFiles;
        m_ProjectPath = ProjectPath;
        // The remote file-system server and the statistics object exist only when a scheduler is
        // supplied. Without one, `Statistics` and `FileSystemSettings` stay null and all paths are
        // read from disk.
        if (scheduler != null)
        {
            _RemoteFSAccessServer = new a53(scheduler, service.Settings.Other.RemoteDirectoryRefreshPeriod);
            _RemoteFSAccessServer.k1(new ThreadStart(OnCachedDirectoriesUpdated));
            Statistics = new StatisticsObject(this);
        }
        m_DownloadableHeaderDirectories = profile?.DownloadablePackageRoots;
        DiscoveryMode = _Settings.DiscoverySettings?.Mode ?? default(HeaderDiscoveryMode);
        // The factory lambda calls `CreateBackend` and passes the current value of
        // `_RemoteFSAccessServer`. The lambda captures `this`, so it reads the field when it runs,
        // not when it is registered.
        m_BackendQueue = new RemoteObjectHolder<GraphModel>(service.engineProxy.manager, () => service.engineProxy.ExecuteWithRetry<GraphModel>(nj2 => CreateBackend(nj2, _RemoteFSAccessServer), CallOptions.Default2), true);
        if (service.Settings.Comments.ScanEntireProjectForComments)
        {
            // A null profile counts as "do not suppress", so whole-project scanning runs whenever
            // the global setting asks for it.
            if (profile != null ? !profile.SuppressTaskScanning : true)
            {
                // The project file collection is copied to an array before the thread starts, so
                // the scan iterates a fixed snapshot.
                var arr = m_OpenProjectFiles.ToArray();
                m_BackendThread = new Thread(() => ScanForTaskComments(arr));
                m_BackendThread.Start();
            }
        }
        // For Arduino projects the prototype injection point is computed from the main sketch
        // first. This is needed because `ReportArduinoPrototypes` reads
        // `m_LastReportedArduinoMain` when it runs on the backend.
        if (LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino)
        {
            try
            {
                var mainFileContents = LoadSourceText(arduino.MainSketchPath);
                m_LastReportedArduinoMain = ArduinoPrototypeLocator.FindInjectionPoint(arduino.MainSketchPath, mainFileContents, arduino.PrototypeMacroName, ProjectBackendLog);
                m_BackendQueue.ExecuteAction(ReportArduinoPrototypes, CallOptions.Default2);
            }
            catch (Exception ex)
            {
                ProjectBackendLog.LogException(ex, "while trying to insert Arduino function prototypes");
            }
        }
    }
    /// <summary>
    /// Returns a `ClangFormatter` for the file, or null when no `.clang-format` file is found and
    /// the effective engine is not ClangFormat. Per-project nullable settings win over the global
    /// ones.
    /// </summary>
    internal ClangFormatter GetFormatter(string p0)
    {
        using (ProjectBackendLog.TrackOperation("Determining code formatting settings for " + p0))
        {
            string explicitClangFormatFile = null;
            bool? localCheckClangFormat = _Settings.CheckForClangFormatFiles;
            bool checkForClangFormat = localCheckClangFormat.HasValue ? localCheckClangFormat.GetValueOrDefault() : service.Settings.FormattingEngine.CheckForClangFormatFiles;
            CppCodeFormattingEngine? localFormattingEngine = _Settings.FormattingEngine;
            CppCodeFormattingEngine formattingEngine = localFormattingEngine.HasValue ? localFormattingEngine.GetValueOrDefault() : service.Settings.FormattingEngine.DefaultFormattingEngine;

            // Walks up from the file's directory and takes the nearest `.clang-format`. For
            // `C:\a\b\x.cpp` it checks `C:\a\b`, then `C:\a`, then `C:\`.
            if (checkForClangFormat && !IsUrl(p0))
            {
                try
                {
                    var dir = Path.GetDirectoryName(p0);
                    for(;;)
                    {
                        var fn = Path.Combine(dir, ".clang-format");
                        if (File.Exists(fn))
                        {
                            explicitClangFormatFile = fn;
                            break;
                        }
                        var parent = Path.GetDirectoryName(dir);
                        // Stops at the root, where `GetDirectoryName` returns null or empty. The
                        // length test also ends the loop if a parent is somehow not shorter, so
                        // the loop cannot spin forever.
                        if (string.IsNullOrEmpty(parent) || parent.Length >= dir.Length)
                            break;
                        dir = parent;
                    }
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying to locate .clang-format file for " + p0);
                }
            }

            // A `.clang-format` file found on disk forces ClangFormat even when the configured
            // engine is different. Without one, only the ClangFormat engine continues past this
            // point.
            if (explicitClangFormatFile == null)
            {
                if (formattingEngine != CppCodeFormattingEngine.ClangFormat)
                    return null;
            }
            
            // The project's explicit style file is resolved relative to the project directory. A
            // missing file is logged through the thrown exception and then ignored.
            if (explicitClangFormatFile == null && !string.IsNullOrEmpty(_Settings.ExplicitClangFormatFile))
            {
                try
                {
                    var rel = Path.Combine(Path.GetDirectoryName(m_ProjectPath), _Settings.ExplicitClangFormatFile);
                    if (!File.Exists(rel))
                    {
                        throw new Exception("Missing " + rel);
                    }
                    explicitClangFormatFile = rel;
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying to check the explicit .clang-format file for " + p0);
                }
            }

            // When neither source supplied a file, `service.settingsSource.e` is used as the
            // configuration path.
            if (explicitClangFormatFile == null)
                explicitClangFormatFile = service.settingsSource.e;

            // The factory obtains a `tc2` through the engine proxy and loads the chosen
            // configuration text into it once. `ClangFormatter.FormatRange` reloads the text only
            // when the file's timestamp changes later.
            return new ClangFormatter(m_BackendQueue.manager, explicitClangFormatFile, () =>
            {
                tc2 formatter = service.engineProxy.ExecuteWithRetry<tc2>(nj2 => nj2.d(), CallOptions.Default2);
                try
                {
                    if (explicitClangFormatFile != null && File.Exists(explicitClangFormatFile))
                    {
                        formatter.a(LoadSourceText(explicitClangFormatFile).Text);
                    }
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying load " + explicitClangFormatFile);
                }
                return formatter;
            });
        }
    }
    private string EnsureOnlyTrailingSeparator(string path)
    {
        if (IsUrl(path))
            return path.TrimEnd('/') + "/";
        return path.TrimEnd('\\') + "\\";
    }
    /// <summary>
    /// Resolves the profile's external source-list files. Rooted paths and URLs are kept as they
    /// are, relative ones are placed under the project directory, and empty entries are skipped. A
    /// null input yields an empty list.
    /// </summary>
    private static List<string> BuildSourceList(string ProjectPath, string[] external)
    {
        List<string> list = new List<string>();

        if (external != null)
            foreach (var elem in external)
                if (!string.IsNullOrEmpty(elem))
                {
                    string path;
                    if (IsUrl(elem) || Path.IsPathRooted(elem))
                        path = elem;
                    else
                        path = Path.Combine(Path.GetDirectoryName(ProjectPath), elem);

                    if (list == null)
                        list = new List<string>();
                    list.Add(path);
                }

        return list;
    }
    /// <summary>
    /// Runs on its own thread. For each file whose timestamp differs from the cached one, it
    /// tokenizes the file and records comments whose first identifier is a configured task keyword.
    /// It then persists the cache and publishes the results on the background dispatcher.
    /// </summary>
    private void ScanForTaskComments(IEnumerable<KeyValuePair<string, bool>> allFiles)
    {
        try
        {
            Tokenizer tokenizer = new Tokenizer((string)null, false);
            // Keywords come from a `;`-separated setting and match case-insensitively. An unset
            // setting gives a set that holds only the empty string.
            HashSet<string> keywords = DataExtensions.ToHashSet((service.Settings.Comments.TaskKeywords ?? "").Split(';'), StringComparer.InvariantCultureIgnoreCase);
            string cacheFile = Path.Combine(m_DatabaseKey, "CommentTasks.dat");

            //Load existing task database for incremental scanning
            Dictionary<string, CommentBasedTaskCollection> taskMap = new Dictionary<string, CommentBasedTaskCollection>();
            try
            {
                if (File.Exists(cacheFile))
                    using (var fs = File.OpenRead(cacheFile))
                        foreach (var tc in ReadTaskCache(fs))
                        {
                            // Cached entries start unmatched. Any entry still unmatched after the
                            // loop belongs to a file that is no longer in the project and is
                            // dropped before saving.
                            tc.Matched = false;
                            taskMap[tc.FilePath] = tc;
                        }
            }
            catch
            {
            }

            service.LogInfo("Scanning source/header files for tasks...");
            int c = 0;
            {
                int total = allFiles.Count();
                int fileNo = 0;
                DateTime lastStatusUpdateTime = DateTime.Now;
                foreach (var wh in allFiles)
                    try
                    {
                        fileNo++;
                        if (m_ShuttingDown)
                            return;
                        // Progress is logged at most about once per second, however many files
                        // there are.
                        if ((DateTime.Now - lastStatusUpdateTime).TotalMilliseconds > 1000)
                        {
                            lastStatusUpdateTime = DateTime.Now;
                            service.LogInfo(string.Format("Scanning {0} ({1}/{2}) for task comments...", wh.Key, fileNo, total));
                        }
                        DateTime updated;
                        // Remote files, detected by `://`, take their timestamp from the remote
                        // file-system server; local files use the last write time. A cache hit
                        // requires an exact timestamp match.
                        if (_RemoteFSAccessServer != null && wh.Key.Contains("://"))
                            updated = _RemoteFSAccessServer.q(wh.Key);
                        else
                            updated = File.GetLastWriteTime(wh.Key);
                        if (taskMap.TryGetValue(wh.Key, out var match) && match.Timestamp == updated)
                        {
                            match.Matched = true;
                            // Tasks reused from the cache still count toward the total reported at
                            // the end.
                            c += match.Tasks.Count;
                            continue;
                        }

                        // The tokenizer state carries across lines, so comments that span several
                        // lines are recognised on their continuation lines.
                        Tokenizer.TokenKind state = Tokenizer.TokenKind.Code;
                        match = new CommentBasedTaskCollection() { FilePath = wh.Key, Matched = true, Timestamp = updated };
                        foreach (var line in LoadSourceText(wh.Key).GetLines())
                        {
                            var tokens = tokenizer.e(line.Text, ref state, true);
                            if (tokens != null)
                            {
                                if (m_ShuttingDown)
                                    return;
                                foreach (var token in tokens.Where(nh => nh.d == Tokenizer.TokenKind.Comment))
                                {
                                    string commentText = line.Text.Substring(token.b, token.f());
                                    int wordStart = -1;
                                    int wordEnd = commentText.Length;
                                    for (int i = 0; i < commentText.Length; i++)
                                    {
                                        if (wordStart == -1 && CppCompletionSource.IsIdentifierChar(commentText[i]))
                                            wordStart = i;
                                        if (wordStart != -1 && !CppCompletionSource.IsIdentifierChar(commentText[i]))
                                        {
                                            wordEnd = i;
                                            break;
                                        }
                                    }

                                    if (wordStart >= 0)
                                    {
                                        string keyword = commentText.Substring(wordStart, wordEnd - wordStart);
                                        if (keywords.Contains(keyword))
                                        {
                                            match.Tasks.Add(new CommentBasedTaskCollection.Task() { Line = line.LineNumber, Character = wordStart + token.b, Text = commentText.Trim(' ', '\t', '*', '/') });
                                            c++;
                                        }
                                    }
                                }
                            }
                        }

                        // Any exception for one file, such as an unreadable file, skips that file
                        // only. It then keeps no entry unless an older cached entry for it had
                        // already been marked matched.
                        taskMap[match.FilePath] = match;
                    }
                    catch
                    {
                    }

                foreach (var extra in taskMap.Where(nh => !nh.Value.Matched).ToArray())
                    taskMap.Remove(extra.Key);
                try
                {
                    using (var fs = File.OpenWrite(cacheFile))
                        WriteTaskCache(fs, taskMap.Values.ToArray());
                }
                catch
                {
                }
                service.LogInfo(string.Format("Found {0} tasks after scanning {1} files.", c, total));
                // Publishing is posted to the background dispatcher. A failure there is swallowed
                // so that it cannot surface on that thread.
                BackgroundDispatcher.w(new ThreadStart(() =>
                {
                    try
                    {
                        service.EngineInstance.e1(ProjectFilePath, taskMap.Values.ToArray());
                    }
                    catch
                    {
                    }
                }), false);
            }
        }
        catch(Exception ex)
        {
            service.LogException(ex, "while trying to scan project for comments");
        }
    }
    /// <summary>
    /// Reads the cache written by `WriteTaskCache`: an `Int32` collection count, then for each
    /// collection its path, a binary `DateTime` and an `Int32` task count, then for each task its
    /// line, character and text. Strings use the `BinaryReader` length prefix.
    /// </summary>
    private static CommentBasedTaskCollection[] ReadTaskCache(Stream stream)
    {
        // `leaveOpen` is `true`, so the caller's `using` closes the file stream.
        using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
        {
            int count = reader.ReadInt32();
            List<CommentBasedTaskCollection> result = new List<CommentBasedTaskCollection>();
            for (int i = 0; i < count; i++)
            {
                var collection = new CommentBasedTaskCollection() { FilePath = reader.ReadString(), Timestamp = DateTime.FromBinary(reader.ReadInt64()) };
                int taskCount = reader.ReadInt32();
                for (int j = 0; j < taskCount; j++)
                    collection.Tasks.Add(new CommentBasedTaskCollection.Task() { Line = reader.ReadInt32(), Character = reader.ReadInt32(), Text = reader.ReadString() });
                result.Add(collection);
            }
            return result.ToArray();
        }
    }
    /// <summary>
    /// Writes the layout that `ReadTaskCache` expects. Null paths and texts are written as empty
    /// strings, because `BinaryWriter` cannot write null.
    /// </summary>
    private static void WriteTaskCache(Stream stream, CommentBasedTaskCollection[] collections)
    {
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(collections.Length);
            foreach (var collection in collections)
            {
                writer.Write(collection.FilePath ?? "");
                writer.Write(collection.Timestamp.ToBinary());
                writer.Write(collection.Tasks.Count);
                foreach (var task in collection.Tasks)
                {
                    writer.Write(task.Line);
                    writer.Write(task.Character);
                    writer.Write(task.Text ?? "");
                }
            }
        }
    }
    /// <summary>
    /// Callback registered with the remote file-system server in the constructor; it forwards to
    /// the backend. Exceptions are swallowed because the caller is the server's notification path.
    /// </summary>
    private void OnCachedDirectoriesUpdated()
    {
        try
        {
            m_BackendQueue.ExecuteAction(nj2 => nj2.c3(), CallOptions.Default2);
        }
        catch
        {
        }
    }
    public bool IsFileInProject(FileIdentity file)
    {
        return m_BackendQueue.ExecuteWithRetry<bool>(nj2 => nj2.h3(file), CallOptions.Default2);
    }
    private bool IsSourceFileSupported(string filePath)
    {
        return service.IsEnabledSource(Path.GetExtension(filePath));
    }
    /// <summary>
    /// Factory for the remote backend. The external source lists are loaded first because `args=`
    /// lines can replace `_DefaultCFLAGS` and `_DefaultCPPFLAGS` before they are passed to
    /// `factory.u`. Loading also fills `m_ExternalSourceFiles`, which decides which project files
    /// are skipped below.
    /// </summary>
    private GraphModel CreateBackend(MemoryStatistics factory, a53 remoteFS)
    {
        List<KeyValuePair<string, CompilerFlagsForJalsaVio>> externalSources = LoadExternalSourceList();
        var backend = factory.u(m_DatabaseKey, _DefaultCFLAGS?.ToArray(), _DefaultCPPFLAGS?.ToArray(), remoteFS?.h1(), Path.GetFileNameWithoutExtension(m_ProjectPath), service.useBackgroundThread, LanguageExtension is DomainSpecificLanguageExtension.Arduino);
        // A prebuilt configuration block is used only when all three of its tables are present. In
        // that case the per-file flag computation below is skipped entirely.
        if (_PrebuiltSourceConfiguration?.ArgumentTable != null && _PrebuiltSourceConfiguration?.Data != null && _PrebuiltSourceConfiguration?.StringTable != null)
        {
            using (ProjectBackendLog.TrackOperation("Reporting pre-built source configuration block to Clang engine..."))
                backend.u2(new GraphModel.d()
                {
                    b = _PrebuiltSourceConfiguration.ArgumentTable,
                    c = _PrebuiltSourceConfiguration.StringTable,
                    a = _PrebuiltSourceConfiguration.Data,
                });
        }
        else
        {
            using (ProjectBackendLog.TrackOperation(string.Format("Reporting {0} + {1} extra sources to Clang engine...", m_OpenProjectFiles?.Count ?? 0, externalSources?.Count ?? 0)))
            {
                var localFilters = _FlagParser.GetFilters();
                rr2.a sourceBuilder = new rr2.a();

                if (m_OpenProjectFiles != null)
                    foreach (var file in m_OpenProjectFiles)
                        if (file.Value)
                            if (externalSources == null || m_ExternalSourceFiles == null || !m_ExternalSourceFiles.ContainsKey(file.Key))
                            {
                                CompilerFlagsForJalsaVio flags = null;
                                m_PerFileArguments?.TryGetValue(file.Key, out flags);
                                // Files ending in `.c` (case-insensitive) get the C defaults; all
                                // others get the C++ defaults. Any per-file override is passed in
                                // so that `GetFlags` can combine it with the filters.
                                flags = _FlagParser.GetFlags(flags, file.Key.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase), localFilters);
                                if (IsSourceFileSupported(file.Key))
                                    sourceBuilder.h(file.Key, flags);
                            }

                if (externalSources != null)
                {
                    ProjectBackendLog.LogInfoFormat("Adding {0} external source files from {1} external files", externalSources.Count, sourceSet == null ? 0 : sourceSet.Count);
                    foreach (var item in externalSources)
                        sourceBuilder.h(item.Key, item.Value);
                }
                backend.u2(sourceBuilder.e());
            }
        }

        // The flag parser cache is cleared once all sources are reported, so later flag changes
        // are parsed afresh.
        _FlagParser.ClearCache();
        ApplyIndexingSettings(backend);

        var discoverySettings = _Settings.DiscoverySettings ?? new HeaderDiscoverySettings();
        // Header discovery needs both the per-project mode and the global switch. When either is
        // off, the discovery calls below are never made.
        if (this.DiscoveryMode != HeaderDiscoveryMode.DisableDiscovery && service.Settings.Other.EnableHeaderDiscovery)
        {
            List<string> headerSearchDirs = new List<string>();
            if (discoverySettings.SearchInProjectDir)
                headerSearchDirs.Add(Path.GetDirectoryName(ProjectFilePath));
            if (discoverySettings.ExtraSearchDirs != null)
                headerSearchDirs.AddRange(discoverySettings.ExtraSearchDirs);

            backend.a4(true, headerSearchDirs.ToArray(), discoverySettings.SearchInSourceDirs, discoverySettings.SearchInIncludeSubdirs, m_DownloadableHeaderDirectories);
            backend.c(true, discoverySettings.IgnoredHeaders, false);
            backend.c(false, discoverySettings.IgnoredDirs, false);
        }

        // Without a remote file-system server, `backend.h1` is called at once. Otherwise it is
        // handed to `remoteFS.r` as a `ThreadStart`.
        if (remoteFS == null)
            backend.h1();
        else
            remoteFS.r(new ThreadStart(backend.h1));

        // Extra keywords come from a `;`-separated setting with empty items removed, so `"a;;b"`
        // sends `["a","b"]`.
        backend.a(DataExtensions.ArrayWhere((service.Settings.CodeCompletion.ExtraSuggestedCPPKeywords ?? "").Split(';'), nh => !string.IsNullOrEmpty(nh)));
        return backend;
    }
    /// <summary>
    /// `a` selects `PathUtilities.a` for remote URL bases; otherwise `Path.Combine` is used.
    /// </summary>
    private static string CombinePath(string c, string b1, bool a)
    {
        if (a)
            return PathUtilities.a(c, b1);
        else
            return Path.Combine(c, b1);
    }

    /// <summary>
    /// Parses each external list file line by line. `basedir=` sets the directory for later lines,
    /// and `args=` replaces both default flag sets. `path` adds a file with no flags, `path|args`
    /// adds one with its own flags, and `path|+args` builds its flags from the extra arguments plus
    /// the C or C++ defaults. `$(ProjectDir)` expands to the current base directory.
    /// </summary>
    private List<KeyValuePair<string, CompilerFlagsForJalsaVio>> LoadExternalSourceList()
    {
        List<KeyValuePair<string, CompilerFlagsForJalsaVio>> result = null;

        // With no list files, the result stays null; `CreateBackend` treats null as "no external
        // sources".
        foreach (var listFilePath in sourceSet.EnsureNotNull())
            try
            {
                if (result == null)
                    result = new List<KeyValuePair<string, CompilerFlagsForJalsaVio>>();

                if (m_ExternalSourceFiles == null)
                    m_ExternalSourceFiles = new SourceFileCollection();

                string dir = Path.GetDirectoryName(listFilePath);
                bool dirIsRemoteURL = false;
                foreach (var line in File.ReadAllLines(listFilePath))
                {
                    if (line.StartsWith("basedir="))
                    {
                        // The 8 characters of `basedir=` are dropped. A URL base switches
                        // `CombinePath` to URL joining for the following lines.
                        dir = line.Substring(8);
                        dirIsRemoteURL = IsUrl(dir);
                    }
                    else if (line.StartsWith("args="))
                    {
                        // Both defaults become the same flag set. Arguments are split on single
                        // spaces, so quoted arguments that contain spaces are not kept together.
                        _DefaultCFLAGS = _DefaultCPPFLAGS = new CompilerFlagsForJalsaVio(line.Substring(5).Replace("$(ProjectDir)", dir).Split(' '));
                    }
                    else
                    {
                        int idx = line.IndexOf('|');
                        KeyValuePair<string, CompilerFlagsForJalsaVio> newEntry;

                        if (idx == -1)
                            newEntry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(CombinePath(dir, line, dirIsRemoteURL), null);
                        else if (line.Length > idx + 1 && line[idx + 1] == '+')
                        {
                            string path = CombinePath(dir, line.Substring(0, idx), dirIsRemoteURL);
                            var cfg = path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) ? _DefaultCFLAGS : _DefaultCPPFLAGS;
                            newEntry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(path, new CompilerFlagsForJalsaVio(line.Substring(idx + 2).Replace("$(ProjectDir)", dir).Split(' '), cfg));
                        }
                        else
                            newEntry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(CombinePath(dir, line.Substring(0, idx), dirIsRemoteURL), new CompilerFlagsForJalsaVio(line.Substring(idx + 1).Replace("$(ProjectDir)", dir).Split(' ')));
                        result.Add(newEntry);
                        // Every listed path is recorded, so `CreateBackend` and `IsTrackedFile`
                        // treat it as an external source.
                        m_ExternalSourceFiles[newEntry.Key] = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectBackendLog.LogException(ex, "while trying to load source file list from " + listFilePath);
            }

        return result;
    }

    public void RetryHeaderDiscovery()
    {
        try
        {
            service.engineProxy.ExecuteAction(nj2 => nj2.t(), CallOptions.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to retry header discovery");
        }
    }
    /// <summary>
    /// Always calls `h1` on the engine proxy. With `cancelAll` it also sends `a4` with `false` and
    /// nulls to the project backend, the same call `CreateBackend` makes with `true` and the search
    /// directories.
    /// </summary>
    public void CancelHeaderSearch(bool cancelAll)
    {
        try
        {
            service.engineProxy.ExecuteAction(nj2 => nj2.h1(), CallOptions.Default2);
            if (cancelAll)
                m_BackendQueue.ExecuteAction(nj2 => nj2.a4(false, null, false, false, null), CallOptions.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to cancel header search");
        }
    }

    /// <summary>
    /// The three header-discovery mutators below wrap void backend calls in
    /// `ExecuteWithRetry&lt;int&gt;` returning 0, and log failures instead of throwing.
    /// </summary>
    public void UpdateIgnoredHeaders(bool enable, string[] ignoredHeaders, bool includeSubdirectories)
    {
        try
        {
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.c(enable, ignoredHeaders, includeSubdirectories);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to update ignored header list");
        }
    }

    public void AddHeaderDiscoveryDirectory(string directory, bool recursive)
    {
        try
        {
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.t3(directory, recursive);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to add a new header discovery directory");
        }
    }

    public void ReportTranslationUnitChange(FileIdentity file, string filePath)
    {
        try
        {
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.z1(file, filePath, true);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to report TU change");
        }
    }

    /// <summary>
    /// Copies indexing settings from the global and per-project settings into a copy of `vu2.d` and
    /// sends it with `u1`. It runs when the backend is created and again after
    /// `UpdateProjectSettings`.
    /// </summary>
    private void ApplyIndexingSettings(GraphModel backend)
    {
        vu2 indexSettings = vu2.d;
        indexSettings.f.a = service.Settings.Indexing.PrecompiledHeaders.MaxPrecompiledHeadersPerFile;
        indexSettings.f.d = service.Settings.Indexing.PrecompiledHeaders.PrecompiledHeaderRefThreshold;
        indexSettings.f.e = service.Settings.Indexing.PrecompiledHeaders.PreambleThresholdInSeconds;
        indexSettings.f.b = mw2.Auto;

        indexSettings.b.f = service.Settings.Indexing.GlobalCache.EnableMultithreadedParsing;
        indexSettings.b.i = service.Settings.Indexing.GlobalCache.MinValidFileFractionPerChunk;
        indexSettings.b.j = service.Settings.Indexing.GlobalCache.MinCoverageForFirstChunk;
        indexSettings.b.b = service.Settings.Indexing.GlobalCache.MinFilesInLinkedChunk;
        indexSettings.b.a = service.Settings.Indexing.GlobalCache.DefinitionLinkerMemorySoftLimitMB;
        indexSettings.b.c = service.Settings.Indexing.GlobalCache.MaxParseThreads;

        indexSettings.b.e = service.Settings.Indexing.GlobalCache.MultiThreadParserMemoryLimit;

        // Each option either sets or clears its bit, so reapplying after a change can switch a
        // feature off as well as on.
        if (service.Settings.Indexing.GlobalCache.IndexSymbolDefinitions)
            indexSettings.c |= FileHandle.Definitions;
        else
            indexSettings.c &= ~FileHandle.Definitions;

        if (service.Settings.Indexing.GlobalCache.IndexSymbolReferences)
            indexSettings.c |= FileHandle.References;
        else
            indexSettings.c &= ~FileHandle.References;
        if (service.Settings.Indexing.GlobalCache.IndexMacroReferences)
            indexSettings.c |= FileHandle.MacroReferences;
        else
            indexSettings.c &= ~FileHandle.MacroReferences;
        if (service.Settings.Indexing.GlobalCache.IndexInheritanceTree)
            indexSettings.c |= FileHandle.InheritanceTree;
        else
            indexSettings.c &= ~FileHandle.InheritanceTree;
        if (service.Settings.Indexing.GlobalCache.IndexOverrideTree)
            indexSettings.c |= FileHandle.OverrideTree;
        else
            indexSettings.c &= ~FileHandle.OverrideTree;
        if (service.Settings.Indexing.GlobalCache.IndexDataUses)
            indexSettings.c |= FileHandle.DataUses;
        else
            indexSettings.c &= ~FileHandle.DataUses;
        if (service.Settings.Indexing.GlobalCache.IndexCallTree)
            indexSettings.c |= FileHandle.CallTree;
        else
            indexSettings.c &= ~FileHandle.CallTree;
        if (service.Settings.Indexing.GlobalCache.IndexFunctionPointerAssignments)
            indexSettings.c |= FileHandle.FunctionPointerAssignments;
        else
            indexSettings.c &= ~FileHandle.FunctionPointerAssignments;

        indexSettings.e = service.Settings.Indexing.GlobalCache.RecordUnverifiedCalls;

        indexSettings.g = _Settings.HideErrorsInSystemHeaders;
        indexSettings.h = _Settings.ShowVariableSizes;
        backend.u1(indexSettings, service.Settings.Indexing.Other.EnableHeaderFileOptimization, service.Settings.Other.DiagnoseTULookup);

        // The IntelliSense-only PCH path is relative to the project directory. A missing file is
        // logged as an error and skipped, after the indexing settings have already been sent.
        if (!_Settings.IntelliSenseOnlyPCH.IsNullOrEmpty())
        {
            string pchFile = Path.Combine(Path.GetDirectoryName(m_ProjectPath), _Settings.IntelliSenseOnlyPCH);
            if (!File.Exists(pchFile))
            {
                service.LogMessage("IntelliSense-only PCH file (" + pchFile + ") does not exist", EngineLogger.EntryType.Error);
                return;
            }

            backend.x(pchFile);
        }
    }

    /// <summary>
    /// Flags are normalized and stored inside the backend call, so the new defaults are saved
    /// together with the remote update. Reparsing tracked files is then posted to the UI thread.
    /// </summary>
    public void ProjectFlagsChanged(CompilerFlagsForJalsaVio cflags, CompilerFlagsForJalsaVio flags)
    {
        m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
        {
            cflags = _FlagParser.GetFlags(cflags, true, null);
            flags = _FlagParser.GetFlags(flags, false, null);
            _DefaultCFLAGS = cflags;
            _DefaultCPPFLAGS = flags;
            nj2.x2(cflags?.ToArray(), flags?.ToArray());
            return 0;
        }, CallOptions.Default2);

        service.PostToUi(new ThreadStart(RefreshSetOfOpenFiles));
    }
    private void RefreshSetOfOpenFiles()
    {
        try
        {
            // Every file accepted by `IsTrackedFile` is passed to `b3`, with `LogReparse` as the
            // callback.
            service.EngineInstance.b3(new dl2(IsTrackedFile), new zd(LogReparse));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle project flag changes for " + m_ProjectPath);
        }
    }

    public string[] GetSourceFiles()
    {
        // Returns the keys of project files whose flag is `true`.
        return Enumerables.q<string>(Enumerables.n<KeyValuePair<string, bool>, string>(m_OpenProjectFiles, nh => nh.Key, nh => nh.Value));
    }

    /// <summary>
    /// Stores new per-file flags and sends them to the backend. It then reparses only the paths
    /// just updated, matched case-insensitively against their normalized form. A null list is
    /// ignored.
    /// </summary>
    public void ReparseFiles(List<KeyValuePair<string, CompilerFlagsForJalsaVio>> entries)
    {
        if (entries == null)
            return;

        try
        {
            HashSet<string> paths = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            m_BackendQueue.ExecuteAction(nj2 =>
            {
                foreach (var kv in entries)
                {
                    try
                    {
                        string path = NormalizePath(kv.Key);
                        var flags = kv.Value;
                        paths.Add(path);
                        bool tuIsC = path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
                        flags = _FlagParser.GetFlags(flags, tuIsC, null);
                        m_PerFileArguments[path] = flags;
                        // When the backend rejects an update because the file is not in the
                        // project, only a warning is logged. The override is still kept in
                        // `m_PerFileArguments`.
                        if (!nj2.y(path, flags?.ToArray()))
                            ProjectBackendLog.LogWarningFormat("Cannot update arguments for {0}: file not in project", path);
                    }
                    catch (Exception ex)
                    {
                        ProjectBackendLog.LogException(ex, null);
                    }
                }
            }, CallOptions.Default2);

            service.EngineInstance.b3(new dl2(paths.Contains), new zd(LogReparse));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, null);
        }
    }

    /// <summary>
    /// With `addToDB` false, or for an extension the service does not enable, nothing is sent.
    /// </summary>
    public void AttachFile(string filePath, bool addToDB)
    {
        try
        {
            if (addToDB && IsSourceFileSupported(filePath))
                m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
                {
                    nj2.w(filePath, null);
                    return 0;
                }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to attach a new file to a project");
        }
    }

    public void RemoveFile(string filePath)
    {
        try
        {
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.i3(filePath);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to remove a file from a project");
        }
    }

    /// <summary>
    /// Extra files join the open-file set so that `IsTrackedFile` accepts them. `y1` is then called
    /// twice, with `IsTrackedFile` as the filter: once for the snippet provider and once for a
    /// fixed GUID.
    /// </summary>
    public void HookOpenFiles(List<string> extraFiles)
    {
        try
        {
            if (extraFiles != null)
                foreach (var file in extraFiles)
                    m_OpenSourceFiles[file] = true;

            service.EngineInstance.y1(CppLanguageEngine.SnippetProviderId, typeof(CppLanguageEngine).GUID, new dl2(IsTrackedFile), new zd(LogVCPPServiceReplaced));
            service.EngineInstance.y1(new Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8"), typeof(CppLanguageEngine).GUID, new dl2(IsTrackedFile), new zd(LogVisualGDBServiceReplaced));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to hook previously open files belonging to " + m_ProjectPath);
        }
    }
    /// <summary>
    /// A path is tracked when it is a project file, an external source or an open non-project file.
    /// All three lookups ignore case.
    /// </summary>
    private bool IsTrackedFile(string path)
    {
        if (!m_OpenProjectFiles.ContainsKey(path))
            if (m_ExternalSourceFiles == null || !m_ExternalSourceFiles.ContainsKey(path))
                return m_OpenSourceFiles.ContainsKey(path);
        return true;
    }
    /// <summary>
    /// `y1` is called with the GUIDs in reverse order, for VC++-based profiles only. Failures are
    /// logged so that the rest of the shutdown still runs.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (_IsVCPPBased)
                service.EngineInstance.y1(typeof(CppLanguageEngine).GUID, CppLanguageEngine.SnippetProviderId, new dl2(IsTrackedFile), new zd(LogVCPPServiceRestored));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to unhook open files belonging to " + m_ProjectPath);
        }
        // Set early so that the comment-scan thread stops at its next check.
        m_ShuttingDown = true;
        _RemoteFSAccessServer?.Dispose();
        _RemoteFSAccessServer = null;
        m_BackendQueue?.TryRelease();
        // Later calls that test `m_BackendQueue` for null return quietly. Calls that use it
        // without a test fail with a null reference instead.
        m_BackendQueue = null;
        // Passes null where the comment scan passes its task collections.
        service.EngineInstance.e1(ProjectFilePath, null);

        _DelayedEventProcessor.Dispose();
    } 

    /// <summary>
    /// Only open files cause a backend call; notifications for closed files are dropped before the
    /// lambda runs.
    /// </summary>
    public void NotifyFileChanged(string filePath, bool isOpen)
    {
        if (isOpen)
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                if (isOpen && IsSourceFileSupported(filePath))
                    nj2.w(filePath, null);
                else
                    nj2.i3(filePath);
                return 0;
            }, CallOptions.Default2);
    }

    /// <summary>
    /// `transient` is inverted before it is passed on. The default arguments ask the backend to
    /// refresh and to wait.
    /// </summary>
    public SearchProgress LookupTranslationUnit(string filePath, bool transient, FileIdentity master, bool forceRefresh = true, bool wait = true)
    {
        return m_BackendQueue.ExecuteWithRetry<SearchProgress>(nj2 => nj2.o3(filePath, true, !transient, false, master, forceRefresh, wait), CallOptions.Default2);
    }

    /// <summary>
    /// Looks up the translation unit using the active session's master TU when there is one. Lookup
    /// errors are logged and give null. A non-project file is still recorded as open, even when the
    /// lookup fails.
    /// </summary>
    public ParseContext GetTranslationUnit(string filePath, bool transient)
    {
        SearchProgress progress = null;
        try
        {
            SourceFileSession session = HostInstance.EngineInstance.k1() as SourceFileSession;
            progress = LookupTranslationUnit(filePath, transient, session?.MasterTu ?? default(FileIdentity), true, true);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to lookup a TU for " + filePath);
        }
        if (!m_OpenProjectFiles.ContainsKey(filePath))
            m_OpenSourceFiles[filePath] = true;
        if (progress == null)
            return null;
        return new SourceFileSession(service, m_ProjectPath, this, filePath, progress);
    }

    /// <summary>
    /// Polls the lookup once inside the backend call with 100 as the argument. If `result.b()` is
    /// false and `progress.c()` is true, it shows `HeaderLookupProgressForm` for the same progress
    /// and polls again before returning.
    /// </summary>
    public FileIdentity LookupSourceFile(string filePath, bool transient, FileIdentity master, out bool isValid)
    {
        FileIdentity result = default(FileIdentity);
        bool valid = false;
        SearchProgress progress = m_BackendQueue.ExecuteWithRetry<SearchProgress>(nj2 =>
        {
            SearchProgress p = nj2.o3(filePath, true, !transient, false, master, true, true);
            p.y(100, out result, out valid);
            return p;
        }, CallOptions.Default2);
        if (!result.b() && progress.c())
        {
            HeaderLookupProgressForm.Show(filePath, progress);
            progress.y(100, out result, out valid);
        }
        isValid = valid;
        return result;
    }

    public FileIdentity GetFileHandle(string filePath)
    {
        return m_BackendQueue.ExecuteWithRetry<FileIdentity>(nj2 => nj2.g2(filePath), CallOptions.Default2);
    }

    /// <summary>
    /// Boolean options are OR-ed onto `s4.Basic`. Immediate completion text takes precedence over
    /// `overrideText`, and the `SymbolTable` receives the text and the adjusted position only in
    /// the immediate case.
    /// </summary>
    internal SymbolTable GetCompletionContext(FileIdentity file, string filePath, int line, int column, bool extended, bool members, bool declarations, ImmediateCompletionInfo immediate, string overrideText = null)
    {
        s4 flags = s4.Basic;
        if (extended)
            flags |= s4.Extended;
        if (members)
            flags |= s4.Members;
        if (declarations)
            flags |= s4.Declarations;
        NoOpUtilities.DoNothing();
        string text = null;
        int lineBase = 0;
        int columnBase = 0;
        if (immediate != null)
            text = BuildImmediateCompletionText(filePath, ref line, ref column, immediate, out lineBase, out columnBase);
        else if (overrideText != null)
            text = overrideText;

        ka2 result = m_BackendQueue.ExecuteWithRetry<ka2>(nj2 => nj2.h2(file, filePath, line, column, (int)flags, text), CallOptions.Default2);
        if (result == null)
            return null;
        if (immediate == null || text == null)
            return new SymbolTable(result, null, -1, -1);
        return new SymbolTable(result, text, line, column);
    }

    private string BuildImmediateCompletionText(string filePath, ref int line, ref int column, ImmediateCompletionInfo info, out int lineBase, out int columnBase)
    {
        SourceText source = LoadSourceText(filePath);
        int originalColumn = column;
        if (info.Location.Valid)
        {
            lineBase = info.Location.Line;
            columnBase = info.Location.CharOffset;
        }
        else
        {
            lineBase = info.FallbackLine;
            columnBase = 0;
        }
        // `GetLineStart` returns the text length for a line past the end, so only a column that
        // overshoots the last line can exceed the length and trigger the exception.
        int offset = source.GetLineStart(lineBase) + columnBase;
        if (offset > source.Text.Length)
            throw new Exception("Invalid immediate completion location");
        string text = source.Text.Substring(0, offset) + info.Text + "\r\n\r\n\r\n";
        line = lineBase;
        column = columnBase + Math.Min(originalColumn, info.Text.Length);
        return text;
    }

    /// <summary>
    /// Uses the same virtual buffer as completion. Afterwards `g` and `d`, when non-zero, are
    /// reduced by `lineBase`. If either then equals 1, its partner (`h` or `i`) is reduced by
    /// `columnBase`. With `lineBase` 40 and `columnBase` 8, `g` = 41 and `h` = 15 become 1 and 7.
    /// </summary>
    public eh1 GetArgumentHints(FileIdentity file, string filePath, int line, int column, ImmediateCompletionInfo immediate)
    {
        bool resolveTemplates = service.Settings.ArgumentHints.ResolveTemplateTypes;
        bool qualifyTypedefs = service.Settings.ArgumentHints.QualifyTypedefs;
        string text = null;
        int lineBase = 0;
        int columnBase = 0;
        if (immediate != null)
            text = BuildImmediateCompletionText(filePath, ref line, ref column, immediate, out lineBase, out columnBase);

        eh1 result = m_BackendQueue.ExecuteWithRetry<eh1>(nj2 => nj2.z2(file, filePath, line, column, resolveTemplates, qualifyTypedefs, text), CallOptions.Default2);
        if (text != null)
        {
            if (result.g != 0)
            {
                result.g -= lineBase;
                if (result.g == 1)
                    result.h -= columnBase;
            }
            if (result.d != 0)
            {
                result.d -= lineBase;
                if (result.d == 1)
                    result.i -= columnBase;
            }
        }
        return result;
    }

    public CompletionCandidate[] GetCompletions(FileIdentity file, string filePath, IndexSession parser, SourceCoordinates position, Tokenizer.TokenKind kind, string prefix, bool verbose, ResolveMode mode, SearchOptions options)
    {
        // In a preprocessor directive, `ResolveMode.Preprocessor` is added. Any token other than
        // an identifier drops the prefix, so the backend returns results unfiltered.
        if (kind == Tokenizer.TokenKind.PreprocessorDirective)
            mode |= ResolveMode.Preprocessor;
        else if (kind != Tokenizer.TokenKind.Identifier)
            prefix = null;
        NoOpUtilities.DoNothing();
        return m_BackendQueue.ExecuteWithRetry<CompletionCandidate[]>(nj2 =>
        {
            // Both a mapped offset from the parser's source and a UTF-8 byte offset are sent. When
            // the file cannot be loaded, the byte offset falls back to the mapped one.
            int offset = parser.Source.b1(position, SourceChangeTracker.MappingMode.Default);
            int byteOffset = LoadSourceText(filePath)?.GetByteOffset(position) ?? offset;
            NodeUpdate[] items = nj2.v1(file, filePath, offset, prefix, (int)mode, parser.GetIndex(), byteOffset);
            // An empty or null backend answer returns null, not an empty array.
            if (items == null || items.Length < 1)
                return null;
            CompletionCandidate[] result = new CompletionCandidate[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                GraphModel.SymbolLookupResult symbol = parser.GetIndex().a(items[i], filePath, verbose, (int)options);
                result[i] = new CompletionCandidate() { Item = items[i] };
                if (symbol != null)
                    result[i].Parameters = symbol.e();
            }
            return result;
        }, CallOptions.Default2);
    }

    /// <summary>
    /// Fetches completion candidates for the name first. Unless the mode is
    /// `TargetEntityDescription`, a matching macro is shown as its preprocessed line, its
    /// preprocessed invocation or its raw definition. Otherwise, or when no tip is produced, the
    /// declaration tooltips for matching symbols are merged.
    /// </summary>
    public k71.ObjectHandle GetMacroTip(FileIdentity file, string filePath, IndexSession parser, SourceCoordinates position, Tokenizer.TokenKind kind, string name, SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, out CompletionCandidate[] candidates)
    {
        candidates = GetCompletions(file, filePath, parser, position, kind, name, true, ResolveMode.None, SearchOptions.None);
        NoOpUtilities.DoNothing();
        if (service.Settings.CodeCompletion.PreprocessorMacroTipMode != CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.TargetEntityDescription && !string.IsNullOrEmpty(name))
        {
            CompletionCandidate macro = candidates?.FirstOrDefault(nh => nh.IsMacro && nh.Item.k == name);
            if (macro != null && macro.Item.g != null)
            {
                SourceText source = LoadSourceText(filePath);
                switch (service.Settings.CodeCompletion.PreprocessorMacroTipMode)
                {
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedLine:
                        // An empty span on the current line; `PreprocessText` widens it to the
                        // whole line.
                        SourceSpan lineSpan = new SourceSpan(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, 0));
                        ParseTree.DirectiveLine[] lines = PreprocessText(parser, filePath, source, lineSpan, null, false);
                        if (lines != null && lines.Length != 0)
                            return k71.ObjectHandle.a(k03.k(lines, false));
                        break;
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedValue:
                        // The invocation text is extracted on the background dispatcher. A null
                        // result, meaning no expression, falls through to the symbol tooltips.
                        string expression = BackgroundDispatcher.b1<string>(new BackgroundDispatcher.c2<string>(() => ExtractMacroInvocation(name, position, session, buffer, source)), false);
                        if (expression != null)
                            return k71.ObjectHandle.a(service.PreprocessExpressionCore(expression, filePath, position.Line, session, false));
                        break;
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.MacroDefinition:
                        SourceText definitionSource = LoadSourceText(macro.Item.g);
                        int definitionOffset = definitionSource.ToByteOffset(macro.Item.e);
                        StringBuilder definition = new StringBuilder();
                        bool inDefinition = false;
                        // Collects the line that holds the definition and each following line
                        // while the previous one ends with a backslash. `#define MAX(a,b) \`
                        // followed by `((a)>(b)?(a):(b))` gives two lines.
                        foreach (var line in definitionSource.GetLines())
                        {
                            if (!inDefinition && definitionOffset >= line.Offset && definitionOffset < line.Offset + line.Text.Length)
                                inDefinition = true;
                            if (inDefinition)
                            {
                                definition.AppendLine(line.Text.TrimEnd());
                                if (!line.Text.TrimEnd().EndsWith("\\"))
                                    break;
                            }
                        }
                        return k71.ObjectHandle.a(definition.ToString().TrimEnd('\r', '\n'));
                }
            }
        }

        SymbolTable symbols = GetCompletionContext(file, filePath, position.Line, position.CharOffset, false, false, true, null, null);
        if (symbols == null || symbols.m() == 0)
            return null;

        // Maps each candidate's short name to its index. The display name loses a trailing
        // argument list and template list, then everything up to the last `::`, so
        // `ns::Foo::bar(int)` becomes `bar`. With duplicate short names, the last candidate wins.
        Dictionary<string, int> candidateIndexes = new Dictionary<string, int>();
        if (candidates != null)
        {
            for (int i = 0; i < candidates.Length; i++)
            {
                string displayName = candidates[i].DisplayName;
                if (string.IsNullOrEmpty(displayName))
                    continue;
                string shortName = null;
                if (displayName.EndsWith(")"))
                {
                    int depth = 0;
                    for (int j = displayName.Length - 2; j >= 0; j--)
                    {
                        if (displayName[j] == ')')
                            depth++;
                        else if (displayName[j] == '(')
                        {
                            if (--depth <= 0)
                            {
                                displayName = displayName.Substring(0, j);
                                break;
                            }
                        }
                    }
                }
                if (displayName.EndsWith(">"))
                {
                    int depth = 0;
                    for (int j = displayName.Length - 2; j >= 0; j--)
                    {
                        if (displayName[j] == '>')
                            depth++;
                        else if (displayName[j] == '<')
                        {
                            if (--depth <= 0)
                            {
                                displayName = displayName.Substring(0, j);
                                break;
                            }
                        }
                    }
                }
                int scopeIndex = displayName.LastIndexOf("::");
                if (scopeIndex == -1)
                    shortName = displayName;
                else
                    shortName = displayName.Substring(scopeIndex + 2);
                candidateIndexes[shortName] = i;
            }
        }

        k71.ObjectHandle result = null;
        for (int count = symbols.m(), i = 0; i < count; i++)
        {
            string signature = null;
            // Without candidates, symbols must match the requested name exactly, with the length
            // checked first as a quick reject. With candidates, the short-name map picks both the
            // match and the signature passed to `FormatTooltip`.
            if (candidates == null || candidates.Length == 0)
            {
                if (symbols.j[i].a != name.Length)
                    continue;
                if (symbols.h(i) != name)
                    continue;
            }
            else
            {
                int index;
                if (!candidateIndexes.TryGetValue(symbols.h(i), out index))
                    continue;
                signature = candidates[index].Item.k;
            }
            ExpansionInfo info;
            k71.ObjectHandle tip = FormatTooltip(filePath, position.Line, position.CharOffset, false, symbols, i, false, out info, signature, false);
            if (tip != null)
            {
                // The first tip becomes the result and later ones are passed to its `b` method.
                if (result == null)
                    result = tip;
                else
                    result.b(tip);
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the macro name plus any balanced argument list, up to the start of the next token.
    /// For `FOO(a, (b)) + 1` the scan ends at `+`, so the text is `FOO(a, (b)) ` with the space.
    /// For an object-like macro it ends at the token after the name.
    /// </summary>
    private string ExtractMacroInvocation(string name, SourceCoordinates position, SourceFileSession session, Microsoft.VisualStudio.Package.Source buffer, SourceText source)
    {
        SourceCoordinates end = position.AddChars(name.Length);
        using (DirectiveUtilities.LineTokenizer tokenizer = new DirectiveUtilities.LineTokenizer(session, source.Text, position.Line, position.CharOffset, buffer))
        {
            int depth = 0;
            // `Skip(1)` drops the first token, which starts at the macro position. If no further
            // token appears, `end` stays at name start plus name length.
            foreach (DirectiveUtilities.TokenPosition token in tokenizer.EnumerateTokens(true, position.CharOffset, -1, false).Skip(1))
            {
                string text = tokenizer.GetTokenText(token);
                if (text == "(")
                    depth++;
                else
                {
                    if (text == ")")
                    {
                        if (depth-- > 0)
                            continue;
                        end = new SourceCoordinates(token.Line, token.Token.b);
                        break;
                    }
                    if (depth <= 0)
                    {
                        end = new SourceCoordinates(token.Line, token.Token.b);
                        break;
                    }
                }
            }
        }
        SourceSpan span = new SourceSpan(position, end);
        int start = source.GetLineStart(span.c.Line) + span.c.CharOffset;
        int finish = source.GetLineStart(span.i.Line) + span.i.CharOffset;
        return source.Text.Substring(start, finish - start);
    }

    /// <summary>
    /// Drops the cached editor text so that later loads read the saved file. The Arduino injection
    /// point is recomputed from that file, or cleared on failure, before `v3` and the prototype
    /// report run on the backend.
    /// </summary>
    internal void OnTranslationUnitClosed(SourceFileSession session)
    {
        string path = session.FilePath;
        lock (m_OpenSourceFileMap)
            m_OpenSourceFileMap.Remove(path);
        lock (m_OpenSourceFileContents)
            m_OpenSourceFileContents.Remove(path);

        if (LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(path), arduino.MainSketchPath) == 0)
        {
            try
            {
                SourceText text = LoadSourceText(path);
                m_LastReportedArduinoMain = ArduinoPrototypeLocator.FindInjectionPoint(path, text, arduino.PrototypeMacroName, ProjectBackendLog);
            }
            catch
            {
                m_LastReportedArduinoMain = null;
            }
        }
        try
        {
            session.UpdateLineEndingsTip(null);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to check " + session?.FilePath + " for inconsistent line endings");
        }
        // The null-conditional call lets a close that arrives after `Dispose` finish without a
        // backend call.
        m_BackendQueue?.ExecuteWithRetry<int>(nj2 =>
        {
            nj2.v3(path);
            ReportArduinoPrototypes(nj2);
            return 0;
        }, CallOptions.Default2);
    }

    /// <summary>
    /// Runs on the backend. It reads the shared field once into a local, so a concurrent update
    /// cannot split the check from the use. Without an injection point it reports `(null, -1,
    /// null)`.
    /// </summary>
    private void ReportArduinoPrototypes(GraphModel backend)
    {
        if (LanguageExtension is DomainSpecificLanguageExtension.Arduino)
        {
            var injectionPoint = m_LastReportedArduinoMain;
            if (injectionPoint != null)
            {
                backend.e2(injectionPoint.FileName, injectionPoint.ByteOffset, injectionPoint.PrototypeText);
                return;
            }
            backend.e2(null, -1, null);
        }
    }

    /// <summary>
    /// Replaces any earlier registration for the path; only the latest session and text buffer are
    /// flushed.
    /// </summary>
    internal void RegisterOpenDocument(string path, IVsTextLines textLines, SourceFileSession session)
    {
        lock (m_OpenSourceFileMap)
            m_OpenSourceFileMap[path] = new OpenDocument() { TranslationUnit = session, TextLines = textLines };
    }

    /// <summary>
    /// Drains the pending documents under the lock, then reads their text outside it. Each document
    /// is therefore flushed once per registration.
    /// </summary>
    internal void FlushOpenDocuments()
    {
        List<KeyValuePair<string, OpenDocument>> documents;
        lock (m_OpenSourceFileMap)
        {
            documents = new List<KeyValuePair<string, OpenDocument>>(m_OpenSourceFileMap);
            m_OpenSourceFileMap.Clear();
        }

        List<KeyValuePair<string, string>> contents = new List<KeyValuePair<string, string>>();
        foreach (var document in documents)
        {
            string text = null;
            IVsTextLines textLines = document.Value.TextLines;
            int lineCount, lastLineLength;
            if (ErrorHandler.Succeeded(textLines.GetLineCount(out lineCount)) && ErrorHandler.Succeeded(textLines.GetLengthOfLine(lineCount - 1, out lastLineLength)) && !ErrorHandler.Succeeded(textLines.GetLineText(0, 0, lineCount - 1, lastLineLength, out text)))
                text = null;

            document.Value.TranslationUnit.UpdateLineEndingsTip(text);
            // When the main Arduino sketch is flushed, its injection point is recomputed from the
            // editor text rather than the saved file.
            if (LanguageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(document.Key), arduino.MainSketchPath) == 0)
                m_LastReportedArduinoMain = ArduinoPrototypeLocator.FindInjectionPoint(document.Key, new SourceText(text), arduino.PrototypeMacroName, ProjectBackendLog);

            if (!string.IsNullOrEmpty(text))
                contents.Add(new KeyValuePair<string, string>(document.Key, text));
        }

        // The cache is updated before the backend call, so `LoadSourceText` already returns the
        // new text while the backend is catching up.
        if (contents.Count != 0)
        {
            lock (m_OpenSourceFileContents)
            {
                foreach (var kv in contents)
                    m_OpenSourceFileContents[kv.Key] = kv.Value;
            }
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                foreach (var kv in contents)
                    nj2.w3(kv.Key, kv.Value);
                ReportArduinoPrototypes(nj2);
                return 0;
            }, CallOptions.Default2);
        }
    }

    /// <summary>
    /// Asks the backend for expansion info and formats it with `m_CCB`. When `symbols.k` is set,
    /// the position comes from `symbols.a` and `symbols.g`. A supplied signature sets the comment
    /// offset to 0.
    /// </summary>
    internal k71.ObjectHandle FormatTooltip(string filePath, int line, int column, bool extended, SymbolTable symbols, int index, bool b, out ExpansionInfo info, string signature = null, bool a = false)
    {
        s4 flags = s4.Basic | s4.Documentation;
        if (extended)
            flags |= s4.Extended;
        string name = symbols.h(index);
        RawSymbolKind kind = symbols.j[index].h;
        int commentOffset = symbols.j[index].c;
        if (symbols.k != null)
        {
            line = symbols.a;
            column = symbols.g;
        }
        if (signature != null)
            commentOffset = 0;
        info = m_BackendQueue.ExecuteWithRetry<ExpansionInfo>(nj2 => nj2.y1(symbols.c, filePath, line, column, (int)flags, name, (int)kind, symbols.k, signature), CallOptions.Default2);
        return m_CCB.a(info, commentOffset, b, service.Settings.CodeCompletion.ParseStructuredCommentsInTooltips, service.Settings.CodeCompletion.ShowFunctionDeclarationInTooltips);
    }

    public GraphModel.m1 GetSymbolDetails(FileIdentity file, string filePath, int line, int column, string name, string extra)
    {
        s4 flags = s4.Basic | s4.Relations;
        return m_BackendQueue.ExecuteWithRetry<GraphModel.m1>(nj2 => nj2.r(file, filePath, line, column, (int)flags, name, extra), CallOptions.Default2);
    }

    internal string[] GetHeaderDependencies(FileIdentity file)
    {
        return m_BackendQueue.ExecuteWithRetry<string[]>(nj2 => nj2.w2(file), CallOptions.Default2);
    }

    public FileIdentity LookupFile(string filePath)
    {
        return m_BackendQueue.ExecuteWithRetry<FileIdentity>(nj2 => nj2.u(filePath, default(FileIdentity)), CallOptions.Default2);
    }

    /// <summary>
    /// Removes the path from both open-document collections, runs the common close handling, and
    /// reports the close to the backend with `false` as the third argument.
    /// `ReportTranslationUnitChange` passes `true` in the same place.
    /// </summary>
    internal void OnSourceFileClosed(FileIdentity file, SourceFileSession session)
    {
        try
        {
            string path = session.FilePath;
            ProjectBackendLog.LogInfo("Closed source file: " + path);
            lock (m_OpenSourceFileMap)
                m_OpenSourceFileMap.Remove(path);
            m_OpenSourceFiles.Remove(path);
            OnTranslationUnitClosed(session);
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.z1(file, path, false);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle source file close event");
        }
    }

    public void NotifyFileEdited(FileIdentity file, string filePath)
    {
        if (m_BackendQueue == null)
            return;
        m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
        {
            nj2.i(file, filePath);
            return 0;
        }, CallOptions.Default2);
    }

    internal void OnActiveDocumentChanged(string filePath, FileIdentity file)
    {
        try
        {
            ProjectBackendLog.LogInfo("Active document changed to " + filePath);
            // Pending editor text is pushed before the backend hears of the activation.
            FlushOpenDocuments();
            m_BackendQueue.ExecuteWithRetry<int>(nj2 =>
            {
                nj2.p2(file);
                return 0;
            }, CallOptions.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle source file activation event");
        }
    }

    /// <summary>
    /// `index` is owned by this method until it is handed to the new `IndexSession`. After that it
    /// is set to null so that the `finally` block does not dispose it. Any earlier failure disposes
    /// it.
    /// </summary>
    internal IndexSession ParseFile(FileIdentity file, string filePath, DeclarationFlags flags, SourceText text)
    {
        bool outlineCurlyBrackets = service.Settings.BracketHighlight.OutlineCurlyBrackets;
        if (m_BackendQueue == null)
            return null;
        NoOpUtilities.DoNothing();
        SymbolIndex index = null;
        try
        {
            index = m_BackendQueue.ExecuteWithRetry<SymbolIndex>(nj2 => nj2.x1(file, filePath, true, flags), CallOptions.Default2);
            if (index == null)
                return null;

            SymbolIndex.r results;
            using (ProjectBackendLog.TrackOperation("Exporting parse results"))
                results = m_BackendQueue.ExecuteWithRetry<SymbolIndex.r>(nj2 => index.b(), CallOptions.Default2);

            ProjectBackendLog.LogInfoFormat("Checked {0}: {1} error records", filePath, results.b == null ? 0 : results.b.Length);
            FixItAnalysis analysis = new FixItAnalysis(this, filePath, text, results, outlineCurlyBrackets, file, ProjectBackendLog);
            IndexSession session = new IndexSession(this, analysis, index);
            index = null;
            return session;
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to parse " + filePath);
            return null;
        }
        finally
        {
            try
            {
                if (index != null)
                    ((IDisposableService)index).Dispose();
            }
            catch
            {
            }
        }
    }

    public void RequestRefresh()
    {
        m_BackendQueue?.ExecuteAction(nj2 => nj2.k3(), CallOptions.Default2);
    }

    /// <summary>
    /// A path counts as remote when it contains `://`; null is treated as local.
    /// </summary>
    public static bool IsUrl(string path)
    {
        return path?.Contains("://") ?? false;
    }

    public ItemResolver FileSystemSettings
    {
        get
        {
            return _RemoteFSAccessServer?.b;
        }
    }

    /// <summary>
    /// Remote directories are searched first through the file-system server, and the local ones
    /// only afterwards. For `sys/types.h`, each remote directory gets `/sys` appended and the file
    /// `types.h` is searched for there. Local directories use `Path.Combine` with the full name.
    /// </summary>
    public string FindHeaderFile(string[] directories, string name)
    {
        if (_RemoteFSAccessServer != null)
        {
            string[] remoteDirectories = directories.Where(IsUrl).ToArray();
            directories = directories.Except(remoteDirectories).ToArray();
            int slash = name.LastIndexOf('/');
            string fileName = name;
            if (slash != -1)
            {
                fileName = name.Substring(slash + 1);
                remoteDirectories = remoteDirectories.Select(dir => dir + "/" + name.Substring(0, slash)).ToArray();
            }

            foreach (ReferenceInfo directory in _RemoteFSAccessServer.b.a_2(remoteDirectories))
            {
                ProjectItemInfo[] items = directory.b;
                string found;
                if (items == null)
                    found = null;
                else
                    found = items.FirstOrDefault(item => item.a == fileName).a;
                if (found != null)
                    return directory.a + "/" + fileName;
            }
        }

        foreach (string directory in directories)
        {
            try
            {
                string path = Path.Combine(directory, name);
                if (File.Exists(path))
                    return path;
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Source priority: the flushed editor text for the path, then the remote file through the
    /// backend for URLs, then the local file's bytes.
    /// </summary>
    public SourceText LoadSourceText(string path)
    {
        lock (m_OpenSourceFileContents)
        {
            string text;
            if (m_OpenSourceFileContents.TryGetValue(path, out text))
                return new SourceText(text);
        }
        if (_RemoteFSAccessServer != null && path.Contains("://"))
            return new SourceText(m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.j(path), CallOptions.Default2));
        return new SourceText(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Clamps the length to the array. For the bytes `61 C3 A9` ("aé") and a length of 10, the
    /// length becomes 3 and the result is 2 characters.
    /// </summary>
    public static int CountCharacters(byte[] data, int length)
    {
        if (length > data.Length)
            length = data.Length;
        return Encoding.UTF8.GetCharCount(data, 0, length);
    }

    public BraceSpan GetPositionInfo(string filePath, int offset)
    {
        if (string.IsNullOrEmpty(filePath))
            return null;
        SourceText source = LoadSourceText(filePath);
        int line = 0;
        offset = source.ToByteOffset(offset);
        int pos = 0;
        while (pos < source.Text.Length)
        {
            int end = source.Text.IndexOf('\n', pos);
            if (end == -1)
                end = source.Text.Length;
            else
                end++;
            if (offset < end)
                return new BraceSpan() { b = line, a = line, d = offset - pos, e = offset - pos };
            pos = end;
            line++;
        }
        return null;
    }

    /// <summary>
    /// Offsets must be ascending, because the scan only moves forward. The array is cloned so the
    /// caller's values are untouched, and multi-byte sources have them mapped through
    /// `ValueMapper.i`.
    /// </summary>
    public SourceRange[] GetLineRanges(string filePath, int[] offsets)
    {
        if (string.IsNullOrEmpty(filePath) || offsets == null)
            return null;
        NoOpUtilities.DoNothing();
        SourceRange[] result = new SourceRange[offsets.Length];
        SourceText source = LoadSourceText(filePath);
        int line = 0;
        int index = 0;
        offsets = (int[])offsets.Clone();
        if (source.IsMultiByte)
            ValueMapper.i(source.Bytes, offsets);

        int pos = 0;
        while (pos < source.Text.Length)
        {
            int end = source.Text.IndexOf('\n', pos);
            if (end == -1)
                end = source.Text.Length;
            else
                end++;

            while (offsets[index] < end)
            {
                result[index].Line = line;
                result[index].Start = offsets[index] - pos;
                result[index].Source = source.Text.Substring(pos, end - pos).TrimEnd();
                int start = offsets[index];
                // The length covers the character at the offset plus the identifier characters
                // that follow. In `int foo = 1;`, offset 4 gives `Start` 4 and `Length` 3.
                int length = 1;
                for (; start + length < source.Text.Length; length++)
                {
                    if (!CppCompletionSource.IsIdentifierChar(source.Text[start + length]))
                        break;
                }
                result[index].Length = length;
                if (++index >= offsets.Length)
                    return result;
            }
            pos = end;
            line++;
        }
        return result;
    }

    public bool IsWindowHandle(IntPtr handle)
    {
        return service.EngineInstance.f1(handle);
    }

    public AppearanceOptions GetSettingsStore()
    {
        return service.GetDefaultFont();
    }

    /// <summary>
    /// A null path only reactivates the current active document and returns no view.
    /// </summary>
    public IVsTextView ShowTextView(string filePath, BraceSpan span)
    {
        if (filePath == null)
        {
            ((EnvDTE._DTE)service.Dte).ActiveDocument?.Activate();
            return null;
        }
        return service.EngineInstance.h1(filePath, span, true);
    }

    public ImageList ImageList
    {
        get
        {
            return service.EngineInstance.GetImageList();
        }
    }

    public TInterface GetService<TService, TInterface>()
    {
        return service.GetServiceAs<TService, TInterface>();
    }

    /// <summary>
    /// The parse lease stays held while the text is preprocessed. The result is shown on the UI
    /// thread, and nothing is shown when no viewer factory is registered.
    /// </summary>
    public void PreprocessSelection(FileIdentity file, string filePath, SourceFileSession session, SourceSpan selection, MacroContext context = null)
    {
        using (PreprocessorLog.TrackOperation("Preprocessing selection"))
        {
            SourceText source = LoadSourceText(filePath);
            ParseTree.DirectiveLine[] result;
            using (IndexSession.IndexLease lease = session.EnsureParse(SourceFileSession.ParseMode.Default, false))
                result = PreprocessText(lease.Session, filePath, source, selection, context, false);
            NoOpUtilities.DoNothing();
            service.PostToUi(new ThreadStart(() =>
            {
                try
                {
                    el2.c viewerFactory = el2.o;
                    if (viewerFactory != null)
                    {
                        el2 viewer = viewerFactory.Invoke();
                        if (viewer != null)
                            viewer.e(result, GetCodeVisualSettings(), service);
                    }
                }
                catch (Exception ex)
                {
                    PreprocessorLog.LogException(ex, "while trying to display preprocessing result");
                }
            }));
        }
    }

    /// <summary>
    /// Runs the directive preprocessor over either the whole text or, when `range.e()` is true, the
    /// lines from the range's first line through its last line. The callback resolves each macro
    /// through the parser's index and parses its definition file, once per file.
    /// </summary>
    public ParseTree.DirectiveLine[] PreprocessText(IndexSession parser, string filePath, SourceText source, SourceSpan range, MacroContext context, bool includeAll = false)
    {
        k03.c input = new k03.c(filePath, source.Text);
        k03 preprocessor = new k03();
        NoOpUtilities.DoNothing();
        int start, end;
        if (range.e())
        {
            start = source.GetLineStart(range.c.Line);
            end = source.GetLineStart(range.i.Line + 1);
        }
        else
        {
            start = 0;
            end = source.Text.Length;
        }
        List<ParseTree.DirectiveLine> lines = preprocessor.i(input, start, end, includeAll, true);
        Dictionary<string, KeyValuePair<SourceText, k03.c>> definitionCache = new Dictionary<string, KeyValuePair<SourceText, k03.c>>();
        return preprocessor.m(lines.ToArray(), new k03.d((name, line) =>
        {
            MacroContext macroContext = context;
            // An explicit context with a file name wins. The shared `filePath` is then overwritten
            // with that name for the rest of this call. Otherwise a function declaration supplies
            // its own line, and anything else gets an empty context.
            if (macroContext?.FileName != null)
                filePath = context.FileName;
            else if (line is ParseTree.FunctionDeclaration declaration)
                macroContext = new MacroContext() { FileName = filePath, Line = ((ParseTree.LineText)declaration).c };
            else
                macroContext = new MacroContext();

            int offset;
            // When the context file is the parser's own source, the offset is mapped through the
            // parser. Otherwise it is taken from `source`, and it is 0 when no file is known.
            if (GraphModel.s2(macroContext.FileName, parser.Source.r1))
                offset = parser.Source.b1(new SourceCoordinates(macroContext.Line, 0), SourceChangeTracker.MappingMode.Default);
            else if (source != null && macroContext.FileName != null)
                offset = source.GetByteOffset(new SourceCoordinates(macroContext.Line, 0));
            else
                offset = 0;

            GraphModel.FileLocation location = m_BackendQueue.ExecuteWithRetry<GraphModel.FileLocation>(nj2 => parser.GetIndex().t(macroContext.FileName, offset, name), CallOptions.Default2);
            if (location.a == null)
                return null;
            try
            {
                KeyValuePair<SourceText, k03.c> definition;
                // Definition files are loaded and tokenized once per `PreprocessText` call,
                // however many macros they define.
                if (!definitionCache.TryGetValue(location.a, out definition))
                {
                    SourceText definitionText = LoadSourceText(location.a);
                    definition = new KeyValuePair<SourceText, k03.c>(definitionText, new k03.c(location.a, definitionText.Text));
                    definitionCache[location.a] = definition;
                }
                parser.Source.p1(location.a, ref location.b, definition.Key);
                return preprocessor.b(definition.Value, definition.Key.ToByteOffset(location.b), name);
            }
            catch (Exception ex)
            {
                PreprocessorLog.LogException(ex, "while trying to parse the definition of " + name);
                return null;
            }
        }));
    }

    private CodeVisualSettings GetCodeVisualSettings()
    {
        try
        {
            return service.EngineInstance.GetCodeVisualSettings();
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to query code colors");
            return default(CodeVisualSettings);
        }
    }

    /// <summary>
    /// Debounces selection preprocessing. Each call takes a new sequence number, and a queued
    /// callback gives up if a newer call has arrived. After three quick calls numbered 1, 2 and 3,
    /// only callback 3 runs.
    /// </summary>
    internal void ScheduleUpdate(FileIdentity file, string filePath, SourceSpan selection, SourceFileSession session)
    {
        int sequence = Interlocked.Increment(ref m_NextRequestID);
        _DelayedEventProcessor.b(new ThreadStart(() =>
        {
            try
            {
                if (m_NextRequestID != sequence)
                    return;
                PreprocessSelection(file, filePath, session, selection, null);
            }
            catch (Exception ex)
            {
                PreprocessorLog.LogException(ex, "while trying to preprocess selected text");
            }
        }));
    }

    /// <summary>
    /// Settings are applied before the closed check. A search may be all relation groups
    /// (`IsEnumKind`) or all regular groups, but not a mix.
    /// </summary>
    internal GraphModel.StatusProtocol SearchSymbols(SearchMode mode, IEnumerable<GlobalSymbolSearch.SymbolGroup> groups)
    {
        service.ApplySettings(this, mode);
        if (m_BackendQueue == null)
            throw new OperationCanceledException("Code database for this project has been closed");

        bool relationSearch = groups.FirstOrDefault(nh => nh.IsEnumKind) != null;
        bool regularSearch = groups.FirstOrDefault(nh => !nh.IsEnumKind) != null;
        if (relationSearch && regularSearch)
            throw new InvalidOperationException("Cannot combine relation search and regular search into the same search operation");

        if (relationSearch)
            return m_BackendQueue.ExecuteWithRetry<GraphModel.StatusProtocol>(nj2 => nj2.q(mode, groups.SelectMany(nh => DataExtensions.EnsureNotNull<GraphModel.GraphNode>(nh.Definition.d)).ToArray()), CallOptions.Default2);
        return m_BackendQueue.ExecuteWithRetry<GraphModel.StatusProtocol>(nj2 => nj2.n(mode, groups.Select(nh => new GraphModel.m2() { a = nh.Definition.a, b = nh.Definition.c }).ToArray()), CallOptions.Default2);
    }

    internal string[] GetSearchPaths()
    {
        return HostInstance.GetReferencedProjectPaths(m_ProjectPath);
    }

    /// <summary>
    /// Multi-byte sources need their entity ranges remapped. The ranges are copied out of the
    /// dictionary, converted in bulk by `ValueMapper` with `DefinitionAccessor`, and written back
    /// keyed by their `d` field. Errors are logged and rethrown.
    /// </summary>
    internal CallGraph GetExtendedRdbData(FileIdentity file, string filePath, DeclarationFlags flags, bool flag)
    {
        try
        {
            byte[] data = m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.z(file, filePath, flags, flag), CallOptions.Default2);
            if (data == null)
                throw new Exception("Cannot fetch extended RDB data block - no further information available");

            CallGraph graph = CallGraph.i(data);
            if (graph != null && graph.m != null)
            {
                SourceText source = LoadSourceText(filePath);
                if (source != null && source.IsMultiByte)
                {
                    CallGraph.EntityRangeBlock.EntityRange[] ranges = Enumerables.q<CallGraph.EntityRangeBlock.EntityRange>(graph.m.a.Values);
                    ValueMapper.c<CallGraph.EntityRangeBlock.EntityRange>(source.Bytes, ranges, new DefinitionAccessor());
                    graph.m.a.Clear();
                    foreach (var range in ranges)
                        graph.m.a[range.d] = range;
                }
            }
            return graph;
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to get advanced RDB data block");
            throw;
        }
    }

    public NodeUpdate GetFileIndexData(FileIdentity file, string filePath, uint key)
    {
        return m_BackendQueue.ExecuteWithRetry<NodeUpdate>(nj2 => nj2.j2(file, filePath, key), CallOptions.Default2);
    }

    /// <summary>
    /// The three stub builders first flush editor text so the backend sees unsaved edits. They
    /// throw when the backend returns no data, then deserialize the bytes from offset 0.
    /// </summary>
    public StubSignature BuildFunctionStub(FileIdentity file, string filePath, int line, int column, int count, int flags)
    {
        FlushOpenDocuments();
        byte[] data = m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.u3(file, filePath, line, column, count, flags), CallOptions.Default2);
        if (data == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return PageSerializer.d<StubSignature>(data, 0);
    }

    public ConstructedClassInfo BuildMethodStub(FileIdentity file, string filePath, int line)
    {
        FlushOpenDocuments();
        byte[] data = m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.c1(file, filePath, line), CallOptions.Default2);
        if (data == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return PageSerializer.d<ConstructedClassInfo>(data, 0);
    }

    internal FieldSignature BuildDeclarationStub(FileIdentity file, string filePath, int line, int column, int endLine, int endColumn, int flags)
    {
        FlushOpenDocuments();
        byte[] data = m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.n1(file, filePath, line, column, endLine, endColumn, flags), CallOptions.Default2);
        if (data == null)
            throw new Exception("Failed to collect information required to build a function/method stub");
        return PageSerializer.d<FieldSignature>(data, 0);
    }

    public string ProjectFilePath
    {
        get
        {
            return m_ProjectPath;
        }
    }

    /// <summary>
    /// Uses `CallOptions.CachedOnly`, and returns null once the backend holder has been released.
    /// </summary>
    public ep.a PreprocessorConfiguration
    {
        get
        {
            return m_BackendQueue?.ExecuteWithRetry<ep.a>(nj2 => nj2.e1(), CallOptions.CachedOnly);
        }
    }

    public bool IsSupportedProject
    {
        get
        {
            return service.projectManager.i(m_ProjectPath);
        }
    }

    /// <summary>
    /// Only the C++ default flags are exposed.
    /// </summary>
    public string[] CompilerArguments
    {
        get
        {
            return _DefaultCPPFLAGS?.ToArray();
        }
    }

    public bool SupportsLightweightAnalysis
    {
        get
        {
            return _Settings.SupportLightweightReferenceAnalysis;
        }
    }

    public void ReplaceBackendForRename(string oldPath, string newPath)
    {
        try
        {
            if (!service.EngineInstance.s(oldPath, newPath))
                ProjectBackendLog.LogWarningFormat("Cannot replace backend for renamed {0}. Please reopen the file.", oldPath);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to reinitialize the backend for a renamed file");
        }
    }

    public List<string> GetOpenFileNames()
    {
        return new List<string>(m_OpenSourceFiles.Keys);
    }

    /// <summary>
    /// Returns `false` and does nothing when the settings are unchanged. Otherwise the stored
    /// settings are replaced and the indexing settings are sent again.
    /// </summary>
    public bool UpdateProjectSettings(PerProjectJalsaVioSettings newSettings)
    {
        if (_Settings.Equals(newSettings))
            return false;
        _Settings = newSettings;
        m_BackendQueue.ExecuteWithRetry<int>(ReapplyIndexingSettings, CallOptions.Default2);
        return true;
    }

    /// <summary>
    /// Checks the path against the normalized roots, ignoring case. Because each root ends in a
    /// separator, `C:\sdk\` matches `C:\sdk\a.h` but not `C:\sdkx\a.h`.
    /// </summary>
    public bool IsDownloadablePath(string path)
    {
        if (m_SourceRoots == null || path == null)
            return false;
        foreach (var root in m_SourceRoots)
            if (path.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Any failure, including a released backend, is reported as invalid.
    /// </summary>
    public bool IsTranslationUnitValid(SymbolIndex index)
    {
        try
        {
            return m_BackendQueue.ExecuteWithRetry<bool>(nj2 => index.h(), CallOptions.Default2);
        }
        catch
        {
            return false;
        }
    }

    public MethodGroup GetCodeMetadata(FileIdentity file, string filePath, int line)
    {
        return PageSerializer.d<MethodGroup>(m_BackendQueue.ExecuteWithRetry<byte[]>(nj2 => nj2.b1(file, filePath, line), CallOptions.Default2), 0);
    }

    public void ApplyChanges(RemoteSymbolService symbolService)
    {
        m_BackendQueue.ExecuteAction(nj2 => symbolService.e(nj2, SearchMode.Full), CallOptions.Default2);
    }

    private void LogReparse(string filePath)
    {
        ProjectBackendLog.LogInfoFormat("Reparsing {0} due to updated flags", filePath);
    }
    private void LogVCPPServiceReplaced(string filePath)
    {
        ProjectBackendLog.LogInfoFormat("Replacing VC++ language service for {0}", filePath);
    }
    private void LogVisualGDBServiceReplaced(string filePath)
    {
        ProjectBackendLog.LogInfoFormat("Replacing VisualGDB language service for {0}", filePath);
    }
    private void LogVCPPServiceRestored(string filePath)
    {
        ProjectBackendLog.LogInfoFormat("Restoring VC++ language service for {0}", filePath);
    }

    private int ReapplyIndexingSettings(GraphModel backend)
    {
        ApplyIndexingSettings(backend);
        return 0;
    }

    /// <summary>
    /// Wraps a remote formatter in its own holder and keeps the configuration file's timestamp, so
    /// that edits to the style file are picked up before the next format.
    /// </summary>
    public class ClangFormatter : IDisposable
    {
        public readonly string ConfigFilePath;
        RemoteObjectHolder<tc2> m_ExplicitClangFormatExeCache;
        DateTime m_ConfigTimestamp;

        /// <summary>
        /// `_occurredFormattingErrors` is copied in and written back in `finally`, as is the error
        /// output. The `ref` and `out` values are therefore assigned even when the remote call
        /// throws.
        /// </summary>
        public byte[] FormatRange(string _filePath, byte[] _sourceBytes, int _sourceBeginPos, int _sourceEndPos, ref int _occurredFormattingErrors, out byte[] _formattingErrors, int _startColumn = 0)
        {
            byte[] output = null;
            int cursor = _occurredFormattingErrors;
            try
            {
                return m_ExplicitClangFormatExeCache.ExecuteWithRetry<byte[]>(formatter =>
                {
                    // A formatter reporting `c()` as false throws `RemoteObjectUnusableException`
                    // inside the `ExecuteWithRetry` delegate.
                    if (!formatter.c())
                        throw new RemoteObjectUnusableException();
                    if (ConfigFilePath != null)
                    {
                        try
                        {
                            DateTime timestamp = File.GetLastWriteTime(ConfigFilePath);
                            // The configuration is reloaded only when the write time differs from
                            // the last one seen. Read failures keep the previous configuration.
                            if (timestamp != m_ConfigTimestamp)
                            {
                                m_ConfigTimestamp = timestamp;
                                formatter.a(File.ReadAllText(ConfigFilePath));
                            }
                        }
                        catch
                        {
                        }
                    }
                    return formatter.b(_filePath, _sourceBytes, _sourceBeginPos, _sourceEndPos, ref cursor, out output, _startColumn);
                }, CallOptions.Default2);
            }
            finally
            {
                _formattingErrors = output;
                _occurredFormattingErrors = cursor;
            }
        }

        public void Dispose()
        {
            m_ExplicitClangFormatExeCache.TryRelease();
        }

        /// <summary>
        /// The timestamp is taken here because the factory in `GetFormatter` already loads the
        /// current configuration, so the first `FormatRange` does not load it again.
        /// </summary>
        public ClangFormatter(ExecutionManager proxy, string clangFormatPath, ExecutionManager.ExecutionDelegate<tc2> _ResolveCode)
        {
            m_ExplicitClangFormatExeCache = new RemoteObjectHolder<tc2>(proxy, _ResolveCode, true);
            ConfigFilePath = clangFormatPath;
            try
            {
                if (ConfigFilePath != null)
                    m_ConfigTimestamp = File.GetLastWriteTime(ConfigFilePath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Text inserted at an anchor for virtual-buffer completion. `Location` is used when it is
    /// valid; otherwise `FallbackLine` is used with column 0.
    /// </summary>
    public class ImmediateCompletionInfo
    {
        public string Text;
        public int FallbackLine;
        public SourceCoordinates Location;
    }

    public class CompletionCandidate
    {
        public NodeUpdate Item;
        public GraphModel.ResolvedSymbol[] Parameters;

        /// <summary>
        /// Uses `Item.a` when it is non-empty and `Item.k` otherwise, passed through
        /// `CallGraph.IdentifierName.c`.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string s;
                if (!string.IsNullOrEmpty(Item.a))
                    s = Item.a;
                else
                    s = Item.k;
                return CallGraph.IdentifierName.c(s, null);
            }
        }

        public bool IsMacro
        {
            get
            {
                // Compares the low four bits of `Item.i` with 5.
                return ((int)Item.i & 15) == 5;
            }
        }
    }
    private struct OpenDocument
    {
        public IVsTextLines TextLines;
        public SourceFileSession TranslationUnit;

        public override string ToString()
        {
            return TranslationUnit.ToString();
        }
    }

    /// <summary>
    /// Holds a document as both UTF-8 bytes and decoded text, and converts offsets between them.
    /// The bytes keep any byte order mark, but the text never includes it.
    /// </summary>
    public class SourceText
    {
        public readonly string Text;
        public readonly byte[] Bytes;
        /// <summary>
        /// True whenever the byte count differs from the character count. A file with a byte order
        /// mark is therefore multi-byte even if its text is pure ASCII.
        /// </summary>
        public readonly bool IsMultiByte;

        /// <summary>
        /// Yields each line with its trailing `\n` and its starting character offset. `a\nb` gives
        /// `("a\n",0,0)` and `("b",1,2)`, and empty text gives no lines.
        /// </summary>
        public IEnumerable<LineSegment> GetLines()
        {
            int pos = 0, line = 0, end;
            for (; pos < Text.Length; pos = end, line++)
            {
                end = Text.IndexOf('\n', pos);
                if (end == -1)
                    end = Text.Length;
                else
                    end = end + 1;

                yield return new LineSegment()
                {
                    Text = Text.Substring(pos, end - pos),
                    LineNumber = line,
                    Offset = pos,
                };
            }
        }

        public SourceText(string _text)
        {
            Text = _text;
            // Bytes built from a string never start with a byte order mark.
            Bytes = Encoding.UTF8.GetBytes(_text);
            IsMultiByte = Bytes.Length != Text.Length;
        }

        public SourceText(byte[] _utf8)
        {
            Bytes = _utf8;
            // The three-byte UTF-8 byte order mark is kept in `Bytes` but left out of `Text`.
            if (HasByteOrderMark)
                Text = Encoding.UTF8.GetString(_utf8, 3, _utf8.Length - 3);
            else
                Text = Encoding.UTF8.GetString(_utf8);
            IsMultiByte = Bytes.Length != Text.Length;
        }

        public int ToByteOffset(int charOffset)
        {
            if (!IsMultiByte)
                return charOffset;

            // Multi-byte text converts a character offset through `ValueMapper.i`; otherwise the
            // offset is returned unchanged.
            int[] buf = new int[] { charOffset };
            ValueMapper.i(Bytes, buf);
            return buf[0];
        }

        public string GetSubstring(int begin, int length)
        {
            // Interprets `begin` and `length` as byte positions, and returns null for any range
            // outside the byte array.
            if (begin < 0 || begin >= Bytes.Length || length < 0 || begin + length > Bytes.Length)
                return null;
            return Encoding.UTF8.GetString(Bytes, begin, length);
        }

        public bool HasByteOrderMark
        {
            get
            {
                return Bytes.Length >= 3 && Bytes[0] == 239 && Bytes[1] == 187 && Bytes[2] == 191;
            }
        }

        /// <summary>
        /// Converts a character offset into a UTF-8 byte offset, adding 3 when a byte order mark is
        /// present. For text `é=1`, offset 1 gives 2, or 5 with the mark. Offsets past the text
        /// length are returned unchanged.
        /// </summary>
        public int ToCharOffset(int byteOffset)
        {
            if (!IsMultiByte)
                return byteOffset;
            else
            {
                if (byteOffset <= Text.Length)
                {
                    byteOffset = Encoding.UTF8.GetByteCount(Text.Substring(0, byteOffset));
                    if (HasByteOrderMark)
                        byteOffset += 3;
                }
            }
            return byteOffset;
        }
        public int GetLineStart(int line)
        {
            int lineNo = 0;
            int pos = 0;
            while (pos < Text.Length)
            {
                int end = Text.IndexOf('\n', pos);
                if (end == -1)
                    end = Text.Length;
                else
                    end++;

                if (line == lineNo)
                    return pos;

                pos = end;
                lineNo++;
            }

            return Text.Length;
        }

        public int GetByteOffset(SourceCoordinates _coordinate)
        {
            // Line start plus column is a character offset; it is then converted to bytes.
            int pos = GetLineStart(_coordinate.Line) + _coordinate.CharOffset;
            return ToCharOffset(pos);
        }

        public struct LineSegment
        {
            public string Text;
            public int LineNumber;
            public int Offset;
        }
    }

    public struct SourceRange
    {
        public int Line;
        public int Start;
        public int Length;
        public string Source;

        public string Fragment
        {
            get
            {
                // Returns null instead of throwing when `Start` or `Length` fall outside `Source`.
                if (Source == null || Start < 0 || Start >= Source.Length || Start + Length > Source.Length || Length < 0)
                    return null;
                return Source.Substring(Start, Length);
            }
        }
    }
    public class MacroContext
    { 
        public string FileName;
        public int Line;
    }

    /// <summary>
    /// Exposes two `int` fields of each entity range to `ValueMapper`: index 0 reads and writes
    /// `b`, and any other index reads and writes `a`.
    /// </summary>
    private class DefinitionAccessor : ValueMapper.IFieldMapper<CallGraph.EntityRangeBlock.EntityRange>
    {
        public int d
        {
            get
            {
                return 2;
            }
        }

        public int b(ref CallGraph.EntityRangeBlock.EntityRange b, int a)
        {
            if (a == 0)
                return b.b;
            else
                return b.a;
        }

        public void c(ref CallGraph.EntityRangeBlock.EntityRange a, int c, int b)
        {
            if (c == 0)
                a.b = b;
            else
                a.a = b;
        }
    }
    /// <summary>
    /// Bridges remote file-system server data to property-change notifications. A cache update
    /// raises the event for `CachedDirectories`, and `RecomputeMetrics` raises it for `Metrics`.
    /// </summary>
    private class StatisticsObject : IRemoteFSServerStatisticsObject, INotifyPropertyChanged
    {
        readonly JalsaVioBackend _Backend;

        public event PropertyChangedEventHandler PropertyChanged;

        public StatisticsObject(JalsaVioBackend mgr)
        {
            _Backend = mgr;
            // Subscribing here requires `_RemoteFSAccessServer` to be non-null. The backend
            // constructor only creates this object after assigning that field.
            mgr._RemoteFSAccessServer.w(new EventHandler(_FSAccessServer_CachedDirectoriesUpdated));
        }

        private void _FSAccessServer_CachedDirectoriesUpdated(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CachedDirectories)));
        }

        public void RecomputeMetrics()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Metrics)));
        }

        public CachedDirectorySnapshot[] CachedDirectories
        {
            get
            {
                // Builds a new snapshot on each read. File times are converted with
                // `DateTime.FromFileTime`, and a directory with no file list gets null `Files`.
                return _Backend._RemoteFSAccessServer.j1().Select(d => new CachedDirectorySnapshot
                {
                    Path = d.d.a,
                    LastUpdateTime = d.c,
                    Files = d.d.b?.Select(f => new CachedDirectorySnapshot.CachedFileSnapsnot
                    {
                        Name = f.a, Size = (long)f.b, IsFolder = f.f(), LastUpdateTime = DateTime.FromFileTime((long)f.e)
                    }).ToArray()
                }).ToArray();
            }
        }

        public RemoteFSServerStatisticalMetric[] Metrics
        {
            get
            {
                // Provider metrics come first, then three counters. The backend's `d` and `c`
                // totals are divided by 10000 before being shown as milliseconds, so 25,000,000 is
                // shown as 2500.
                e03 counters = _Backend.m_BackendQueue.ExecuteWithRetry<e03>(backend => backend.b(), CallOptions.Default2);
                return DataExtensions.EnsureNotNull<RemoteFSServerStatisticalMetric>((_Backend.FileSystemSettings as IRemoteFSServerStatisticsProvider)?.Metrics).Concat(new[]
                    {
                    new RemoteFSServerStatisticalMetric("Total cache updates", RemoteFSServerStatisticalMetric.FormatCountAndTime(_Backend._RemoteFSAccessServer.d(), _Backend._RemoteFSAccessServer.p())),
                    new RemoteFSServerStatisticalMetric("Low-level download requests", string.Format("{0} ({1} msec total)", counters.a, counters.d / 10000)),
                    new RemoteFSServerStatisticalMetric("Low-level list requests", string.Format("{0} ({1} msec total)", counters.b, counters.c / 10000))
                }).ToArray();
            }
        }

        public string ProjectName => Path.GetFileName(_Backend.m_ProjectPath);
    }
}
