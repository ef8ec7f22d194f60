/*
 * Connects one C/C++ project to a Clang-based code database held in a RemoteObjectHolder, and
 * answers editor queries such as completion, tooltips, symbol lookup, preprocessing, formatting
 * and task-comment scanning by running calls inside that database with retry. The constructor
 * gathers default and per-file compiler flags, external source lists and per-project settings,
 * then hands CreateDatabase to the holder as the factory that builds, configures and starts
 * indexing the engine. Open editor buffers are tracked in openDocuments and openBufferTexts:
 * RefreshOpenBuffers pushes unsaved text to the engine, and GetSourceText prefers that text over
 * disk. Paths containing "://" are treated as remote and read through a RemoteFileCache or the
 * engine. The disposed flag stops the background task scan and queued selection preprocessing once
 * Dispose has run.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.TextManager.Interop;
using MeldeTia.Tools;
using Dravidor.LanguageServices.Interfaces;
using ZalmeZa;
using GalleRio.CppEngine;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

internal partial class ProjectJalsaVioBackend : ICompilerFlagsSession, IDisposable, IJalsaVioProject
{
    /// <summary>
    /// Directory that holds the engine database and the side files KnownDeclarationCache.dat and
    /// CommentTasks.dat.
    /// </summary>
    private readonly string databaseDirectory;
    /// <summary>
    /// Pre-packed database location from the profile; CreateDatabase sets it to null when the
    /// packed database loads with zero files, so later code treats the project as a regular
    /// database.
    /// </summary>
    private string packedDatabaseUrl;
    /// <summary>
    /// Default flag chunks for C and C++ files after filtering through flagsCache; MergeFlags
    /// replaces both, and an "args=" line in an external source list replaces both with one shared
    /// chunk.
    /// </summary>
    private CompilerFlagChunkForJalsaVio cFlags, cxxFlags;
    /// <summary>
    /// Per-file compiler flag overrides keyed by normalized absolute path, compared
    /// case-insensitively; URL keys are kept as written.
    /// </summary>
    private Dictionary<string, CompilerFlagsForJalsaVio> perFileFlags;
    private readonly CppLanguageService.CppLanguageServiceObject languageService;
    private readonly string[] downloadablePackageRoots;
    /// <summary>
    /// Holder for the engine object; Dispose sets it to null, which is why several methods test it
    /// before use.
    /// </summary>
    private RemoteObjectHolder<DirectoryMatcher> database;
    private SourceFileCollection sourceFiles;
    /// <summary>
    /// Set of paths read from external source list files, filled by LoadExternalSources;
    /// CreateDatabase uses it to skip project files that an external list already supplies, and
    /// BelongsToProject counts them as project files.
    /// </summary>
    private SourceFileCollection externalSourceFiles;
    private readonly string projectFile;
    private readonly bool suppressClangMacros;
    public readonly EngineLogger.ILogScope ProjectBackendLog;
    public readonly EngineLogger.ILogScope HeaderDiscoveryLog;
    public readonly EngineLogger.ILogScope CodeGenerationLog;
    public readonly EngineLogger.ILogScope PreprocessorLog;
    private readonly TooltipFormatter tooltipFormatter;
    /// <summary>
    /// Absolute paths or URLs of external source list files, resolved once in the constructor.
    /// </summary>
    private readonly List<string> externalSourceSetFiles;
    /// <summary>
    /// Pre-built source configuration from the profile; when its argument table, string table and
    /// data are all present, CreateDatabase submits it instead of building a per-file source list.
    /// </summary>
    private readonly JalsaVioProfile.JalsaVioDataBlock rawDataBlock;
    public HeaderDiscoveryMode DiscoveryMode;
    public readonly IRemoteFSServerStatisticsObject statisticsObject;
    private CompilerFlagsCache flagsCache;
    public readonly DomainSpecificLanguageExtension languageExtension;
    public readonly IClangJalsaVioCompatibleProject clangProject;
    public readonly GalleRio.ISymbolCacheFile symbolCacheFile;
    /// <summary>
    /// Background thread running ScanForTaskComments; it checks disposed to stop early.
    /// </summary>
    private Thread taskScanThread;
    /// <summary>
    /// Set by Dispose; read by the task scan thread and by queued selection preprocessing so they
    /// stop doing work for a closed project.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Files outside sourceFiles that were opened through this backend or passed to AddIncludes;
    /// only key presence is checked, case-insensitively.
    /// </summary>
    private Dictionary<string, bool> extraOpenFiles = new Dictionary<string, bool>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Editor buffers registered by RegisterOpenBuffer and waiting to be read by
    /// RefreshOpenBuffers; guarded by locking the dictionary itself.
    /// </summary>
    private Dictionary<string, OpenDocument> openDocuments = new Dictionary<string, OpenDocument>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Latest unsaved buffer text per path, which GetSourceText returns in place of the file on
    /// disk; guarded by locking the dictionary itself.
    /// </summary>
    private Dictionary<string, string> openBufferTexts = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
    /// <summary>
    /// Where Arduino function prototypes go in the main sketch; recomputed when the sketch buffer
    /// is refreshed or cleared, and null when it cannot be found.
    /// </summary>
    private PrototypeInjector.InjectionPoint arduinoInjectionPoint;
    /// <summary>
    /// Counter for selection preprocessing requests; only the request whose id still matches the
    /// counter runs.
    /// </summary>
    private int preprocessRequestId;
    private PerProjectJalsaVioSettings settings;
    /// <summary>
    /// System directory prefixes, each ending in exactly one separator, so IsSystemHeader matches
    /// whole directory names.
    /// </summary>
    private string[] systemDirectoryPrefixes;
    private readonly bool isVcppBased;
    private RemoteFileCache remoteFileCache;

    public CppLanguageService.CppLanguageServiceObject BackendObject => languageService;

    /// <summary>
    /// Turns a local path into a full path; anything containing "://" is returned unchanged, and a
    /// path that Path.GetFullPath rejects is also returned unchanged instead of throwing.
    /// </summary>
    public static string NormalizePath(string path)
    {
        try
        {
            if (!IsUrl(path))
            {
                return Path.GetFullPath(path);
            }
        }
        catch
        {
        }
        return path;
    }

    /// <summary>
    /// Builds the per-file override table from the profile; relative local paths are combined with
    /// the project directory and normalized so later lookups by full path succeed, and an entry
    /// that throws while being resolved is skipped.
    /// </summary>
    private static Dictionary<string, CompilerFlagsForJalsaVio> LoadPerFileFlags(string projectDir, JalsaVioProfile profile)
    {
        var result = new Dictionary<string, CompilerFlagsForJalsaVio>(StringComparer.InvariantCultureIgnoreCase);
        if (profile != null && profile.PerFileConfigurations != null)
        {
            foreach (var config in profile.PerFileConfigurations)
            {
                try
                {
                    string path = config.FilePathRelativeToProject;
                    if (!IsUrl(path))
                    {
                        path = NormalizePath(Path.Combine(projectDir, config.FilePathRelativeToProject));
                    }
                    // A later entry for the same path, compared case-insensitively, overwrites an
                    // earlier one.
                    result[path] = config.CompilerArgumentsOverride;
                }
                catch
                {
                }
            }
        }
        return result;
    }

    /// <summary>
    /// True when the path starts with the remote file system root; with no remote cache, no root,
    /// or a null path the answer is false.
    /// </summary>
    public bool ContainsFile(string path)
    {
        var root = remoteFileCache?.FileSystem?.RootDirectory;
        if (root == null)
        {
            return false;
        }
        return path?.StartsWith(root) ?? false;
    }

    /// <summary>
    /// Order matters here: flagsCache must exist before the default chunks are filtered, the log
    /// scopes before anything logs, and remoteFileCache before the database factory runs, because
    /// that factory passes the cache to CreateDatabase.
    /// </summary>
    public ProjectJalsaVioBackend(CppLanguageService.CppLanguageServiceObject service, string projectFilePath, string databaseDir, SourceFileCollection sources, JalsaVioProfile profile, RemoteFileIndex fileSystem, IClangJalsaVioCompatibleProject project)
    {
        languageExtension = project?.LanguageExtension;
        clangProject = project;
        flagsCache = new CompilerFlagsCache(service);
        tooltipFormatter = new TooltipFormatter(service.Settings.CodeCompletion.MaxHintLineLength, service.Settings.CodeCompletion.MaxPrecedingCommentLines, service.Settings.CodeCompletion.MaxFollowingCommentLines, service.Settings.CodeCompletion.MaxDeclarationLines);
        // Each system prefix gets one trailing separator, so "C:\inc" matches files under
        // "C:\inc\" but not under "C:\include".
        systemDirectoryPrefixes = profile?.SystemTUDirectoryPrefixes?.Select(AppendDirectorySeparator).ToArray();
        isVcppBased = profile.IsVCPPBased;
        ProjectBackendLog = service.LogManager.CreateContext(EngineLogger.Component.ProjectBackend, null, false);
        HeaderDiscoveryLog = service.LogManager.CreateContext(EngineLogger.Component.HeaderDiscovery, null, false);
        CodeGenerationLog = service.LogManager.CreateContext(EngineLogger.Component.CodeGeneration, null, false);
        PreprocessorLog = service.LogManager.CreateContext(EngineLogger.Component.Preprocessor, null, false);
        languageService = service;
        // With no profile, the settings struct is left at its default values.
        settings = profile?.Settings ?? default(PerProjectJalsaVioSettings);
        suppressClangMacros = profile.SuppressClangMacros;
        databaseDirectory = databaseDir;
        packedDatabaseUrl = profile?.PackedDatabaseURL;
        externalSourceSetFiles = ResolveExternalSourceSetFiles(projectFilePath, profile?.ExternalSourceSetFiles);
        symbolCacheFile = service.Host.CreateSymbolCacheFile(Path.Combine(databaseDir, "KnownDeclarationCache.dat"));
        rawDataBlock = profile?.RawDataBlock;
        // The second argument selects C filtering for the first chunk and C++ filtering for the
        // second.
        cFlags = flagsCache.FilterChunk(profile?.DefaultCFLAGS, true, null);
        cxxFlags = flagsCache.FilterChunk(profile?.DefaultCXXFLAGS, false, null);
        perFileFlags = LoadPerFileFlags(Path.GetDirectoryName(projectFilePath), profile);
        sourceFiles = sources;
        projectFile = projectFilePath;
        // A remote file cache and the statistics object exist only when a remote file index is
        // supplied; StatisticsObject subscribes to this cache, so it must be created after it.
        if (fileSystem != null)
        {
            remoteFileCache = new RemoteFileCache(fileSystem, languageService.Settings.Other.RemoteDirectoryRefreshPeriod);
            remoteFileCache.AddListener(new ThreadStart(OnRemoteDirectoriesUpdated));
            statisticsObject = new StatisticsObject(this);
        }
        downloadablePackageRoots = profile?.DownloadablePackageRoots;
        DiscoveryMode = settings.DiscoverySettings?.Mode ?? default(HeaderDiscoveryMode);
        // The factory lambda runs CreateDatabase inside the code database factory with retry; it
        // reads remoteFileCache when it runs, not when the lambda is created.
        database = new RemoteObjectHolder<DirectoryMatcher>(service.CodeDBFactory.executionManager, () => service.CodeDBFactory.ExecuteWithRetry<DirectoryMatcher>(db => CreateDatabase(db, remoteFileCache), FeatureState.Default2), true);
        if (languageService.Settings.Comments.ScanEntireProjectForComments)
        {
            // The task scan is skipped when the profile suppresses it or when a packed database is
            // used.
            if ((profile == null || !profile.SuppressTaskScanning) && packedDatabaseUrl == null)
            {
                // The scan thread works on a separate array copy of the source list rather than on
                // the live collection.
                var files = sourceFiles.ToArray();
                taskScanThread = new Thread(() => ScanForTaskComments(files));
                taskScanThread.Start();
            }
        }
        // For Arduino projects the prototype insertion point in the main sketch is found and
        // applied to the engine at once; any failure is only logged, so construction still
        // succeeds.
        if (languageExtension is DomainSpecificLanguageExtension.Arduino arduino)
        {
            try
            {
                SourceText sketchText = GetSourceText(arduino.MainSketchPath);
                arduinoInjectionPoint = PrototypeInjector.FindInjectionPoint(arduino.MainSketchPath, sketchText, arduino.PrototypeMacroName, ProjectBackendLog);
                database.Execute(ApplyArduinoPrototypes, FeatureState.Default2);
            }
            catch (Exception ex)
            {
                ProjectBackendLog.LogException(ex, "while trying to insert Arduino function prototypes");
            }
        }
    }

    /// <summary>
    /// The engine returns a serialized byte block, which is deserialized here into the symbol match
    /// array.
    /// </summary>
    public SymbolMatch[] GetSourceFileInfos(DocumentHandle document, string path, string[] files)
    {
        return RawBlockReader.Deserialize<SymbolMatch[]>(database.ExecuteWithRetry<byte[]>(k => k.CheckMacros(document, path, files), FeatureState.Default2), 0, default(ObjectSerializer.SerializerOptions));
    }

    /// <summary>
    /// Wraps one clang-format formatter created lazily through a factory, together with the style
    /// file it was configured from, so formatting can pick up edits to that file.
    /// </summary>
    public class ClangFormatConfig : IDisposable
    {
        public readonly string FormatFilePath;
        private CppLanguageService.CppLanguageServiceObject languageService;
        private RemoteObjectHolder<CppLanguageService.CompletionContext> formatter;
        private DateTime lastWriteTime;

        /// <summary>
        /// Formats a byte range through the remote formatter and hands the formatted bytes back in
        /// result; the cursor value passed in is given to the formatter as a local copy.
        /// </summary>
        public byte[] FormatBytes(string path, byte[] data, int start, int length, ref int cursor, out byte[] result, int flags = 0)
        {
            int cursorValue = cursor;
            byte[] output = null;
            try
            {
                return formatter.ExecuteWithRetry<byte[]>(k =>
                {
                    // An unusable formatter throws RemoteObjectUnusableException, which
                    // ExecuteWithRetry is given to handle.
                    if (!k.IsUsable())
                    {
                        throw new RemoteObjectUnusableException();
                    }
                    if (FormatFilePath != null)
                    {
                        try
                        {
                            DateTime timestamp = File.GetLastWriteTime(FormatFilePath);
                            // The style is reloaded only when the file's write time differs from
                            // the last one seen; errors while reading it leave the previous style
                            // in place.
                            if (timestamp != lastWriteTime)
                            {
                                lastWriteTime = timestamp; //Update the field
                                k.SetStyle(languageService.PreprocessClangFormatFile(File.ReadAllText(FormatFilePath)));
                            }
                        }
                        catch
                        {
                        }
                    }
                    return k.Format(path, data, start, length, ref cursorValue, out output, flags);
                }, FeatureState.Default2);
            }
            finally
            {
                // Runs even when formatting throws, so result is always assigned; it stays null if
                // the formatter never produced output.
                result = output;
            }
        }

        public void Dispose()
        {
            formatter.TryRelease();
        }

        /// <summary>
        /// Stores the style file's current write time so the first FormatBytes call does not reload
        /// a style the factory has just applied.
        /// </summary>
        public ClangFormatConfig(CppLanguageService.CppLanguageServiceObject service, ExecutionManager manager, string formatFilePath, ExecutionManager.ExecutionDelegate<CppLanguageService.CompletionContext> factory)
        {
            languageService = service;
            formatter = new RemoteObjectHolder<CppLanguageService.CompletionContext>(manager, factory, true);
            FormatFilePath = formatFilePath;
            try
            {
                if (FormatFilePath != null)
                {
                    lastWriteTime = File.GetLastWriteTime(FormatFilePath);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Chooses the clang-format style for a file: the nearest .clang-format found by walking up
    /// from the file's directory, then an explicit file named in the project settings, then the
    /// host's synchronized settings file. Returns null when no .clang-format was found and the
    /// chosen engine is not ClangFormat, which means no clang-format formatting for this file.
    /// </summary>
    internal ClangFormatConfig CreateFormattingConfig(string path)
    {
        using (ProjectBackendLog.BeginOperation("Determining code formatting settings for " + path, Array.Empty<object>()))
        {
            // Per-project values, when set, win over the global formatting settings.
            bool checkForClangFormatFiles = settings.CheckForClangFormatFiles ?? languageService.Settings.FormattingEngine.CheckForClangFormatFiles;
            CppCodeFormattingEngine engine = settings.FormattingEngine ?? languageService.Settings.FormattingEngine.DefaultFormattingEngine;
            string clangFormatFile = null;
            if (checkForClangFormatFiles && !IsUrl(path))
            {
                try
                {
                    string dir = Path.GetDirectoryName(path);
                    // Walks from the file's directory toward the root; for "C:\a\b\x.cpp" it
                    // checks "C:\a\b", then "C:\a", then "C:\".
                    while (true)
                    {
                        string candidate = Path.Combine(dir, ".clang-format");
                        if (File.Exists(candidate))
                        {
                            clangFormatFile = candidate;
                            break;
                        }
                        string parent = Path.GetDirectoryName(dir);
                        // Stops at the root, where the parent is empty or not shorter than the
                        // current directory.
                        if (string.IsNullOrEmpty(parent) || (parent.Length >= dir.Length))
                            break;
                        dir = parent;
                    }
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying to locate .clang-format file for " + path);
                }
            }
            // This return comes before the explicit-file check, so an explicit file is used only
            // when the engine is ClangFormat.
            if (clangFormatFile == null && engine != CppCodeFormattingEngine.ClangFormat)
            {
                return null;
            }
            //Allow to override .clang-format within this project
            if (clangFormatFile == null && !string.IsNullOrEmpty(settings.ExplicitClangFormatFile))
            {
                try
                {
                    // The explicit file is resolved relative to the project file's directory; a
                    // missing file is logged and the search continues with the host settings file.
                    string explicitFile = Path.Combine(Path.GetDirectoryName(projectFile), settings.ExplicitClangFormatFile);
                    if (!File.Exists(explicitFile))
                        throw new Exception("Missing " + explicitFile);
                    clangFormatFile = explicitFile;
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying to check the explicit .clang-format file for " + path);
                }
            }
            // Falls back to the host's synchronized clang-format settings file, which may itself
            // be null.
            if (clangFormatFile == null)
                clangFormatFile = languageService.Host.ClangFormatSettingsSynchronizer.SettingsFile;
            return new ClangFormatConfig(languageService, database.executionManager, clangFormatFile, () =>
            {
                CppLanguageService.CompletionContext context = languageService.CodeDBFactory.ExecuteWithRetry<CppLanguageService.CompletionContext>(k => k.CreateClangFormatter(), FeatureState.Default2);
                try
                {
                    if (clangFormatFile != null && File.Exists(clangFormatFile))
                    {
                        string text = GetSourceText(clangFormatFile).Text;
                        context.SetStyle(languageService.PreprocessClangFormatFile(text));
                    }
                }
                catch (Exception ex)
                {
                    ProjectBackendLog.LogException(ex, "while trying load " + clangFormatFile);
                }
                return context;
            });
        }
    }

    /// <summary>
    /// Trims trailing separators and adds exactly one: '/' for URLs and '\' for local paths, so
    /// "C:\inc\\" becomes "C:\inc\".
    /// </summary>
    private string AppendDirectorySeparator(string path)
    {
        if (IsUrl(path))
        {
            return path.TrimEnd(new char[] { '/' }) + '/';
        }
        return path.TrimEnd(new char[] { '\\' }) + '\\';
    }

    /// <summary>
    /// Resolves external source list paths; empty entries are skipped, URLs and rooted paths are
    /// kept, and other paths are taken relative to the project file's directory.
    /// </summary>
    private static List<string> ResolveExternalSourceSetFiles(string projectFilePath, string[] files)
    {
        var result = new List<string>();
        if (files != null)
        {
            foreach (var file in files)
            {
                if (string.IsNullOrEmpty(file))
                {
                    continue;
                }
                string path;
                if (IsUrl(file) || Path.IsPathRooted(file))
                {
                    path = file;
                }
                else
                {
                    path = Path.Combine(Path.GetDirectoryName(projectFilePath), file);
                }
                result.Add(path);
            }
        }
        return result;
    }

    /// <summary>
    /// Runs on the scan thread. It finds comments whose first word is a task keyword in every
    /// project file, reusing cached results for files whose timestamp has not changed, saves the
    /// result to CommentTasks.dat, and reports all tasks to the service wrapper on a background
    /// invocation.
    /// </summary>
    private void ScanForTaskComments(IEnumerable<KeyValuePair<string, bool>> files)
    {
        try
        {
            var classifier = new CharClassifier(null, false);
            // Keywords come from a semicolon-separated setting matched case-insensitively; an
            // empty setting yields only an empty entry, which can never match because a found word
            // has at least one character.
            var keywords = (languageService.Settings.Comments.TaskKeywords ?? "").Split(new[] { ';' }).ToHashSet2<string>(StringComparer.InvariantCultureIgnoreCase);
            var cacheFile = Path.Combine(databaseDirectory, "CommentTasks.dat");
            var collections = new Dictionary<string, CommentBasedTaskCollection>();
            var serializer = new DataContractSerializer(typeof(CommentBasedTaskCollection[]));
            // A missing or unreadable cache file is ignored and every file is scanned.
            try
            {
                if (File.Exists(cacheFile))
                {
                    using (var stream = File.OpenRead(cacheFile))
                    {
                        foreach (var cached in (CommentBasedTaskCollection[])serializer.ReadObject(stream))
                        {
                            // Cached entries start unmatched; any still unmatched after the scan
                            // belong to files no longer in the list and are dropped.
                            cached.Matched = false;
                            collections[cached.FilePath] = cached;
                        }
                    }
                }
            }
            catch
            {
            }
            languageService.LogEvent("Scanning source/header files for tasks...");
            int taskCount = 0, fileCount = files.Count(), fileIndex = 0;
            DateTime lastReport = DateTime.Now;
            foreach (var file in files)
            {
                try
                {
                    fileIndex++;
                    // Returns without writing the cache or reporting tasks once the backend has
                    // been disposed.
                    if (disposed)
                    {
                        return;
                    }
                    // Progress is logged at most about once per second.
                    if ((DateTime.Now - lastReport).TotalMilliseconds > 1000)
                    {
                        lastReport = DateTime.Now;
                        languageService.LogEvent(string.Format("Scanning {0} ({1}/{2}) for task comments...", file.Key, fileIndex, fileCount));
                    }
                    DateTime timestamp;
                    // Remote files get their timestamp from the remote cache and local files from
                    // the file system; the cached entry is reused only when the timestamps are
                    // equal.
                    if (remoteFileCache != null && file.Key.Contains("://"))
                    {
                        timestamp = remoteFileCache.GetFileTimestamp(file.Key);
                    }
                    else
                    {
                        timestamp = File.GetLastWriteTime(file.Key);
                    }
                    if (collections.TryGetValue(file.Key, out var collection) && collection.Timestamp == timestamp)
                    {
                        collection.Matched = true;
                        taskCount += collection.Tasks.Count;
                        continue;
                    }
                    // The tokenizer state is carried from line to line so a comment opened on one
                    // line is still recognised as comment on the next.
                    var state = CharClassifier.KeywordCategory.Code;
                    collection = new CommentBasedTaskCollection()
                    {
                        FilePath = file.Key,
                        Matched = true,
                        Timestamp = timestamp
                    };
                    foreach (var line in GetSourceText(file.Key).EnumerateLines())
                    {
                        var matches = classifier.Tokenize(line.Text, ref state, true);
                        if (matches == null)
                        {
                            continue;
                        }
                        if (disposed)
                        {
                            return;
                        }
                        foreach (var match in matches.Where(k => k.Category == CharClassifier.KeywordCategory.Comment))
                        {
                            var comment = line.Text.Substring(match.Start, match.GetLength());
                            int wordStart = -1, wordEnd = comment.Length;
                            for (int pos = 0; pos < comment.Length; pos++)
                            {
                                if (wordStart == -1 && CharClassifier.IsIdentifierChar(comment[pos]))
                                {
                                    wordStart = pos;
                                }
                                if (wordStart != -1 && !CharClassifier.IsIdentifierChar(comment[pos]))
                                {
                                    wordEnd = pos;
                                    break;
                                }
                            }
                            if (wordStart >= 0)
                            {
                                var keyword = comment.Substring(wordStart, wordEnd - wordStart);
                                if (keywords.Contains(keyword))
                                {
                                    // Character is the word's column in the whole line, the
                                    // comment token's start plus the word's offset within it; the
                                    // stored text is the comment trimmed of spaces, tabs, '*' and
                                    // '/'.
                                    collection.Tasks.Add(new CommentBasedTaskCollection.Task()
                                    {
                                        Line = line.LineNumber,
                                        Character = wordStart + match.Start,
                                        Text = comment.Trim(' ', '\t', '*', '/')
                                    });
                                    taskCount++;
                                }
                            }
                        }
                    }
                    // Stored even when no tasks were found, so the file's timestamp is cached and
                    // the next scan can skip it.
                    collections[collection.FilePath] = collection;
                }
                catch
                {
                }
            }
            // ToArray takes a copy first because the dictionary is modified inside the loop.
            foreach (var stale in collections.Where(k => !k.Value.Matched).ToArray<KeyValuePair<string, CommentBasedTaskCollection>>())
            {
                collections.Remove(stale.Key);
            }
            // A cache that cannot be written is ignored; the next scan just reads more files.
            try
            {
                using (var stream = File.Create(cacheFile))
                {
                    serializer.WriteObject(stream, collections.Values.ToArray<CommentBasedTaskCollection>());
                }
            }
            catch
            {
            }
            languageService.LogEvent(string.Format("Found {0} tasks after scanning {1} files.", taskCount, fileCount));
            // The report runs through ServiceHost.BackgroundInvoke, and a failure in it is
            // ignored.
            ServiceHost.BackgroundInvoke(() =>
            {
                try
                {
                    languageService.ServiceWrapper.ReportTasks(ProjectPath, collections.Values.ToArray<CommentBasedTaskCollection>());
                }
                catch
                {
                }
            }, false);
        }
        catch (Exception ex)
        {
            languageService.LogException(ex, "while trying to scan project for comments");
        }
    }

    /// <summary>
    /// Listener for remote directory refreshes; it forwards the event to the engine if a database
    /// still exists and swallows any failure.
    /// </summary>
    private void OnRemoteDirectoriesUpdated()
    {
        try
        {
            database?.Execute(k => k.OnRemoteDirectoriesUpdated(), FeatureState.Default2);
        }
        catch
        {
        }
    }

    public EvaluatorContext CreateSourceTextProvider()
    {
        return new SourceTextProvider(this);
    }

    /// <summary>
    /// Evaluator context that reads trimmed source ranges, caching each loaded file
    /// case-insensitively for the life of this provider so repeated reads of one file load it once.
    /// </summary>
    private class SourceTextProvider : EvaluatorContext
    {
        private ProjectJalsaVioBackend backend;
        private CharClassifier classifier = new CharClassifier(null, false);
        private Dictionary<string, SourceText> cache = new Dictionary<string, SourceText>(StringComparer.InvariantCultureIgnoreCase);

        public SourceTextProvider(ProjectJalsaVioBackend owner)
        {
            backend = owner;
        }

        /// <summary>
        /// A null path throws before the cache is touched; a file that yields no text throws with
        /// its path.
        /// </summary>
        public string ReadSourceRange(string path, int start, int end)
        {
            SourceText text = cache.GetOrInsert<string, SourceText>(path ?? throw new Exception("Unspecified source file"), p => backend.GetSourceText(p));
            if (text == null)
            {
                throw new Exception("Failed to load " + path);
            }
            return text.GetTrimmedLineSegment(start, end, classifier);
        }
    }

    /// <summary>
    /// Fetches data objects for the given headers as one serialized block and reads its values by
    /// header name; a null block throws.
    /// </summary>
    public Value[] QueryHeaderInfos(DocumentHandle document, string path, string[] headers)
    {
        return ObjectDeserializer.ReadByNames(database.ExecuteWithRetry<byte[]>(k => k.GetDataObjects(document, path, headers), FeatureState.Default2) ?? throw new Exception("Failed to query data object"), headers);
    }

    public bool IsFileInIndex(DocumentHandle document)
    {
        return database.ExecuteWithRetry<bool>(k => k.IsFileInIndex(document), FeatureState.Default2);
    }

    private bool IsSourceFile(string path)
    {
        return languageService.IsSourceFileExtension(Path.GetExtension(path));
    }

    /// <summary>
    /// Builds and configures the engine: creates the database, submits sources and flags, applies
    /// engine options, sets up header discovery and smart-pointer tuning, starts indexing, and
    /// registers extra keywords. External source lists are loaded first because they can replace
    /// cFlags and cxxFlags, which the creation call reads.
    /// </summary>
    private DirectoryMatcher CreateDatabase(CodeDatabase factory, RemoteFileCache remoteCache)
    {
        var externalSources = LoadExternalSources();
        DirectoryMatcher db = null;
        // Up to five tries; a database reporting a non-zero state is disposed, and the next try
        // follows after about 100 ms.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            db = factory.CreateDatabase(packedDatabaseUrl ?? databaseDirectory, cFlags?.Flags, cxxFlags?.Flags, remoteCache?.GetEngineObject(), Path.GetFileNameWithoutExtension(projectFile), languageService.RouteDatabaseLogEvents, languageExtension is DomainSpecificLanguageExtension.Arduino);
            if (db.GetState() != 0)
            {
                ((IDisposable)db).Dispose();
                Thread.Sleep(100);
                continue;
            }
            // A packed database that loads with zero files is replaced by a regular one:
            // packedDatabaseUrl is cleared so the next creation uses databaseDirectory.
            if (packedDatabaseUrl != null && db.GetFileCount() == 0)
            {
                languageService.LogManager.WriteAt(EngineLogger.EntryType.Warning, EngineLogger.Component.CodeDatabase, "Failed to load pre-packed code database from " + packedDatabaseUrl + ". Will create a regular code database instead.", DateTime.Now);
                packedDatabaseUrl = null;
                ((IDisposable)db).Dispose();
                // Undoes the loop increment so the fallback to a regular database does not use up
                // one of the five tries.
                attempt--;
                continue;
            }
            break;
        }
        // When the pre-built block is complete, it replaces the per-file source list entirely.
        if (rawDataBlock?.ArgumentTable != null && rawDataBlock?.Data != null && rawDataBlock?.StringTable != null)
        {
            using (ProjectBackendLog.BeginOperation("Reporting pre-built source configuration block to Clang engine...", Array.Empty<object>()))
            {
                db.SetSources(new DirectoryMatcher.c1()
                {
                    a = rawDataBlock.ArgumentTable,
                    b = rawDataBlock.StringTable,
                    c = rawDataBlock.Data
                });
            }
        }
        else
        {
            using (ProjectBackendLog.BeginOperation(string.Format("Reporting {0} + {1} extra sources to Clang engine...", sourceFiles?.Count ?? 0, externalSources?.Count ?? 0), Array.Empty<object>()))
            {
                CFLAGSFilters filters = flagsCache.GetCurrentFilters();
                var sources = new SourceFileList.Builder();
                if (sourceFiles != null)
                {
                    foreach (KeyValuePair<string, bool> file in sourceFiles)
                    {
                        // Only entries whose value is true are submitted.
                        if (file.Value)
                        {
                            // Project files that also appear in an external list are left out
                            // here; the external entry, with its own flags, is added below
                            // instead.
                            if (externalSources == null || externalSourceFiles?.ContainsKey(file.Key) != true)
                            {
                                CompilerFlagsForJalsaVio flags = null;
                                perFileFlags?.TryGetValue(file.Key, out flags);
                                // The per-file override, if any, is filtered as C when the name
                                // ends in ".c" in any letter case and as C++ otherwise.
                                flags = flagsCache.FilterFlags(flags, file.Key.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase), filters);
                                // Headers and other non-source extensions are not submitted as
                                // translation units.
                                if (IsSourceFile(file.Key))
                                {
                                    sources.Add(file.Key, flags);
                                }
                            }
                        }
                    }
                }
                if (externalSources != null)
                {
                    ProjectBackendLog.Log("Adding {0} external source files from {1} external files", new object[]
                    {
                        externalSources.Count,
                        externalSourceSetFiles == null ? 0 : externalSourceSetFiles.Count
                    });
                    foreach (var source in externalSources)
                    {
                        sources.Add(source.Key, source.Value);
                    }
                }
                var submitted = db.SetSources(sources.Build());
                ProjectBackendLog.Info2("Code model submitted to Clang engine: " + submitted.ToString());
            }
        }
        // The flag cache is cleared once every source has been submitted.
        flagsCache.ClearCache();
        ApplyEngineSettings(db);
        // Header discovery runs only when the project mode is not Disabled and the global setting
        // allows it; with no per-project settings, the defaults of a new HeaderDiscoverySettings
        // are used.
        var discovery = settings.DiscoverySettings ?? new HeaderDiscoverySettings();
        if (DiscoveryMode != HeaderDiscoveryMode.Disabled && languageService.Settings.Other.EnableHeaderDiscovery)
        {
            List<string> searchDirs = new List<string>();
            if (discovery.SearchInProjectDir)
            {
                searchDirs.Add(Path.GetDirectoryName(ProjectPath));
            }
            if (discovery.ExtraSearchDirs != null)
            {
                searchDirs.AddRange(discovery.ExtraSearchDirs);
            }
            // The search list holds the project directory when enabled, followed by any extra
            // directories.
            db.SetHeaderDiscovery(true, searchDirs.ToArray(), discovery.SearchInSourceDirs, discovery.SearchInIncludeSubdirs, downloadablePackageRoots);
            db.UpdateIgnoredHeaders(true, discovery.IgnoredHeaders, false);
            db.UpdateIgnoredHeaders(false, discovery.IgnoredDirs, false);
        }
        // Smart pointer, allocator and deallocator names are loaded from a tuning file in the user
        // data folder.
        var tuning = CppEngine.ClangEngineTuningInfo.Load(ServiceHost.GetUserDataFolder());
        db.SetSmartPointersAndAllocators(tuning.SmartPointers, tuning.Allocators, tuning.Deallocators);
        // Local projects start indexing at once; remote ones wait until the remote cache has
        // finished loading.
        if (remoteCache == null)
        {
            db.StartIndexing();
        }
        else
        {
            remoteCache.RunWhenLoaded(new ThreadStart(db.StartIndexing));
        }
        // Extra keywords come from a semicolon-separated setting, with empty entries dropped, so
        // "a;;b" gives two keywords.
        db.SetExtraKeywords((languageService.Settings.CodeCompletion.ExtraSuggestedCPPKeywords ?? "").Split(new char[] { ';' }).ArrayWhere<string>(s => !string.IsNullOrEmpty(s)));
        return db;
    }

    /// <summary>
    /// Reads every external source list. Lines starting with "basedir=" set the base for later
    /// entries, lines starting with "args=" set the default flags, and other lines name a file
    /// optionally followed by "|flags" or "|+flags". Returns null only when no list files are
    /// configured; a list that fails to load is logged and the others are still read.
    /// </summary>
    private List<KeyValuePair<string, CompilerFlagsForJalsaVio>> LoadExternalSources()
    {
        List<KeyValuePair<string, CompilerFlagsForJalsaVio>> result = null;
        foreach (var listFile in externalSourceSetFiles ?? new List<string>())
        {
            try
            {
                // The result list is created before the file is read, so it is non-null even if
                // every list fails to load.
                if (result == null)
                {
                    result = new List<KeyValuePair<string, CompilerFlagsForJalsaVio>>();
                }
                if (externalSourceFiles == null)
                {
                    externalSourceFiles = new SourceFileCollection();
                }
                // Entries are relative to the list file's own directory until a "basedir=" line
                // changes it.
                var baseDir = Path.GetDirectoryName(listFile);
                bool baseDirIsUrl = false;
                foreach (var line in File.ReadAllLines(listFile))
                {
                    if (line.StartsWith("basedir="))
                    {
                        // Substring(8) skips the eight characters of "basedir="; the new base is
                        // checked for "://" so entries under it are combined as URLs.
                        baseDir = line.Substring(8);
                        baseDirIsUrl = IsUrl(baseDir);
                        continue;
                    }
                    else if (line.StartsWith("args="))
                    {
                        // Substring(5) skips "args="; "$(ProjectDir)" is replaced by the current
                        // base directory and the rest is split on single spaces, and both default
                        // chunks become this one chunk.
                        cFlags = cxxFlags = new CompilerFlagChunkForJalsaVio(line.Substring(5).Replace("$(ProjectDir)", baseDir).Split(' '));
                        continue;
                    }
                    // With no '|', the line is only a path and the entry gets no flags of its own.
                    var separator = line.IndexOf('|');
                    KeyValuePair<string, CompilerFlagsForJalsaVio> entry;
                    if (separator == -1)
                    {
                        entry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(CombineBasePath(baseDir, line, baseDirIsUrl), null);
                    }
                    else if ((line.Length > (separator + 1)) && (line[separator + 1] == '+'))
                    {
                        // "main.cpp|+-DX" adds "-DX" on top of the defaults, taken from cFlags for
                        // ".c" files and from cxxFlags otherwise; Substring(separator + 2) skips
                        // both the '|' and the '+'.
                        var path = CombineBasePath(baseDir, line.Substring(0, separator), baseDirIsUrl);
                        var baseFlags = path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase) ? cFlags : cxxFlags;
                        entry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(path, new CompilerFlagChunkForJalsaVio(line.Substring(separator + 2).Replace("$(ProjectDir)", baseDir).Split(' '), baseFlags).ToFlagCollection());
                    }
                    else
                    {
                        // "main.cpp|-DX" gives the file "-DX" as its own flags, without the
                        // defaults.
                        entry = new KeyValuePair<string, CompilerFlagsForJalsaVio>(CombineBasePath(baseDir, line.Substring(0, separator), baseDirIsUrl), new CompilerFlagChunkForJalsaVio(line.Substring(separator + 1).Replace("$(ProjectDir)", baseDir).Split(' ')).ToFlagCollection());
                    }
                    result.Add(entry);
                    // Recording the path lets CreateDatabase and BelongsToProject recognise it as
                    // coming from an external list.
                    externalSourceFiles[entry.Key] = true;
                }
            }
            catch (Exception ex)
            {
                ProjectBackendLog.LogException(ex, "while trying to load source file list from " + listFile);
            }
        }
        return result;
    }

    /// <summary>
    /// URL bases are combined with PathUtilities.MakeAbsolute and local bases with Path.Combine.
    /// </summary>
    private static string CombineBasePath(string baseDir, string relativePath, bool isUrl)
    {
        if (isUrl)
        {
            return PathUtilities.MakeAbsolute(baseDir, relativePath);
        }
        return Path.Combine(baseDir, relativePath);
    }

    /// <summary>
    /// Asks the code database factory to run its header discovery call again; failures are logged
    /// and not rethrown.
    /// </summary>
    public void RetryHeaderDiscovery()
    {
        try
        {
            languageService.CodeDBFactory.Execute(k => k.p(), FeatureState.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to retry header discovery");
        }
    }

    /// <summary>
    /// Stops the current header search through the factory and, when requested, also turns off
    /// header discovery for this project's database.
    /// </summary>
    public void CancelHeaderSearch(bool disableDiscovery)
    {
        try
        {
            languageService.CodeDBFactory.Execute(k => k.f1(), FeatureState.Default2);
            if (disableDiscovery)
            {
                database.Execute(k => k.SetHeaderDiscovery(false, null, false, false, null), FeatureState.Default2);
            }
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to cancel header search");
        }
    }

    /// <summary>
    /// Passes an ignore-list update to the engine; the flag selects the header list or the
    /// directory list, as CreateDatabase uses it, and replace is passed through.
    /// </summary>
    public void UpdateIgnoredHeaders(bool headers, string[] entries, bool replace)
    {
        try
        {
            database.ExecuteWithRetry<int>(k =>
            {
                k.UpdateIgnoredHeaders(headers, entries, replace);
                return 0;
            }, FeatureState.Default2);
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
            database.ExecuteWithRetry<int>(k =>
            {
                k.AddHeaderDiscoveryDirectory(directory, recursive);
                return 0;
            }, FeatureState.Default2);
        }
        catch (Exception ex)
        {
            HeaderDiscoveryLog.LogException(ex, "while trying to add a new header discovery directory");
        }
    }

    /// <summary>
    /// Tells the engine the translation unit changed, with true as the third argument;
    /// HandleSourceFileClosed makes the same call with false.
    /// </summary>
    public void ReportTuChange(DocumentHandle document, string path)
    {
        try
        {
            database.ExecuteWithRetry<int>(k =>
            {
                k.ReportTuChange(document, path, true);
                return 0;
            }, FeatureState.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to report TU change");
        }
    }

    /// <summary>
    /// Sets the flag when clear is false and removes it when clear is true; callers pass an "index
    /// X" setting, so enabling indexing removes the matching "no X" exclusion.
    /// </summary>
    private static void SetFlag(ref RelationKind flags, bool clear, RelationKind flag)
    {
        if (!clear)
        {
            flags |= flag;
        }
        else
        {
            flags &= ~flag;
        }
    }

    /// <summary>
    /// Copies indexing and display settings into a CodeDatabaseOptions value and sends it to the
    /// engine, then sets the IntelliSense-only PCH if one is configured. ApplySettings runs this
    /// again through ReapplyEngineSettings when per-project settings change.
    /// </summary>
    private void ApplyEngineSettings(DirectoryMatcher db)
    {
        var options = CodeDatabaseOptions.Default;
        options.PrecompiledHeaders.MaxPrecompiledHeadersPerFile = languageService.Settings.Indexing.PrecompiledHeaders.MaxPrecompiledHeadersPerFile;
        options.PrecompiledHeaders.PrecompiledHeaderRefThreshold = languageService.Settings.Indexing.PrecompiledHeaders.PrecompiledHeaderRefThreshold;
        options.PrecompiledHeaders.PreambleThresholdInSeconds = languageService.Settings.Indexing.PrecompiledHeaders.PreambleThresholdInSeconds;
        // Preamble lifetime is fixed here rather than taken from settings.
        options.PrecompiledHeaders.PreambleLifetime = PreambleLifetime.UntilReparse;
        options.GlobalCache.EnableMultithreadedParsing = languageService.Settings.Indexing.GlobalCache.EnableMultithreadedParsing;
        options.GlobalCache.MinValidFileFractionPerChunk = languageService.Settings.Indexing.GlobalCache.MinValidFileFractionPerChunk;
        options.GlobalCache.MinCoverageForFirstChunk = languageService.Settings.Indexing.GlobalCache.MinCoverageForFirstChunk;
        options.GlobalCache.MinFilesInLinkedChunk = languageService.Settings.Indexing.GlobalCache.MinFilesInLinkedChunk;
        options.GlobalCache.DefinitionLinkerMemorySoftLimitMB = languageService.Settings.Indexing.GlobalCache.DefinitionLinkerMemorySoftLimitMB;
        options.GlobalCache.MaxParseThreads = languageService.Settings.Indexing.GlobalCache.MaxParseThreads;
        options.GlobalCache.MultiThreadParserMemoryLimit = languageService.Settings.Indexing.GlobalCache.MultiThreadParserMemoryLimit;
        // Each line clears or sets one exclusion flag from one setting; lines that touch the same
        // flag are applied in order, so the last one wins.
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexSymbolDefinitions, RelationKind.flNoSymbolDefinitions);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexSymbolReferences, RelationKind.flNoSymbolReferences);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexMacroReferences, RelationKind.flNoSymbolReferences);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexInheritanceTree, RelationKind.flNoInheritanceTree);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexOverrideTree, RelationKind.flNoOverrideTree);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexDataUses, RelationKind.flNoDataUses);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexCallTree, RelationKind.flNoCallTree);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexFunctionPointerAssignments, RelationKind.flNoFunctionPointerAssignments);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexTypeLifecycle, RelationKind.flNoTypeSourceBuffers);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexIndirectTypeInstances, RelationKind.flNoLocalVariables);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexTypeLifecycle, RelationKind.flNoTypeFields);
        SetFlag(ref options.ExcludedRelations, languageService.Settings.Indexing.GlobalCache.IndexLocalVariables, RelationKind.flNoLocalVariables);
        // Switches come from a mix of global settings and per-project settings.
        options.SetSwitch(DatabaseSwitches.bReportUnverifiedCalls, languageService.Settings.Indexing.GlobalCache.RecordUnverifiedCalls);
        options.SetSwitch(DatabaseSwitches.bHideMessagesInSystemHeaderFiles, settings.HideErrorsInSystemHeaders);
        options.SetSwitch(DatabaseSwitches.bReportVariableSizes, settings.ShowVariableSizes);
        options.SetSwitch(DatabaseSwitches.bQuietParseMode, suppressClangMacros);
        options.SetSwitch(DatabaseSwitches.bEvaluateConstantExpressions, languageService.Settings.Other.ShowEvaluatedConstantValues);
        db.SetEngineOptions(options, languageService.Settings.Indexing.Other.EnableHeaderFileOptimization, languageService.Settings.Other.DiagnoseTULookup);
        // The PCH path is taken relative to the project file's directory; when the file does not
        // exist, an error is logged and the engine keeps its previous PCH setting.
        if (!settings.IntelliSenseOnlyPCH.IsNullOrEmpty())
        {
            string pchFile = Path.Combine(Path.GetDirectoryName(projectFile), settings.IntelliSenseOnlyPCH);
            if (!File.Exists(pchFile))
            {
                languageService.LogEvent("IntelliSense-only PCH file (" + pchFile + ") does not exist", EngineLogger.EntryType.Error);
                return;
            }
            db.SetPrecompiledHeader(pchFile);
        }
    }

    /// <summary>
    /// Filters the new chunks, stores them as the defaults and sends them to the engine in one
    /// database call, then invalidates so open files are reparsed; when the database is gone, only
    /// the invalidation runs.
    /// </summary>
    public void MergeFlags(CompilerFlagChunkForJalsaVio newCFlags, CompilerFlagChunkForJalsaVio newCxxFlags)
    {
        database?.ExecuteWithRetry<int>(k =>
        {
            newCFlags = flagsCache.FilterChunk(newCFlags, true, null);
            newCxxFlags = flagsCache.FilterChunk(newCxxFlags, false, null);
            cFlags = newCFlags;
            cxxFlags = newCxxFlags;
            k.SetDefaultFlags(newCFlags?.Flags, newCxxFlags?.Flags);
            return 0;
        }, FeatureState.Default2);
        Invalidate();
    }

    /// <summary>
    /// Invalidates the engine's cached results and queues ReparseOpenFiles on the service's invoke
    /// queue.
    /// </summary>
    public void Invalidate()
    {
        database?.Execute(k => k.Invalidate(), FeatureState.Default2);
        languageService.BeginInvoke(new ThreadStart(ReparseOpenFiles));
    }

    /// <summary>
    /// Installs a filter so only files belonging to this project are reparsed, logging each one
    /// through LogFlagReparse.
    /// </summary>
    private void ReparseOpenFiles()
    {
        try
        {
            languageService.ServiceWrapper.SetFilterHandler(new FileFilter(BelongsToProject), new FileEventHandler(LogFlagReparse));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle project flag changes for " + projectFile);
        }
    }

    public string[] GetOpenFilePaths()
    {
        return CollectionHelpers.ToArray<string>(CollectionHelpers.r<KeyValuePair<string, bool>, string>(sourceFiles, kvp => kvp.Key, kvp => kvp.Value));
    }

    /// <summary>
    /// Applies new flags file by file: each path is normalized, its flags filtered as C or C++ by
    /// the ".c" suffix, stored in perFileFlags and sent to the engine. Files the engine does not
    /// know are logged as warnings, and only the files in the list are then reparsed.
    /// </summary>
    public void SetProjectFlags(List<KeyValuePair<string, CompilerFlagsForJalsaVio>> flags)
    {
        if (flags == null)
        {
            return;
        }
        try
        {
            var updatedFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            database.Execute(k =>
            {
                foreach (var entry in flags)
                {
                    try
                    {
                        var path = NormalizePath(entry.Key);
                        var fileFlags = entry.Value;
                        updatedFiles.Add(path);
                        bool isCFile = path.EndsWith(".c", StringComparison.CurrentCultureIgnoreCase);
                        fileFlags = flagsCache.FilterFlags(fileFlags, isCFile, null);
                        // The table is updated even when the engine rejects the file, so a later
                        // CreateDatabase still uses these flags.
                        perFileFlags[path] = fileFlags;
                        if (!k.SetSourceFlags(path, fileFlags?.AllFlags))
                        {
                            ProjectBackendLog.LogWarning("Cannot update arguments for {0}: file not in project", new object[]
                            {
                                path
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectBackendLog.LogException(ex, null);
                    }
                }
            }, FeatureState.Default2);
            // The filter captures updatedFiles, so the reparse covers just the paths from this
            // call, compared case-insensitively.
            languageService.ServiceWrapper.SetFilterHandler(new FileFilter(c =>
            {
                return updatedFiles.Contains(c);
            }), new FileEventHandler(c =>
            {
                ProjectBackendLog.Log("Reparsing {0} due to updated flags", new object[]
                {
                    c
                });
            }));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, null);
        }
    }

    /// <summary>
    /// Adds the file to the engine when it is attached and has a source extension; a detach does
    /// nothing here.
    /// </summary>
    public void SetFileState(string path, bool attached)
    {
        try
        {
            if (attached && IsSourceFile(path))
            {
                database.ExecuteWithRetry<int>(k =>
                {
                    k.AddSource(path, null);
                    return 0;
                }, FeatureState.Default2);
            }
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to attach a new file to a project");
        }
    }

    /// <summary>
    /// Removes the file from the engine's source list; failures are logged, not rethrown.
    /// </summary>
    public void RemoveFile(string path)
    {
        try
        {
            database.ExecuteWithRetry<int>(k =>
            {
                k.RemoveSource(path);
                return 0;
            }, FeatureState.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to remove a file from a project");
        }
    }

    /// <summary>
    /// Records the given files as extra open files, then registers handlers so that files belonging
    /// to this project switch to this language service, logging each switch.
    /// </summary>
    public void AddIncludes(List<string> files)
    {
        try
        {
            if (files != null)
            {
                foreach (var file in files)
                    extraOpenFiles[file] = true;
            }
            languageService.ServiceWrapper.RegisterCommandHandler(CppLanguageService.CppLanguageServiceObject.guidVcLanguageService, typeof(CppLanguageService.CppLanguageServiceObject).GUID, new FileFilter(BelongsToProject), new FileEventHandler(LogVcServiceReplaced));
            languageService.ServiceWrapper.RegisterCommandHandler(new Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8"), typeof(CppLanguageService.CppLanguageServiceObject).GUID, new FileFilter(BelongsToProject), new FileEventHandler(LogServiceReplaced));
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to hook previously open files belonging to " + projectFile);
        }
    }

    /// <summary>
    /// A path belongs to the project if it is in sourceFiles, in an external source list, or in
    /// extraOpenFiles.
    /// </summary>
    private bool BelongsToProject(string path)
    {
        if (!sourceFiles.ContainsKey(path))
        {
            if (externalSourceFiles?.ContainsKey(path) != true)
            {
                return extraOpenFiles.ContainsKey(path);
            }
        }
        return true;
    }

    /// <summary>
    /// Releases project resources: hands open files back to the previous language service or
    /// removes this backend's handlers, marks the backend disposed, releases the remote cache and
    /// the database, and clears reported tasks.
    /// </summary>
    public void Dispose()
    {
        try
        {
            // For VC++-based projects the two service identifiers are passed in the reverse order
            // from AddIncludes, so matching files are registered back to the VC++ service.
            if (isVcppBased)
            {
                languageService.ServiceWrapper.RegisterCommandHandler(typeof(CppLanguageService.CppLanguageServiceObject).GUID, CppLanguageService.CppLanguageServiceObject.guidVcLanguageService, new FileFilter(BelongsToProject), new FileEventHandler(LogVcServiceRestored));
            }
            else
            {
                languageService.ServiceWrapper.RemoveHandlers(this);
            }
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to unhook open files belonging to " + projectFile);
        }
        // Set before the resources are released so background work that checks it stops.
        disposed = true;
        remoteFileCache?.Dispose();
        remoteFileCache = null;
        database?.TryRelease();
        database = null;
        languageService.ServiceWrapper.ReportTasks(ProjectPath, null);
    }

    /// <summary>
    /// Acts only when enabled is true; inside the call, source files are added and paths without a
    /// source extension are passed to RemoveSource.
    /// </summary>
    public void SetIncludeEnabled(string path, bool enabled)
    {
        if (enabled)
        {
            database.ExecuteWithRetry<int>(k =>
            {
                if (enabled && IsSourceFile(path))
                {
                    k.AddSource(path, null);
                }
                else
                {
                    k.RemoveSource(path);
                }
                return 0;
            }, FeatureState.Default2);
        }
    }

    /// <summary>
    /// Asks the engine for a lookup worker for the TU containing path; background controls the
    /// third argument, passed inverted.
    /// </summary>
    public LookupWorker OpenTranslationUnit(string path, bool background, DocumentHandle document, bool wait = true, bool create = true)
    {
        return database.ExecuteWithRetry<LookupWorker>(k => k.FindTranslationUnit(path, true, !background, false, document, wait, create), FeatureState.Default2);
    }

    /// <summary>
    /// Creates a session for an opened file. The default handler's master TU is reused only when
    /// that session belongs to this backend; otherwise a default handle is passed. Returns null
    /// when the lookup fails.
    /// </summary>
    public ISourceFileHandler CreateTuHandle(string path, bool background)
    {
        LookupWorker worker = null;
        try
        {
            var session = BackendObject.ServiceWrapper.GetDefaultFileHandler() as SourceFileSession;
            if ((object)session?.CodeEngine != this)
            {
                session = null;
            }
            worker = OpenTranslationUnit(path, background, session?.MasterTU ?? default(DocumentHandle), true, true);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to lookup a TU for " + path);
        }
        // Files outside the project are recorded as extra open files even when the lookup failed,
        // so BelongsToProject accepts them.
        if (!sourceFiles.ContainsKey(path))
        {
            extraOpenFiles[path] = true;
        }
        if (worker == null)
        {
            return null;
        }
        return new SourceFileSession(languageService, projectFile, this, path, worker);
    }

    /// <summary>
    /// Finds or creates the TU handle for a path, waiting briefly for the result; if it is still
    /// running, a progress form is shown and the result is polled once more. The handle can still
    /// be invalid when this returns.
    /// </summary>
    public DocumentHandle LookupTranslationUnit(string path, bool background, DocumentHandle document, out bool created)
    {
        DocumentHandle handle = default(DocumentHandle);
        bool wasCreated = false;
        var worker = database.ExecuteWithRetry<LookupWorker>(k =>
        {
            var lookup = k.FindTranslationUnit(path, true, !background, false, document, true, true);
            lookup.TryGetResult(100, out handle, out wasCreated);
            return lookup;
        }, FeatureState.Default2);
        if (!handle.IsValid() && worker.IsRunning)
        {
            HeaderLookupProgressForm.ShowProgress(path, worker);
            worker.TryGetResult(100, out handle, out wasCreated);
        }
        created = wasCreated;
        return handle;
    }

    public DocumentHandle GetTranslationUnit(string path)
    {
        return database.ExecuteWithRetry<DocumentHandle>(k => k.GetLastTranslationUnit(path), FeatureState.Default2);
    }

    /// <summary>
    /// One symbol resolved at a position, with the hash and overload occurrences reported by the
    /// engine.
    /// </summary>
    public class ResolvedSymbol
    {
        public SymbolLookup Symbol;
        public readonly uint Hash;
        public DirectoryMatcher.Occurrence[] Overloads;

        public ResolvedSymbol(SymbolLookup symbol, uint hash)
        {
            Symbol = symbol;
            Hash = hash;
        }

        public string SymbolText => Symbol.GetQualifiedName();
        /// <summary>
        /// Compares the low four bits of m_DefinitionKind with a single kind value.
        /// </summary>
        public bool IsDefinition => ((int)Symbol.m_DefinitionKind & 15) == 5;
    }

    /// <summary>
    /// Requests completions at a position. Macros, code patterns and brief comments are always
    /// requested; globals, keywords and exact matching are added on request. With an immediate
    /// completion point, the query runs on synthetic text built by BuildImmediateCompletionText and
    /// the returned result carries that text and the shifted line and column.
    /// </summary>
    internal ParseResult2 CreateCompletionList(DocumentHandle document, string path, int line, int column, CodeReference reference, bool includeGlobals, bool includeKeywords, bool exactMatch, ImmediateCompletionPoint immediate)
    {
        CompletionFlags flags = CompletionFlags.IncludeMacros | CompletionFlags.IncludeCodePatterns | CompletionFlags.IncludeBriefComments;
        if (includeGlobals)
        {
            flags |= CompletionFlags.IncludeGlobals;
        }
        if (includeKeywords)
        {
            flags |= CompletionFlags.IncludeKeywords;
        }
        if (exactMatch)
        {
            flags |= CompletionFlags.ExactMatch;
        }
        NoOpUtilities.DoNothing();
        string immediateText = null;
        CompletionSuggestions list;
        int lineShift = 0, columnShift = 0;
        if (immediate != null)
        {
            immediateText = BuildImmediateCompletionText(path, ref line, ref column, immediate, out lineShift, out columnShift);
        }
        ColumnSpan chainSpan = default(ColumnSpan);
        // Template brackets are requested only for member access, meaning reference text ending in
        // "." or "->", when no immediate text is used and a full expression chain can be read
        // backward from the end; any error here just leaves the flag off.
        if (languageService.Settings.CodeCompletion.AutoInsertTemplateBrackets && immediateText == null && reference.Text != null)
        {
            try
            {
                if (reference.Text.EndsWith(".") || reference.Text.EndsWith("->"))
                {
                    var tokens = new TokenSource(reference.Text, reference.Location);
                    var chain = CppIntelliSenseSource.ExpressionChainReader.ReadChain(tokens, tokens.Tokens.Reverse<PreprocessorLines.TokenSpan>(), true);
                    if (chain != null)
                    {
                        flags |= CompletionFlags.TemplateBrackets;
                        chainSpan = new ColumnSpan(chain.GetSpan());
                    }
                }
            }
            catch
            {
            }
        }
        list = database.ExecuteWithRetry<CompletionSuggestions>(k => k.GetCompletions(document, path, line, column, (int)flags, immediateText), FeatureState.Default2);
        if (list == null)
        {
            return null;
        }
        // Without immediate text the result stores -1 for line and column; in both cases the chain
        // span is stored in g.
        if (immediate == null || immediateText == null)
        {
            return new ParseResult2(list, null, -1, -1) { g = chainSpan };
        }
        return new ParseResult2(list, immediateText, line, column) { g = chainSpan };
    }

    private class TokenSource : PreprocessorLines.ITokenTextSource
    {
        public string GetTokenText(PreprocessorLines.TokenSpan span)
        {
            return span.Token.GetText(text);
        }

        public IEnumerable<PreprocessorLines.TokenSpan> Tokens => tokens.Select(k => new PreprocessorLines.TokenSpan()
        {
            Line = 0,
            Token = k
        });

        private readonly CharClassifier.KeywordMatch[] tokens;
        private readonly string text;

        /// <summary>
        /// The category passed in is the tokenizer's starting state, so the text can be read as if
        /// it begins inside a comment or string.
        /// </summary>
        public TokenSource(string text, CharClassifier.KeywordCategory category)
        {
            tokens = new CharClassifier(null, false).Tokenize(text, ref category, false);
            this.text = text;
        }
    }

    /// <summary>
    /// Builds completion text from the buffer up to the insertion point, followed by point.FilePath
    /// and three CRLF line breaks, and moves line and column into that text. insertLine and
    /// insertColumn return the insertion point so GetArgumentHints can shift results back.
    /// </summary>
    private string BuildImmediateCompletionText(string path, ref int line, ref int column, ImmediateCompletionPoint point, out int insertLine, out int insertColumn)
    {
        SourceText text = GetSourceText(path);
        int originalColumn = column;
        // A valid Position gives the insertion line and column; otherwise point.Column is used as
        // the line, with column 0.
        if (point.Position.Valid)
        {
            insertLine = point.Position.Line;
            insertColumn = point.Position.CharOffset;
        }
        else
        {
            insertLine = point.Column;
            insertColumn = 0;
        }
        int offset = text.GetLineStart(insertLine) + insertColumn;
        // An insertion point past the end of the text throws.
        if (offset > text.Text.Length)
        {
            throw new Exception("Invalid immediate completion location");
        }
        string result = text.Text.Substring(0, offset) + point.FilePath + "\r\n\r\n\r\n";
        line = insertLine;
        // The column lands inside the inserted text, capped at its length: insertColumn 4,
        // inserted text length 4 and original column 10 give column 8.
        column = insertColumn + Math.Min(originalColumn, point.FilePath.Length);
        return result;
    }

    /// <summary>
    /// BuildImmediateCompletionText inserts the FilePath characters into the buffer copy at
    /// Position, or at the start of line Column when Position is not valid.
    /// </summary>
    public class ImmediateCompletionPoint
    {
        public SourceCoordinates Position;
        public int Column;
        public string FilePath;
    }

    /// <summary>
    /// Gets argument hints at a position, optionally on immediate completion text, using the
    /// template and typedef settings.
    /// </summary>
    public ArgumentHintResult GetArgumentHints(DocumentHandle document, string path, int line, int column, ImmediateCompletionPoint immediate)
    {
        bool resolveTemplateTypes = languageService.Settings.ArgumentHints.ResolveTemplateTypes;
        bool qualifyTypedefs = languageService.Settings.ArgumentHints.QualifyTypedefs;
        string immediateText = null;
        int lineShift = 0, columnShift = 0;
        if (immediate != null)
        {
            immediateText = BuildImmediateCompletionText(path, ref line, ref column, immediate, out lineShift, out columnShift);
        }
        ArgumentHintResult hints = database.ExecuteWithRetry<ArgumentHintResult>(k => k.GetArgumentHints(document, path, line, column, resolveTemplateTypes, qualifyTypedefs, immediateText), FeatureState.Default2);
        // With immediate text, i and f are shifted back by lineShift when non-zero, and when
        // either becomes 1 its paired b or h is shifted back by columnShift: i = 5 with lineShift
        // 4 gives 1, so b is reduced too.
        if (immediateText != null)
        {
            if (hints.i != 0)
            {
                hints.i -= lineShift;
                if (hints.i == 1)
                {
                    hints.b -= columnShift;
                }
            }
            if (hints.f != 0)
            {
                hints.f -= lineShift;
                if (hints.f == 1)
                {
                    hints.h -= columnShift;
                }
            }
        }
        return hints;
    }

    /// <summary>
    /// Resolves the symbols at a position: the engine looks up entities at the offset, then each
    /// one gets its occurrences and hash. Returns null when nothing is found.
    /// </summary>
    public ResolvedSymbol[] ResolveSymbols(DocumentHandle document, string path, SearchEngineHandle engine, SourceCoordinates coordinates, CharClassifier.KeywordCategory category, string macroName, bool includeOverloads, CodeCompletionMode mode, ExpressionMode expressionMode)
    {
        // Preprocessor keywords add Member to the mode; any category other than identifier drops
        // the macro name before the lookup.
        if (category == CharClassifier.KeywordCategory.PreprocessorKeyword)
        {
            mode |= CodeCompletionMode.Member;
        }
        else if (category != CharClassifier.KeywordCategory.Identifier)
        {
            macroName = null;
        }
        NoOpUtilities.DoNothing();
        return database.ExecuteWithRetry<ResolvedSymbol[]>(k =>
        {
            // The offset comes from the engine context; the buffer offset comes from the current
            // source text and falls back to that offset when the text is unavailable.
            int offset = engine.Context.GetOffset(coordinates, default(AdornmentSet.ParseOptions));
            int bufferOffset = GetSourceText(path)?.CoordinatesToByteOffset(coordinates) ?? offset;
            SymbolLookup[] symbols = k.LookupEntity(document, path, offset, macroName, (int)mode, engine.GetEngine(), bufferOffset);
            if (symbols == null || symbols.Length < 1)
            {
                return null;
            }
            ResolvedSymbol[] result = new ResolvedSymbol[symbols.Length];
            for (int index = 0; index < symbols.Length; index++)
            {
                var details = engine.GetEngine().FindOccurrences(symbols[index], path, includeOverloads, (int)expressionMode);
                result[index] = new ResolvedSymbol(symbols[index], details.Hash);
                if (details != null)
                {
                    result[index].Overloads = details.Occurrences;
                }
            }
            return result;
        }, FeatureState.Default2);
    }

    /// <summary>
    /// Looks up definitions for a known symbol; returns null when the engine reports no
    /// occurrences.
    /// </summary>
    public ResolvedSymbol ResolveSymbol(DocumentHandle document, SymbolLookup symbol, ExpressionMode mode, bool flag = false)
    {
        return database.ExecuteWithRetry<ResolvedSymbol>(k =>
        {
            var details = k.FindDefinitions(document, null, symbol, false, (int)mode, flag);
            var overloads = details?.Occurrences;
            if (overloads == null || overloads.Length < 1)
            {
                return null;
            }
            return new ResolvedSymbol(symbol, details.Hash) { Overloads = overloads };
        }, FeatureState.Default2);
    }

    /// <summary>
    /// Builds a hover tooltip. For a macro definition matching name it follows the macro tip
    /// setting: the preprocessed line, the evaluated expression, or the raw definition. Otherwise,
    /// or when those give nothing, it asks for exact-match completions at the position and joins
    /// the overload tips of items whose names match the resolved symbols, or match name when
    /// nothing was resolved.
    /// </summary>
    public TooltipFormatter.Tooltip GetTooltip(DocumentHandle document, string path, SearchEngineHandle engine, SourceCoordinates position, CharClassifier.KeywordCategory category, string name, SourceFileSession session, ITextBuffer buffer, out ResolvedSymbol[] symbols)
    {
        symbols = ResolveSymbols(document, path, engine, position, category, name, true, default(CodeCompletionMode), default(ExpressionMode));
        NoOpUtilities.DoNothing();
        if (languageService.Settings.CodeCompletion.PreprocessorMacroTipMode != CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.TargetEntityDescription && !string.IsNullOrEmpty(name))
        {
            var candidates = symbols;
            // Only a definition whose entity ID equals the hovered name counts as the macro, and
            // it must have a file.
            ResolvedSymbol macro = candidates != null ? candidates.FirstOrDefault(k => k.IsDefinition && k.Symbol.m_EntityID == name) : null;
            if (macro != null && macro.Symbol.File != null)
            {
                SourceText text = GetSourceText(path);
                switch (languageService.Settings.CodeCompletion.PreprocessorMacroTipMode)
                {
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedLine:
                    {
                        // The range covers only the hovered line, so Preprocess reads that whole
                        // line.
                        var lineRange = new SourceRange(new SourceCoordinates(position.Line, 0), new SourceCoordinates(position.Line, 0));
                        var nodes = Preprocess(engine, path, text, lineRange, null, false);
                        if (nodes != null && nodes.Length > 0)
                        {
                            return TooltipFormatter.Tooltip.FromText(PreprocessedTextWriter.WriteText(nodes, false));
                        }
                    }
                    break;
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.PreprocessedValue:
                    {
                        // Runs on the UI thread to find how far the macro use extends, then
                        // preprocesses that expression and shows the result.
                        var expression = ServiceHost.EvaluateOnUIThread<string>(() =>
                        {
                            SourceCoordinates end = position.AddChars(name.Length);
                            using (var tokenizer = new PreprocessorLines.LineTokenizer(session, text.Text.Split(new char[] { '\n' }), position.Line, position.CharOffset, buffer))
                            {
                                // Depth counts open parentheses after the name: for "MAX(a,b) + 1"
                                // the "(" raises depth to 1, the matching ")" lowers it to 0 and
                                // continues, and "+" then ends the span, giving "MAX(a,b) ". A
                                // name followed directly by a non-parenthesis token ends at that
                                // token.
                                int depth = 0;
                                // Skip(1) passes over the macro name itself.
                                foreach (var token in tokenizer.EnumerateTokens(true, position.CharOffset, -1, false).Skip(1))
                                {
                                    string tokenText = tokenizer.GetTokenText(token);
                                    if (tokenText == "(")
                                    {
                                        depth++;
                                    }
                                    else
                                    {
                                        if (tokenText == ")")
                                        {
                                            if (depth-- > 0)
                                            {
                                                continue;
                                            }
                                            end = new SourceCoordinates(token.Line, token.Token.Start);
                                            break;
                                        }
                                        if (depth <= 0)
                                        {
                                            end = new SourceCoordinates(token.Line, token.Token.Start);
                                            break;
                                        }
                                    }
                                }
                            }
                            var span = new SourceRange(position, end);
                            int startOffset = text.GetLineStart(span.Start.Line) + span.Start.CharOffset;
                            int endOffset = text.GetLineStart(span.End.Line) + span.End.CharOffset;
                            return text.Text.Substring(startOffset, endOffset - startOffset);
                        }, false);
                        if (expression != null)
                        {
                            return TooltipFormatter.Tooltip.FromText(languageService.TryPreprocessDebuggerExpression(expression, path, position.Line, session, false));
                        }
                    }
                    break;
                    case CppLanguageService.CppLanguageServiceSettings.PreprocessorMacroTipMode.MacroDefinition:
                    {
                        // Shows the macro's source text: starts at the line holding its definition
                        // offset and keeps adding lines while each one ends in a backslash
                        // continuation.
                        var definitionText = GetSourceText(macro.Symbol.File);
                        var definitionOffset = definitionText.ByteToCharIndex(macro.Symbol.Offset);
                        var definition = new StringBuilder();
                        bool found = false;
                        foreach (var sourceLine in definitionText.EnumerateLines())
                        {
                            if (!found && definitionOffset >= sourceLine.Offset && definitionOffset < (sourceLine.Offset + sourceLine.Text.Length))
                                found = true;
                            if (found)
                            {
                                definition.AppendLine(sourceLine.Text.TrimEnd());
                                if (!sourceLine.Text.TrimEnd().EndsWith("\\"))
                                    break;
                            }
                        }
                        return TooltipFormatter.Tooltip.FromText(definition.ToString().TrimEnd('\r', '\n'));
                    }
                }
            }
        }
        // Exact-match completion without globals or keywords; with no items the tooltip is null.
        var completions = CreateCompletionList(document, path, position.Line, position.CharOffset, default(CodeReference), false, false, true, null);
        if (completions == null || completions.GetCount() == 0)
        {
            return null;
        }
        // Maps each symbol's short name to its index so completion items can be matched to
        // resolved symbols.
        var nameIndex = new Dictionary<string, int>();
        if (symbols != null)
        {
            for (int symbolIndex = 0; symbolIndex < symbols.Length; symbolIndex++)
            {
                var symbolText = symbols[symbolIndex].SymbolText;
                if (!string.IsNullOrEmpty(symbolText))
                {
                    string shortName = null;
                    int scopeIndex;
                    // Cuts a trailing parameter list at the '(' where the count of ')' seen drops
                    // to zero or below, so "ns::bar(int)" becomes "ns::bar".
                    if (symbolText.EndsWith(")"))
                    {
                        int parens = 0;
                        for (int pos = symbolText.Length - 2; pos >= 0; pos--)
                        {
                            if (symbolText[pos] == ')')
                            {
                                parens++;
                            }
                            else if (symbolText[pos] == '(')
                            {
                                if (--parens <= 0)
                                {
                                    symbolText = symbolText.Substring(0, pos);
                                    break;
                                }
                            }
                        }
                    }
                    // Cuts a trailing template argument list in the same way, so "ns::vec<int>"
                    // becomes "ns::vec".
                    if (symbolText.EndsWith(">"))
                    {
                        int brackets = 0;
                        for (int pos = symbolText.Length - 2; pos >= 0; pos--)
                        {
                            if (symbolText[pos] == '>')
                            {
                                brackets++;
                            }
                            else if (symbolText[pos] == '<')
                            {
                                if (--brackets <= 0)
                                {
                                    symbolText = symbolText.Substring(0, pos);
                                    break;
                                }
                            }
                        }
                    }
                    // Keeps the part after the last "::": "ns::Foo::bar" gives "bar".
                    scopeIndex = symbolText.LastIndexOf("::");
                    if (scopeIndex == -1)
                    {
                        shortName = symbolText;
                    }
                    else
                    {
                        shortName = symbolText.Substring(scopeIndex + 2);
                    }
                    // Symbols sharing a short name overwrite each other, so the last one wins.
                    nameIndex[shortName] = symbolIndex;
                }
            }
        }
        TooltipFormatter.Tooltip tip = null;
        int count = completions.GetCount();
        for (int index = 0; index < count; index++)
        {
            string qualifiedName = null;
            // With no resolved symbols, items must equal name exactly; the length check runs first
            // as a cheaper filter.
            if (symbols == null || symbols.Length == 0)
            {
                if (completions.Items[index].NameLength != name.Length)
                    continue;
                if (completions.GetName(index) != name)
                    continue;
            }
            else
            {
                if (!nameIndex.TryGetValue(completions.GetName(index), out var matchedIndex))
                    continue;
                // The matched symbol's entity ID is passed as the qualified name, which makes
                // GetOverloadTip drop comment lines.
                qualifiedName = symbols[matchedIndex].Symbol.m_EntityID;
            }
            SnippetExpansionRef expansion;
            var itemTip = GetOverloadTip(path, position.Line, position.CharOffset, false, completions, index, false, out expansion, qualifiedName, false);
            if (itemTip != null)
            {
                // The first tip becomes the result and later tips are appended to it.
                if (tip == null)
                {
                    tip = itemTip;
                }
                else
                {
                    tip.Append(itemTip);
                }
            }
        }
        return tip;
    }

    /// <summary>
    /// Forgets a buffer's unsaved state: removes its registration and stored text so GetSourceText
    /// reads the file again, refreshes the session's top bar, and tells the engine to clear the
    /// buffer, keeping parsed data when keepParsed is true. For the Arduino main sketch, the
    /// injection point is recomputed from the text now returned.
    /// </summary>
    internal void ClearOpenBuffer(SourceFileSession session, bool keepParsed = true)
    {
        var path = session.FilePath;
        lock (openDocuments)
            openDocuments.Remove(path);
        lock (openBufferTexts)
            openBufferTexts.Remove(path);
        if (languageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(path), arduino.MainSketchPath) == 0)
        {
            try
            {
                SourceText sketchText = GetSourceText(path);
                arduinoInjectionPoint = PrototypeInjector.FindInjectionPoint(path, sketchText, arduino.PrototypeMacroName, ProjectBackendLog);
            }
            catch
            {
                // If the sketch cannot be read, the injection point is cleared, and the engine
                // call below removes the prototypes.
                arduinoInjectionPoint = null;
            }
        }
        try
        {
            session.RefreshTopBarModel(null);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, $"while trying to check {session?.FilePath} for inconsistent line endings");
        }
        // Prototypes are reapplied in the same database call as the buffer clear.
        database?.ExecuteWithRetry<int>(k =>
        {
            k.ClearOpenBuffer(path, keepParsed);
            ApplyArduinoPrototypes(k);
            return 0;
        }, FeatureState.Default2);
    }

    /// <summary>
    /// Sends the current prototype injection to the engine for Arduino projects; with no injection
    /// point it sends null, -1 and null.
    /// </summary>
    private void ApplyArduinoPrototypes(DirectoryMatcher db)
    {
        if (languageExtension is DomainSpecificLanguageExtension.Arduino)
        {
            // The field is read once so the null check and the call see the same object.
            var point = arduinoInjectionPoint;
            if (point != null)
            {
                db.ApplyArduinoPrototypes(point.FilePath, point.ByteOffset, point.Content);
            }
            else
            {
                db.ApplyArduinoPrototypes(null, -1, null);
            }
        }
    }

    /// <summary>
    /// Registers an editor buffer for the next RefreshOpenBuffers; a later registration of the same
    /// path replaces the earlier one.
    /// </summary>
    internal void RegisterOpenBuffer(string path, IVsTextLines lines, SourceFileSession session)
    {
        lock (openDocuments)
        {
            openDocuments[path] = new OpenDocument()
            {
                Context = session,
                TextLines = lines
            };
        }
    }

    /// <summary>
    /// Pairs an editor text buffer with its session.
    /// </summary>
    private struct OpenDocument
    {
        public override string ToString()
        {
            return Context.ToString();
        }

        public IVsTextLines TextLines;
        public SourceFileSession Context;
    }

    /// <summary>
    /// Reads the current text of every registered buffer, updates each session's top bar and the
    /// Arduino injection point, stores non-empty texts for GetSourceText and sends them to the
    /// engine.
    /// </summary>
    internal void RefreshOpenBuffers()
    {
        List<KeyValuePair<string, OpenDocument>> documents;
        // The registrations are copied and cleared under the lock, so each buffer is read once
        // until it is registered again.
        lock (openDocuments)
        {
            documents = new List<KeyValuePair<string, OpenDocument>>(openDocuments);
            openDocuments.Clear();
        }
        var updatedTexts = new List<KeyValuePair<string, string>>();
        foreach (var document in documents)
        {
            string text = null;
            IVsTextLines lines = document.Value.TextLines;
            if (Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLineCount(out int lineCount)) && Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLengthOfLine(lineCount - 1, out int lastLineLength)) && !Microsoft.VisualStudio.ErrorHandler.Succeeded(lines.GetLineText(0, 0, lineCount - 1, lastLineLength, out text)))
            {
                text = null;
            }
            document.Value.Context.RefreshTopBarModel(text);
            if (languageExtension is DomainSpecificLanguageExtension.Arduino arduino && StringComparer.InvariantCultureIgnoreCase.Compare(NormalizePath(document.Key), arduino.MainSketchPath) == 0)
            {
                arduinoInjectionPoint = PrototypeInjector.FindInjectionPoint(document.Key, new SourceText(text), arduino.PrototypeMacroName, ProjectBackendLog);
            }
            // Empty or unread text is left out, so the engine keeps its previous contents for that
            // file.
            if (!string.IsNullOrEmpty(text))
            {
                updatedTexts.Add(new KeyValuePair<string, string>(document.Key, text));
            }
        }
        if (updatedTexts.Count != 0)
        {
            // Stored texts are updated before the engine call, so GetSourceText returns the same
            // text the engine has.
            lock (openBufferTexts)
            {
                foreach (var updated in updatedTexts)
                {
                    openBufferTexts[updated.Key] = updated.Value;
                }
            }
            database.ExecuteWithRetry<int>(k =>
            {
                foreach (var updated in updatedTexts)
                {
                    k.SetBufferText(updated.Key, updated.Value);
                }
                ApplyArduinoPrototypes(k);
                return 0;
            }, FeatureState.Default2);
        }
    }

    /// <summary>
    /// Builds the tooltip for one completion item by asking the engine for its expansion and
    /// formatting it with the comment-line count and tooltip settings.
    /// </summary>
    internal TooltipFormatter.Tooltip GetOverloadTip(string path, int line, int column, bool includeGlobals, ParseResult2 completions, int index, bool h, out SnippetExpansionRef expansion, string qualifiedName = null, bool f = false)
    {
        CompletionFlags flags = CompletionFlags.IncludeMacros | CompletionFlags.IncludeCodePatterns | CompletionFlags.IncludeBriefComments | CompletionFlags.TooltipMode;
        if (includeGlobals)
        {
            flags |= CompletionFlags.IncludeGlobals;
        }
        flags |= CompletionFlags.TemplateBrackets;
        string itemName = completions.GetName(index);
        ItemFlagsKind kind = completions.Items[index].Kind;
        int commentLines = completions.Items[index].CommentLines;
        // When the completion result carries n, its l and c replace the caller's line and column.
        if (completions.n != null)
        {
            line = completions.l;
            column = completions.c;
        }
        // A qualified name sets the comment-line count to 0.
        if (qualifiedName != null)
        {
            commentLines = 0;
        }
        expansion = database.ExecuteWithRetry<SnippetExpansionRef>(k => k.GetCompletionTooltip(completions.k, path, line, column, (int)flags, itemName, (int)kind, completions.n, qualifiedName), FeatureState.Default2);
        return tooltipFormatter.Format(expansion, commentLines, h, languageService.Settings.CodeCompletion.ParseStructuredCommentsInTooltips, languageService.Settings.CodeCompletion.ShowFunctionDeclarationInTooltips);
    }

    /// <summary>
    /// Asks for declaration type info at a position with the DeclarationInfo flag added to the
    /// usual completion flags.
    /// </summary>
    public DirectoryMatcher.TypeQueryResult QueryDeclarationInfo(DocumentHandle document, string path, int line, int column, string b, string c)
    {
        CompletionFlags flags = CompletionFlags.IncludeMacros | CompletionFlags.IncludeCodePatterns | CompletionFlags.IncludeBriefComments | CompletionFlags.DeclarationInfo;
        return database.ExecuteWithRetry<DirectoryMatcher.TypeQueryResult>(k => k.GetDeclarationType(document, path, line, column, (int)flags, b, c), FeatureState.Default2);
    }

    /// <summary>
    /// Returns the engine's include directories for the document.
    /// </summary>
    internal string[] GetSuggestedNames(DocumentHandle document)
    {
        return database.ExecuteWithRetry<string[]>(k => k.GetIncludeDirectories(document), FeatureState.Default2);
    }

    public DocumentHandle GetTranslationUnitByPath(string path)
    {
        return database.ExecuteWithRetry<DocumentHandle>(k => k.GetTranslationUnit(path, default(DocumentHandle)), FeatureState.Default2);
    }

    /// <summary>
    /// Removes all open-buffer state for the closed file, clears its buffer in the engine without
    /// keeping parsed data, and reports the TU change with false; failures are logged.
    /// </summary>
    internal void HandleSourceFileClosed(DocumentHandle document, SourceFileSession session)
    {
        try
        {
            var path = session.FilePath;
            ProjectBackendLog.Info2("Closed source file: " + path);
            lock (openDocuments)
            {
                openDocuments.Remove(path);
            }
            extraOpenFiles.Remove(path);
            ClearOpenBuffer(session, false);
            database.ExecuteWithRetry<int>(k =>
            {
                k.ReportTuChange(document, path, false);
                return 0;
            }, FeatureState.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle source file close event");
        }
    }

    /// <summary>
    /// Does nothing after Dispose has cleared the database.
    /// </summary>
    public void NotifyTuRenamed(DocumentHandle document, string path)
    {
        if (database == null)
        {
            return;
        }
        database.ExecuteWithRetry<int>(k =>
        {
            k.NotifyTuRenamed(document, path);
            return 0;
        }, FeatureState.Default2);
    }

    /// <summary>
    /// Buffers are refreshed before the engine switches its active document, so it works on current
    /// text.
    /// </summary>
    internal void HandleActiveDocumentChanged(string path, DocumentHandle document)
    {
        try
        {
            ProjectBackendLog.Info2("Active document changed to " + path);
            RefreshOpenBuffers();
            database.ExecuteWithRetry<int>(k =>
            {
                k.SetActiveDocument(document);
                return 0;
            }, FeatureState.Default2);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to handle source file activation event");
        }
    }

    /// <summary>
    /// Parses a TU and wraps the exported results in a SearchEngineHandle; returns null when the
    /// database is gone, the parse returns nothing, or any step throws.
    /// </summary>
    internal SearchEngineHandle ParseFile(DocumentHandle document, string path, ParseFlags flags, SourceText text)
    {
        bool outlineBrackets = languageService.Settings.BracketHighlight.OutlineCurlyBrackets;
        if (database == null)
        {
            return null;
        }
        NoOpUtilities.DoNothing();
        ParsedTranslationUnit parsed = null;
        try
        {
            parsed = database.ExecuteWithRetry<ParsedTranslationUnit>(k => k.Parse(document, path, true, flags), FeatureState.Default2);
            if (parsed == null)
            {
                return null;
            }
            ParsedTranslationUnit.ParseResults results;
            using (ProjectBackendLog.BeginOperation("Exporting parse results", Array.Empty<object>()))
            {
                results = database.ExecuteWithRetry<ParsedTranslationUnit.ParseResults>(k => parsed.ExportResults(), FeatureState.Default2);
            }
            ProjectBackendLog.Log("Checked {0}: {1} error records", new object[]
            {
                path,
                results.Diagnostics?.Length ?? 0
            });
            SourceInsights insights = new SourceInsights(this, path, text, results, outlineBrackets, document, ProjectBackendLog);
            SearchEngineHandle handle = new SearchEngineHandle(this, insights, parsed);
            // Ownership passes to the handle here; clearing the local keeps the finally block from
            // disposing it.
            parsed = null;
            return handle;
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to parse " + path);
            return null;
        }
        finally
        {
            // Disposes the parse result only when it was not handed to a handle; errors while
            // disposing are ignored.
            try
            {
                if (parsed != null)
                {
                    ((IDisposable)parsed).Dispose();
                }
            }
            catch
            {
            }
        }
    }

    public void ClearCache()
    {
        database?.Execute(k => k.ClearCache(), FeatureState.Default2);
    }

    /// <summary>
    /// A path counts as a URL when it contains "://"; null is not a URL.
    /// </summary>
    public static bool IsUrl(string path)
    {
        return path?.Contains("://") ?? false;
    }

    public RemoteFileIndex RemoteFileSystem => remoteFileCache?.FileSystem;

    /// <summary>
    /// Finds relativePath under the given directories. URL directories are searched first through
    /// the remote cache's listings; local ones follow in order, and the first existing file wins.
    /// Returns null when nothing is found.
    /// </summary>
    public string FindInDirectories(string[] directories, string relativePath)
    {
        if (remoteFileCache != null)
        {
            var remoteDirs = directories.Where(IsUrl).ToArray<string>();
            directories = directories.Except(remoteDirs).ToArray<string>();
            // For "sys/types.h" the directory part "sys" is appended to each remote directory and
            // only "types.h" is looked for in the listings.
            int slash = relativePath.LastIndexOf('/');
            string fileName = relativePath;
            if (slash != -1)
            {
                fileName = relativePath.Substring(slash + 1);
                remoteDirs = remoteDirs.Select(k => k + "/" + relativePath.Substring(0, slash)).ToArray<string>();
            }
            foreach (var folder in remoteFileCache.FileSystem.GetFileStats(remoteDirs))
            {
                if (folder.Items?.FirstOrDefault(k => k.Name == fileName).Name != null)
                {
                    // The result is built from the listed folder name and the file name, joined
                    // with '/'.
                    return folder.Name + "/" + fileName;
                }
            }
        }
        // Without a remote cache, URL directories stay in this list and go through Path.Combine;
        // any exception for one directory skips to the next.
        foreach (var dir in directories)
        {
            try
            {
                string candidate = Path.Combine(dir, relativePath);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Returns a file's text, preferring unsaved buffer text stored by RefreshOpenBuffers. Remote
    /// files are read through the engine or, when this project has no remote cache, through the
    /// project that owns the path; local files are read from disk.
    /// </summary>
    public SourceText GetSourceText(string path)
    {
        path = NormalizePath(path);
        lock (openBufferTexts)
        {
            if (openBufferTexts.TryGetValue(path, out var bufferText))
            {
                return new SourceText(bufferText);
            }
        }
        if (path.Contains("://"))
        {
            if (remoteFileCache == null)
            {
                // The owning project must have a remote file system, otherwise this throws.
                var owner = languageService.ProjectManager.GetEngineForPath(path, null) as ProjectJalsaVioBackend;
                if (owner?.RemoteFileSystem == null)
                {
                    throw new Exception("Could not find the project for " + path);
                }
                return owner.GetSourceText(path);
            }
            byte[] data = database.ExecuteWithRetry<byte[]>(k => k.GetFileContents(path), FeatureState.Default2);
            return new SourceText(data);
        }
        return new SourceText(File.ReadAllBytes(path));
    }

    /// <summary>
    /// Counts the characters in the first length bytes decoded as UTF-8, with length capped at the
    /// array size; for the two bytes of "é" followed by "a", a length of 3 gives 2.
    /// </summary>
    public static int CountUtf8Chars(byte[] data, int length)
    {
        if (length > data.Length)
        {
            length = data.Length;
        }
        return Encoding.UTF8.GetCharCount(data, 0, length);
    }

    /// <summary>
    /// Converts a byte offset to a character index, then walks the lines, each including its '\n',
    /// to find the one containing it; returns null for an empty path or an offset past the end.
    /// </summary>
    public LineColumnRange GetLineColumn(string path, int offset)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        SourceText text = GetSourceText(path);
        int line = 0;
        offset = text.ByteToCharIndex(offset);
        int lineStart = 0;
        while (lineStart < text.Text.Length)
        {
            int lineEnd = text.Text.IndexOf('\n', lineStart);
            if (lineEnd == -1)
            {
                lineEnd = text.Text.Length;
            }
            else
            {
                lineEnd++;
            }
            if (offset < lineEnd)
            {
                return new LineColumnRange()
                {
                    StartLine = line,
                    StartColumn = line,
                    EndLine = offset - lineStart,
                    EndColumn = offset - lineStart
                };
            }
            lineStart = lineEnd;
            line++;
        }
        return null;
    }

    /// <summary>
    /// For each byte offset, fills in the line number, column, trimmed line text and the length of
    /// the identifier starting there. Offsets are matched in the order given, so each must be no
    /// smaller than the one before to land on its line.
    /// </summary>
    public IncludeLocation[] GetLineInfos(string path, int[] offsets)
    {
        if (string.IsNullOrEmpty(path) || offsets == null)
        {
            return null;
        }
        NoOpUtilities.DoNothing();
        IncludeLocation[] result = new IncludeLocation[offsets.Length];
        SourceText text = GetSourceText(path);
        int line = 0;
        int index = 0;
        // The copy keeps the byte-to-char conversion from changing the caller's array.
        offsets = (int[])offsets.Clone();
        // Byte offsets are converted to character offsets only when the text contains multi-byte
        // characters.
        if (text.IsMultiByte)
        {
            LineMarker.ByteToCharOffsets(text.Bytes, offsets);
        }
        int lineStart = 0;
        while (lineStart < text.Text.Length)
        {
            int lineEnd = text.Text.IndexOf('\n', lineStart);
            if (lineEnd == -1)
            {
                lineEnd = text.Text.Length;
            }
            else
            {
                lineEnd++;
            }
            // Several offsets can fall on one line; the method returns as soon as the last offset
            // is filled.
            while (offsets[index] < lineEnd)
            {
                result[index].Line = line;
                result[index].Column = offsets[index] - lineStart;
                result[index].LineText = text.Text.Substring(lineStart, lineEnd - lineStart).TrimEnd();
                int start = offsets[index];
                int length = 1;
                // Length counts identifier characters after the first one, so an offset at "count
                // = 1" gives 5, and a non-identifier character gives 1.
                for (; (start + length) < text.Text.Length; length++)
                {
                    if (!CharClassifier.IsIdentifierChar(text.Text[start + length]))
                    {
                        break;
                    }
                }
                result[index].Length = length;
                if (++index >= offsets.Length)
                {
                    return result;
                }
            }
            lineStart = lineEnd;
            line++;
        }
        return result;
    }

    public bool IsWindowOpen(IntPtr window)
    {
        return languageService.ServiceWrapper.IsOwnedWindow(window);
    }

    public CodeCompletionVisualSettings GetCompletionVisualSettings()
    {
        return languageService.FontsAndColors.GetCompletionVisualSettings();
    }

    /// <summary>
    /// A null path just activates the current document and returns no view.
    /// </summary>
    public IVsTextView ShowDocument(string path, LineColumnRange range)
    {
        if (path == null)
        {
            languageService.DTE.ActiveDocument?.Activate();
            return null;
        }
        return languageService.ServiceWrapper.CreateTextView(path, range, true);
    }

    public System.Windows.Forms.ImageList ImageList => languageService.ServiceWrapper.GetImageList();

    public _Interface GetService<_Service, _Interface>()
    {
        return languageService.GetService<_Service, _Interface>();
    }

    /// <summary>
    /// Preprocesses the selected range using the session's parse result, then shows the nodes in
    /// the preprocessor lens view through the service's invoke queue; display errors are logged.
    /// </summary>
    public void PreprocessSelection(DocumentHandle document, string path, SourceFileSession session, SourceRange range, SelectionInfo selection = null)
    {
        using (PreprocessorLog.BeginOperation("Preprocessing selection", Array.Empty<object>()))
        {
            SourceText text = GetSourceText(path);
            CodeModel.CodeNode[] nodes;
            // The parse handle reference is released once preprocessing ends, before the display
            // is queued.
            using (SearchEngineHandle.HandleReference reference = session.GetOrParse(SourceFileSession.ParseTrigger.Default, false))
            {
                nodes = Preprocess(reference.Handle, path, text, range, selection, false);
            }
            NoOpUtilities.DoNothing();
            languageService.BeginInvoke(new ThreadStart(() =>
            {
                try
                {
                    PreprocessorLensView display = PreprocessorLensView.Factory?.Invoke();
                    if (display != null)
                    {
                        display.RefreshPreview(nodes, GetCodeVisualSettings(), languageService);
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
    /// Tokenizes the given lines, or the whole text when the range is invalid, and expands macros,
    /// resolving each definition through the engine. A valid range covers whole lines, from the
    /// start of the first line up to the start of the line after the last.
    /// </summary>
    public CodeModel.CodeNode[] Preprocess(SearchEngineHandle engine, string path, SourceText text, SourceRange range, SelectionInfo selection, bool f = false)
    {
        PreprocessedTextWriter.SourceDocument source = new PreprocessedTextWriter.SourceDocument(path, text.Text);
        PreprocessedTextWriter writer = new PreprocessedTextWriter();
        NoOpUtilities.DoNothing();
        int start, end;
        if (range.IsValid())
        {
            start = text.GetLineStart(range.Start.Line);
            end = text.GetLineStart(range.End.Line + 1);
        }
        else
        {
            start = 0;
            end = text.Text.Length;
        }
        List<CodeModel.CodeNode> nodes = writer.ReadTokens(source, start, end, f, true);
        // Definition files are loaded once per call and reused for later macros defined in the
        // same file.
        var loadedFiles = new Dictionary<string, KeyValuePair<SourceText, PreprocessedTextWriter.SourceDocument>>();
        return writer.ExpandMacros(nodes.ToArray(), new PreprocessedTextWriter.MacroResolver((macroName, definitionLine) =>
        {
            // The lookup location is the selection when it names a file, otherwise the line of the
            // preprocessed line in path, otherwise an empty location.
            SelectionInfo target = selection;
            if (target?.Text != null)
            {
                path = selection.Text;
            }
            else if (definitionLine is CodeModel.PreprocessedLine)
            {
                target = new SelectionInfo() { Text = path, Line = definitionLine.LineNumber };
            }
            else
            {
                target = new SelectionInfo();
            }
            int position;
            // In the engine's own file the offset comes from the engine context; elsewhere it
            // comes from the current text, and it is 0 when neither applies.
            if (DirectoryMatcher.IsSameFile(target.Text, engine.Context.FilePath))
            {
                position = engine.Context.GetOffset(new SourceCoordinates(target.Line, 0), default(AdornmentSet.ParseOptions));
            }
            else if (text != null && target.Text != null)
            {
                position = text.CoordinatesToByteOffset(new SourceCoordinates(target.Line, 0));
            }
            else
            {
                position = 0;
            }
            DirectoryMatcher.s3 definition = database.ExecuteWithRetry<DirectoryMatcher.s3>(k => engine.GetEngine().FindMacroDefinition(target.Text, position, macroName), FeatureState.Default2);
            // A definition without a file is treated as unresolved and the macro is left
            // unexpanded.
            if (definition.a == null)
            {
                return null;
            }
            try
            {
                if (!loadedFiles.TryGetValue(definition.a, out var loaded))
                {
                    SourceText definitionText = GetSourceText(definition.a);
                    loaded = new KeyValuePair<SourceText, PreprocessedTextWriter.SourceDocument>(definitionText, new PreprocessedTextWriter.SourceDocument(definition.a, definitionText.Text));
                    loadedFiles[definition.a] = loaded;
                }
                // The definition position is converted against the loaded text, then changed from
                // a byte to a character index before the definition is read.
                engine.Context.TryConvertPosition(definition.a, ref definition.b, loaded.Key);
                return writer.ReadMacroDefinition(loaded.Value, loaded.Key.ByteToCharIndex(definition.b), macroName);
            }
            catch (Exception ex)
            {
                PreprocessorLog.LogException(ex, "while trying to parse the definition of " + macroName);
                return null;
            }
        }));
    }

    /// <summary>
    /// Returns default visual settings when the colors cannot be queried, after logging the error.
    /// </summary>
    private CodeVisualSettings GetCodeVisualSettings()
    {
        try
        {
            return languageService.ServiceWrapper.FontsAndColors.GetCodeVisualSettings();
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to query code colors");
            return default(CodeVisualSettings);
        }
    }

    /// <summary>
    /// Each request takes a new id; the background task runs only if no newer request arrived and
    /// the backend is not disposed, so if requests 7 and 8 queue, 7 sees id 8 and returns.
    /// </summary>
    internal void ScheduleSelectionPreprocess(DocumentHandle document, string path, SourceRange range, SourceFileSession session)
    {
        int requestId = Interlocked.Increment(ref preprocessRequestId);
        ServiceHost.RunInBackground(() =>
        {
            if (preprocessRequestId != requestId || disposed)
            {
                return;
            }
            PreprocessSelection(document, path, session, range, null);
        }, e => PreprocessorLog.LogException(e, "while trying to preprocess selected text"), default(BackgroundWorkMode));
    }

    /// <summary>
    /// Starts a global entity search. Groups with a cache run as a relation search over their
    /// filters, and groups without one run as a regular search by project and kind; mixing the two
    /// throws, and a closed database throws OperationCanceledException.
    /// </summary>
    internal DirectoryMatcher.EngineSearch SearchEntities(SearchFlags flags, IEnumerable<GlobalSymbolSearch.SearchGroupKey> groups, OperationTitle callback)
    {
        languageService.OnGlobalEntitySearchStarting(this, flags);
        if (database == null)
        {
            throw new OperationCanceledException("Code database for this project has been closed");
        }
        bool relationSearch = groups.Any(k => k.HasCache);
        bool regularSearch = groups.Any(k => !k.HasCache);
        if (relationSearch && regularSearch)
        {
            throw new InvalidOperationException("Cannot combine relation search and regular search into the same search operation");
        }
        if (relationSearch)
        {
            return database.ExecuteWithRetry<DirectoryMatcher.EngineSearch>(k => k.StartRelationSearch(flags, groups.SelectMany<GlobalSymbolSearch.SearchGroupKey, DirectoryMatcher.NodeDescriptor>(g => g.Filters.EnsureNotNull()).ToArray(), callback), FeatureState.Default2);
        }
        else
        {
            return database.ExecuteWithRetry<DirectoryMatcher.EngineSearch>(k => k.StartSearch(flags, groups.Select(g => new DirectoryMatcher.k4()
            {
                b = g.ProjectId,
                a = g.Kind
            }).ToArray(), callback), FeatureState.Default2);
        }
    }

    internal string[] GetDependencies() => BackendObject.GetDepenedncies(projectFile);

    /// <summary>
    /// Fetches and decodes a debug data block; a null block throws, and every error is logged and
    /// rethrown.
    /// </summary>
    internal DebugData GetRdbDataBlock(DocumentHandle document, string path, ParseFlags flags, bool extended)
    {
        try
        {
            var data = database.ExecuteWithRetry<byte[]>(k => k.GetDebugBlock(document, path, flags, extended), FeatureState.Default2);
            if (data == null)
            {
                throw new Exception("Cannot fetch extended RDB data block - no further information available");
            }
            return DebugData.Read(data);
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to get advanced RDB data block");
            throw;
        }
    }

    public SymbolLookup GetSymbolAt(DocumentHandle document, string path, uint offset, bool flag = false)
    {
        return database.ExecuteWithRetry<SymbolLookup>(k => k.GetSymbolAt(document, path, offset, flag), FeatureState.Default2);
    }

    /// <summary>
    /// Buffers are refreshed first so the engine sees unsaved edits; a null reply throws before
    /// deserialization.
    /// </summary>
    public CodeModel2 GetFunctionStubInfo(DocumentHandle document, string path, int a, int d, int b, int c)
    {
        RefreshOpenBuffers();
        byte[] data = database.ExecuteWithRetry<byte[]>(k => k.GetFunctionFromUse(document, path, a, d, b, c), FeatureState.Default2);
        if (data == null)
        {
            throw new Exception("Failed to collect information required to build a function/method stub");
        }
        return RawBlockReader.Deserialize<CodeModel2>(data, 0);
    }

    /// <summary>
    /// Buffers are refreshed first; a null reply throws.
    /// </summary>
    public ClassSymbol GetFunctionStubSource(DocumentHandle document, string path, int offset)
    {
        RefreshOpenBuffers();
        byte[] data = database.ExecuteWithRetry<byte[]>(k => k.GetConstructorFromUse(document, path, offset), FeatureState.Default2);
        if (data == null)
        {
            throw new Exception("Failed to collect information required to build a function/method stub");
        }
        return RawBlockReader.Deserialize<ClassSymbol>(data, 0);
    }

    /// <summary>
    /// Buffers are refreshed first; a null reply throws.
    /// </summary>
    internal VariableInfo GetMethodStubInfo(DocumentHandle document, string path, int d, int f, int a, int b, int g)
    {
        RefreshOpenBuffers();
        byte[] data = database.ExecuteWithRetry<byte[]>(k => k.GetVariableFromUse(document, path, d, f, a, b, g), FeatureState.Default2);
        if (data == null)
        {
            throw new Exception("Failed to collect information required to build a function/method stub");
        }
        return RawBlockReader.Deserialize<VariableInfo>(data, 0);
    }

    public string ProjectPath => projectFile;
    /// <summary>
    /// Returns whether the project is VC++-based.
    /// </summary>
    public bool IsValid => isVcppBased;
    /// <summary>
    /// Null once Dispose has cleared the database; this query uses FeatureState.CachedOnly instead
    /// of Default2.
    /// </summary>
    public DatabaseLogEntry.DatabaseStatus CodeModelSummary => database?.ExecuteWithRetry<DatabaseLogEntry.DatabaseStatus>(k => k.GetDatabaseStatus(), FeatureState.CachedOnly);
    public bool IsOpenInProject => languageService.ProjectManager.GetProjectWrapper(projectFile, false) != null;
    /// <summary>
    /// Returns the C++ default flag array, or null when no C++ chunk is set.
    /// </summary>
    public string[] IncludePaths => cxxFlags?.Flags;
    public bool SupportsLightweightAnalysis => settings.SupportLightweightReferenceAnalysis;

    /// <summary>
    /// Only logs a warning when the two paths differ; nothing else is changed.
    /// </summary>
    public void AddDefine(string oldPath, string newPath)
    {
        try
        {
            if (!languageService.ServiceWrapper.ArePathsEqual(oldPath, newPath))
            {
                ProjectBackendLog.LogWarning("Cannot replace backend for renamed {0}. Please reopen the file.", new object[]
                {
                    oldPath
                });
            }
        }
        catch (Exception ex)
        {
            ProjectBackendLog.LogException(ex, "while trying to reinitialize the backend for a renamed file");
        }
    }

    /// <summary>
    /// Returns a copy of the extra open file paths.
    /// </summary>
    public List<string> GetDefines()
    {
        return new List<string>(extraOpenFiles.Keys);
    }

    /// <summary>
    /// Returns false when the settings are equal to the current ones; otherwise stores them and
    /// reapplies engine options inside a database call.
    /// </summary>
    public bool ApplySettings(PerProjectJalsaVioSettings newSettings)
    {
        if (settings.Equals(newSettings))
        {
            return false;
        }
        settings = newSettings;
        database.ExecuteWithRetry<int>(ReapplyEngineSettings, FeatureState.Default2);
        return true;
    }

    /// <summary>
    /// Case-insensitive prefix match against the system directory prefixes; null prefixes or a null
    /// path give false.
    /// </summary>
    public bool IsSystemHeader(string path)
    {
        if (systemDirectoryPrefixes == null || path == null)
        {
            return false;
        }
        foreach (var prefix in systemDirectoryPrefixes)
        {
            if (path.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Runs the unit check inside a database call; any failure, including a disposed database,
    /// gives false.
    /// </summary>
    public bool IsTuValid(ParsedTranslationUnit tu)
    {
        try
        {
            return database.ExecuteWithRetry<bool>(k => tu.HasUnit(), FeatureState.Default2);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Deserializes the engine's reply to its virtual methods query at the offset.
    /// </summary>
    public ClassDeclaration GetIncludeInfo(DocumentHandle document, string path, int offset)
    {
        return RawBlockReader.Deserialize<ClassDeclaration>(database.ExecuteWithRetry<byte[]>(k => k.GetVirtualMethods(document, path, offset), FeatureState.Default2), 0);
    }

    /// <summary>
    /// Lets the caller query the engine directly, passing SearchFlags.Persistent.
    /// </summary>
    public int GetTuState(IUnitStateQuery state)
    {
        return database.ExecuteWithRetry<int>(k => state.Query(k, SearchFlags.Persistent), FeatureState.Default2);
    }

    /// <summary>
    /// Log callbacks passed as FileEventHandler for reparses and language service switches.
    /// </summary>
    private void LogFlagReparse(string path)
    {
        ProjectBackendLog.Log("Reparsing {0} due to updated flags", new object[]
        {
            path
        });
    }

    private void LogVcServiceReplaced(string path)
    {
        ProjectBackendLog.Log("Replacing VC++ language service for {0}", new object[]
        {
            path
        });
    }

    private void LogServiceReplaced(string path)
    {
        ProjectBackendLog.Log("Replacing VisualGDB language service for {0}", new object[]
        {
            path
        });
    }

    private void LogVcServiceRestored(string path)
    {
        ProjectBackendLog.Log("Restoring VC++ language service for {0}", new object[]
        {
            path
        });
    }

    /// <summary>
    /// Adapts ApplyEngineSettings to the value-returning delegate that ExecuteWithRetry takes.
    /// </summary>
    private int ReapplyEngineSettings(DirectoryMatcher db)
    {
        ApplyEngineSettings(db);
        return 0;
    }

    /// <summary>
    /// File and line used to locate macro definitions during preprocessing.
    /// </summary>
    public class SelectionInfo
    {
        public string Text;
        public int Line;
    }

    /// <summary>
    /// Gives generic line-marker code access to both ends of a line range: c reports two values,
    /// index 0 is Start and any other index is End, for reading and writing.
    /// </summary>
    private class FlagPairAccessor : LineMarker.l<DebugData.LineTable.LineRange>
    {
        public int c => 2;

        public int d(ref DebugData.LineTable.LineRange range, int index)
        {
            if (index == 0)
            {
                return range.Start;
            }
            return range.End;
        }

        public void b(ref DebugData.LineTable.LineRange range, int index, int value)
        {
            if (index == 0)
            {
                range.Start = value;
                return;
            }
            range.End = value;
        }
    }

    /// <summary>
    /// Exposes remote cache statistics for display and raises PropertyChanged when the cached
    /// directories or the metrics change; it is created only when a remote cache exists.
    /// </summary>
    private class StatisticsObject : IRemoteFSServerStatisticsObject, INotifyPropertyChanged
    {
        private readonly ProjectJalsaVioBackend _Backend;

        public StatisticsObject(ProjectJalsaVioBackend mgr)
        {
            _Backend = mgr;
            // Subscribes to cache updates so "CachedDirectories" is announced after each refresh.
            mgr.remoteFileCache.AddUpdatedHandler(new EventHandler(_FSAccessServer_CachedDirectoriesUpdated));
        }

        private void _FSAccessServer_CachedDirectoriesUpdated(object sender, EventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CachedDirectories"));
        }

        public void RecomputeMetrics()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Metrics"));
        }

        /// <summary>
        /// Snapshots every cached folder with its read time and items; item write times are
        /// converted with DateTime.FromFileTime.
        /// </summary>
        public CachedDirectorySnapshot[] CachedDirectories => _Backend.remoteFileCache.GetCachedFolders().Select(d => new CachedDirectorySnapshot
        {
            Path = d.Folder.Name,
            LastUpdateTime = d.ReadTime,
            Files = d.Folder.Items?.Select(f => new CachedDirectorySnapshot.CachedFileSnapsnot
            {
                Name = f.Name,
                Size = (long)f.Size,
                IsFolder = f.IsSizeUnknown,
                LastUpdateTime = DateTime.FromFileTime((long)f.LastWriteTime)
            }).ToArray()
        }).ToArray();

        /// <summary>
        /// Combines the remote file system's own metrics, or none when it provides none, with cache
        /// update counts and engine download and listing statistics.
        /// </summary>
        public RemoteFSServerStatisticalMetric[] Metrics
        {
            get
            {
                RemoteAccessStatistics stats = _Backend.database.ExecuteWithRetry<RemoteAccessStatistics>(db => db.GetRemoteStatistics(), FeatureState.Default2);
                // Raw times are divided by 10000 before being shown as milliseconds.
                return ((_Backend.RemoteFileSystem as IRemoteFSServerStatisticsProvider)?.Metrics).EnsureNotNull().Concat(new RemoteFSServerStatisticalMetric[]
                {
                    new RemoteFSServerStatisticalMetric("Total cache updates", RemoteFSServerStatisticalMetric.FormatCountAndTime(_Backend.remoteFileCache.GetUpdateCount(), _Backend.remoteFileCache.GetLastRefreshTime())),
                    new RemoteFSServerStatisticalMetric("Low-level download requests", string.Format("{0} ({1} msec total)", stats.DownloadCount, stats.DownloadTime / 10000ul)),
                    new RemoteFSServerStatisticalMetric("Low-level list requests", string.Format("{0} ({1} msec total)", stats.ListingCount, stats.ListingTime / 10000ul))
                }).ToArray();
            }
        }

        public string ProjectName => Path.GetFileName(_Backend.projectFile);

        public event PropertyChangedEventHandler PropertyChanged;
    }

    private struct PackedRange
    {
        public int Start;
        public int End;
        public int Line;
    }
}
