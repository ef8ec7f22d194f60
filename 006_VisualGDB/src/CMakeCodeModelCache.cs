/*
 * Keeps a disk cache of a CMake project model in a "CodeModelCache" folder and rebuilds
 * CMakeFileApiData from it. The cache is filled in one of two ways. HandleReply stores
 * server-protocol replies as three JSON files plus a marker. A CacheSession from GetSnapshot takes
 * a file-API index name, loads the model from the same folder and records that name with a prefix.
 * The index text file decides which of these two paths LoadCachedModel reads back later. Both ways
 * of filling the cache raise ModelLoaded with the built data, and subscriptions to both events use
 * lock-free compare-and-swap loops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel;
using VisualGDB.Core.CodeModel.Model;
using Reply = CMakeServerClient.Message.Reply;

class CMakeCodeModelCache : IReplyHandler
{
    #region Cache storage logic

    /// <summary>
    /// Report writer that points output at the cache folder and passes each finished report to the
    /// owning cache; Dispose releases nothing.
    /// </summary>
    private class CacheSession : IReportWriter, IDisposable
    {
        private CMakeCodeModelCache owner;
        public CacheSession(CMakeCodeModelCache owner)
        {
            this.owner = owner;
        }

        /// <summary>
        /// The writer's output goes to the same folder that LoadFromIndex later reads the index and
        /// its referenced JSON files from.
        /// </summary>
        public string OutputPath => owner.cacheDirectory;

        public void WriteReport(string indexFile, int? exitCode, object context)
        {
            owner.LoadAndStoreIndex(indexFile, exitCode, context);
        }

        public void Dispose()
        {
        }
    }

    #endregion

    #region Cached state loader

    /// <summary>
    /// Reads the index text to choose a loader: "Server" reads up to three JSON files, each skipped
    /// if absent, and a "File:" prefix loads the named file-API index. Any other content returns
    /// null. Any exception is logged and also gives null. A missing CodeModel.json makes CreateData
    /// return null even when the other two files exist.
    /// </summary>
    public CMakeFileApiData LoadCachedModel(object context)
    {
        try
        {
            var tempFilePath = Path.Combine(cacheDirectory, IndexFileName);
            if (!File.Exists(tempFilePath))
                return null;

            // Example: content "File:a.json" leads to LoadFromIndex("a.json") with no exit code,
            // so no CMake exit error is attached to a reloaded model.
            var type = File.ReadAllText(tempFilePath);
            if (type == ServerMarker)
            {
                var codeModelPath = Path.Combine(cacheDirectory, "CodeModel.json");
                var buildFilesPath = Path.Combine(cacheDirectory, "BuildFiles.json");
                var cachePath = Path.Combine(cacheDirectory, "Cache.json");

                Reply.CodeModel codeModel = null;
                Reply.BuildFiles buildFiles = null;
                Reply.Cache cache = null;

                if (File.Exists(codeModelPath))
                    codeModel = JsonDeserializer.ReadValue(typeof(Reply.CodeModel), JsonParser.Parse(File.ReadAllText(codeModelPath)), false) as Reply.CodeModel;
                if (File.Exists(buildFilesPath))
                    buildFiles = JsonDeserializer.ReadValue(typeof(Reply.BuildFiles), JsonParser.Parse(File.ReadAllText(buildFilesPath)), false) as Reply.BuildFiles;
                if (File.Exists(cachePath))
                    cache = JsonDeserializer.ReadValue(typeof(Reply.Cache), JsonParser.Parse(File.ReadAllText(cachePath)), false) as Reply.Cache;
                return CreateData(codeModel, buildFiles, cache, context);
            }
            else if (type.StartsWith(FilePrefix))
                return LoadFromIndex(type.Substring(FilePrefix.Length), null, context);
            else
                return null;
        }
        catch (Exception e)
        {
            Logger.Logger4.LogException(e, "Failed to load cached code model");
            return null;
        }
    }

    /// <summary>
    /// Copies the delegate to a local first, so a concurrent unsubscribe between the null check and
    /// the call cannot cause a null invocation.
    /// </summary>
    public void LogError(Exception exception, string version, bool isCompatibilityMode)
    {
        var ev = errorOccurred;
        ev?.Invoke(this, new CMakeErrorEventArgs(exception, version, isCompatibilityMode));
    }

    /// <summary>
    /// Persists a server reply so LoadCachedModel can rebuild it, then raises ModelLoaded whether
    /// or not saving succeeded. The marker is written last, so if an earlier save throws, the index
    /// is not switched to "Server".
    /// </summary>
    public void HandleReply(Reply.CodeModel codeModel, Reply.BuildFiles buildFiles, Reply.Cache cache, object context)
    {
        try
        {
            SaveFile("CodeModel.json", codeModel.OriginalText, true);
            SaveFile("BuildFiles.json", buildFiles.OriginalText);
            SaveFile("Cache.json", cache.OriginalText);
            SaveFile(CMakeCodeModelCache.IndexFileName, CMakeCodeModelCache.ServerMarker);
        }
        catch (Exception e)
        {
            Logger.Logger4.LogException(e, "Failed to store CMake code model");
        }

        var ev = modelLoaded;
        ev?.Invoke(this, CreateData(codeModel, buildFiles, cache, context));
    }

    /// <summary>
    /// Null contents delete the file instead of writing it, so a stale file from an earlier reply
    /// is not read back; LoadCachedModel treats a missing file as a null part.
    /// </summary>
    private void SaveFile(string fileName, string contents, bool verbose = false)
    {
        var p = Path.Combine(cacheDirectory, fileName);
        if (contents == null)
        {
            if (verbose)
                Logger.Logger4.Log($"Deleting {p}...");

            if (File.Exists(p))
                File.Delete(p);
        }
        else
        {
            if (verbose)
                Logger.Logger4.Log($"Saving {p}...");
            File.WriteAllText(p, contents);
        }
    }

    /// <summary>
    /// Holds the reply JSON files and the index text; set once by the constructor.
    /// </summary>
    private string cacheDirectory;
    /// <summary>
    /// Holds either ServerMarker or FilePrefix followed by a file-API index file name.
    /// </summary>
    private const string IndexFileName = "CodeModelIndex.txt";
    private const string ServerMarker = "Server";
    private const string FilePrefix = "File:";
    /// <summary>
    /// Passed to ToExtendedCodeModel every time a model is built.
    /// </summary>
    private RedundantTargetOptions options;
    private readonly ProjectContext4 context;
    /// <summary>
    /// Backing delegates for the events below, swapped atomically by their add and remove
    /// accessors.
    /// </summary>
    private EventHandler<CMakeErrorEventArgs> errorOccurred;
    private EventHandler<CMakeFileApiData> modelLoaded;

    /// <summary>
    /// CreateDirectory does nothing if the folder already exists, so existing cache contents
    /// survive construction.
    /// </summary>
    public CMakeCodeModelCache(string baseDirectory, RedundantTargetOptions options, ProjectContext4 context)
    {
        cacheDirectory = Path.Combine(baseDirectory, "CodeModelCache");
        Directory.CreateDirectory(cacheDirectory);
        this.options = options;
        this.context = context;
    }

    /// <summary>
    /// Empties the cache folder before a new file-API run so that files from a previous run cannot
    /// mix with the new reply. Only top-level files are deleted, and a file that cannot be deleted
    /// is skipped silently. Because the index file is removed too, LoadCachedModel returns null
    /// until the session reports.
    /// </summary>
    public IReportWriter GetSnapshot()
    {
        foreach (var j in Directory.GetFiles(cacheDirectory))
        {
            try
            {
                File.Delete(j);
            }
            catch
            {
            }
        }

        return new CacheSession(this);
    }

    /// <summary>
    /// Converts server-protocol replies to file-API shapes and returns null when there is no code
    /// model. Each build-file group becomes one input per source path, and every input copies the
    /// group's isCMake and isTemporary flags. A group with null sources adds nothing.
    /// </summary>
    private CMakeFileApiData CreateData(Reply.CodeModel codeModel, Reply.BuildFiles buildFiles, Reply.Cache cache, object context)
    {
        if (codeModel == null)
            return null;

        BuildFileSet fileSet = null;
        VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache cacheState = null;

        if (buildFiles?.buildFiles != null)
            fileSet = new BuildFileSet(buildFiles.sourceDirectory, buildFiles.buildFiles.SelectMany(group => group.sources.EnsureNotNull<string>().Select(source => new Files.Input()
            {
                isCMake = group.isCMake,
                isTemporary = group.isTemporary,
                path = source
            })).ToArray());

        // Each cache variable keeps only the properties that have values. Example: a variable with
        // a HELPSTRING but no ADVANCED ends up with one property.
        if (cache?.cache != null)
            cacheState = new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache()
            {
                entries = cache.cache.ArraySelect(variable => new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache.Entry()
                {
                    name = variable.key,
                    type = variable.type,
                    value = variable.value,
                    properties = new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache.Entry.Property[]
                    {
                        new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache.Entry.Property()
                        {
                            name = "ADVANCED",
                            value = variable.properties?.ADVANCED
                        },
                        new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache.Entry.Property()
                        {
                            name = "HELPSTRING",
                            value = variable.properties?.HELPSTRING
                        },
                    }.ArrayWhere(property => property.value != null),
                })
            };

        return new CMakeFileApiData(codeModel?.ToExtendedCodeModel(options), fileSet, cacheState, context);
    }

    /// <summary>
    /// Maps a server-protocol target onto the file-API TargetBase shape. It builds up to three link
    /// command fragments and drops the ones whose text is null.
    /// </summary>
    public static TargetBase ConvertTarget(ProjectModel.ProjectNode2 project, Reply.CodeModel.Target source)
    {
        var target = new TargetBase();
        target.name = source.name;
        target.nameOnDisk = source.fullName;
        target.type = source.type;
        target.paths = new TargetBase.Paths()
        {
            build = source.buildDirectory,
            source = source.sourceDirectory
        };
        target.link = new TargetBase.LinkInfo()
        {
            language = source.linkerLanguage,
            sysroot = new TargetBase.SysrootInfo()
            {
                path = source.sysroot
            },
            commandFragments = new[]
            {
                new TargetBase.CommandFragment()
                {
                    // Both the link flags and the link-language flags use the "flags" role, in
                    // that order, before the libraries fragment.
                    role = "flags",
                    fragment = source.linkFlags
                },
                new TargetBase.CommandFragment()
                {
                    role = "flags",
                    fragment = source.linkLanguageFlags
                },
                new TargetBase.CommandFragment()
                {
                    role = "libraries",
                    fragment = source.linkLibraries
                },
            }.ArrayWhere(fragment => fragment.fragment != null)
        };
        return target;
    }

    /// <summary>
    /// Reads the index and throws if it has no usable codemodel-v2 entry, because without it there
    /// is no model to build. Each target's JSON is read on its own into LoadedTargets, at the same
    /// position as in targets. A failed read stores a Target carrying LoadError, so one bad target
    /// does not abort the whole load.
    /// </summary>
    private CMakeFileApiData LoadFromIndex(string indexFile, int? exitCode, object context)
    {
        var index = JsonDeserializer.Deserialize<Index>(JsonParser.Parse(File.ReadAllText(Path.Combine(cacheDirectory, indexFile))), false);

        string cmakeVersion = index.cmake.version.@string;

        if (!index.reply.TryGetValue("codemodel-v2", out var codeModelReply) || codeModelReply.jsonFile == null)
            throw new Exception("Could not determine the file name for the code model object");

        var codeModel = JsonDeserializer.Deserialize<VisualGDB.Core.CMakeClient.CMakeFileAPIModel.CodeModel>(JsonParser.Parse(File.ReadAllText(Path.Combine(cacheDirectory, codeModelReply.jsonFile))), false);
        if (codeModel.configurations != null)
            for (int g = 0; g < codeModel.configurations.Length; g++)
            {
                if (codeModel.configurations[g].targets != null)
                {
                    codeModel.configurations[g].LoadedTargets = new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target[codeModel.configurations[g].targets.Length];
                    for (int h = 0; h < codeModel.configurations[g].targets.Length; h++)
                    {
                        try
                        {
                            codeModel.configurations[g].LoadedTargets[h] = JsonDeserializer.Deserialize<VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target>(JsonParser.Parse(File.ReadAllText(Path.Combine(cacheDirectory, codeModel.configurations[g].targets[h].jsonFile))), true);
                        }
                        catch (Exception e)
                        {
                            codeModel.configurations[g].LoadedTargets[h] = new VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Target() { LoadError = e };
                        }
                    }
                }
            }

        // A nonzero exit code is recorded on the model, but the model is still returned. Example:
        // exit code 2 gives "CMake exited with code 2", while null or 0 adds no error.
        if (exitCode != null && exitCode.Value != 0)
            codeModel.LoadError = new Exception($"CMake exited with code {exitCode}");

        // The file list and cache state are optional: their loaders log any failure and return
        // null instead of throwing.
        BuildFileSet fileSet = LoadFileList(index);
        var cacheState = LoadCacheState(index);

        return new CMakeFileApiData(codeModel?.ToExtendedCodeModel(options), fileSet, cacheState, context);
    }

    /// <summary>
    /// Reads the cmakeFiles-v1 reply and returns null when the entry or its inputs are missing.
    /// Each input is copied with its path combined with the source directory.
    /// </summary>
    private BuildFileSet LoadFileList(Index index)
    {
        try
        {
            if (!index.reply.TryGetValue("cmakeFiles-v1", out var reply) || reply.jsonFile == null)
                throw new Exception("Could not determine the file name for the code model object");

            var files = JsonDeserializer.Deserialize<Files>(JsonParser.Parse(File.ReadAllText(Path.Combine(cacheDirectory, reply.jsonFile))), false);
            if (files.inputs == null)
                return null;
            return new BuildFileSet(files.paths.source, files.inputs.ArraySelect((input) => new Files.Input(input)
            {
                path = PathHelper.Combine(files.paths.source, input.path)
            }));
        }
        catch (Exception ex)
        {
            Logger.Logger4.LogException(ex, "failed to load CMake file list");
        }

        return null;
    }

    /// <summary>
    /// Reads the cache-v2 reply as is; a missing entry or a parse failure is logged and gives null.
    /// </summary>
    private VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache LoadCacheState(Index index)
    {
        try
        {
            if (!index.reply.TryGetValue("cache-v2", out var reply) || reply.jsonFile == null)
                throw new Exception("Could not determine the file name for the code model object");

            return JsonDeserializer.Deserialize<VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache>(JsonParser.Parse(File.ReadAllText(Path.Combine(cacheDirectory, reply.jsonFile))), false);
        }
        catch (Exception ex)
        {
            Logger.Logger4.LogException(ex, "failed to load CMake cache state");
        }

        return null;
    }

    /// <summary>
    /// Loads the model before recording the index, so an exception from LoadFromIndex reaches the
    /// writer's caller, leaves the index unwritten and raises no event. After a successful load,
    /// "File:" plus the name is saved so LoadCachedModel can reload it later. ModelLoaded is raised
    /// even if that save fails.
    /// </summary>
    private void LoadAndStoreIndex(string indexFile, int? exitCode, object context)
    {
        var data = LoadFromIndex(indexFile, exitCode, context);

        try
        {
            SaveFile(CMakeCodeModelCache.IndexFileName, CMakeCodeModelCache.FilePrefix + indexFile, true);
        }
        catch (Exception e)
        {
            Logger.Logger4.LogException(e, "Failed to store CMake code model");
        }


        var ev = modelLoaded;
        ev?.Invoke(this, data);
    }

    #endregion

    /// <summary>
    /// Lock-free subscribe: the code builds the combined delegate and stores it only if the field
    /// still holds the value it started from. Otherwise it retries with the delegate that won, so
    /// concurrent add or remove calls never lose a handler.
    /// </summary>
    public event EventHandler<CMakeErrorEventArgs> ErrorOccurred
    {
        add
        {
            var prev = errorOccurred;

            while (true)
            {
                var process = prev;
                var newHandler = (EventHandler<CMakeErrorEventArgs>)Delegate.Combine(process, value);
                prev = Interlocked.CompareExchange(ref errorOccurred, newHandler, process);
                if (prev == process)
                    break;
            }
        }
        // Same retry loop, using Delegate.Remove to build the new value.
        remove
        {
            var prev = errorOccurred;
            while (true)
            {
                var process = prev;
                var newHandler = (EventHandler<CMakeErrorEventArgs>)Delegate.Remove(process, value);
                prev = Interlocked.CompareExchange(ref errorOccurred, newHandler, process);
                if (prev == process)
                    break;
            }
        }
    }

    /// <summary>
    /// Same compare-and-swap pattern as ErrorOccurred, applied to the modelLoaded field.
    /// </summary>
    public event EventHandler<CMakeFileApiData> ModelLoaded
    {
        add
        {
            var prev = modelLoaded;

            while (true)
            {
                var process = prev;
                var newHandler = (EventHandler<CMakeFileApiData>)Delegate.Combine(process, value);
                prev = Interlocked.CompareExchange(ref modelLoaded, newHandler, process);
                if (prev == process)
                    break;
            }
        }
        remove
        {
            var prev = modelLoaded;
            while (true)
            {
                var process = prev;
                var newHandler = (EventHandler<CMakeFileApiData>)Delegate.Remove(process, value);
                prev = Interlocked.CompareExchange(ref modelLoaded, newHandler, process);
                if (prev == process)
                    break;
            }
        }
    }
}
