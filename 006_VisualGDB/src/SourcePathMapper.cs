/*
 * Translates source paths between the form the debugger reports for the target and local files.
 * MapRemotePath tries, in order, a fixed local root prefix, then the indirect mappings, then the
 * direct directory mapping when the mapped file exists. As a last resort it downloads through
 * SourceFileCache, unless the caller asked for local files only. MapLocalPath runs the reverse
 * way: prefix stripping, the cache marker of a downloaded file, then the mappings, passing the
 * result through the JNI double-slash adjustment. Callers fill the public mapping fields and set
 * RemoteRootPath, which both that adjustment and the one-time double-slash warning compare
 * against.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.IO;

class SourcePathMapper : IDisposable
{
    public enum SourceLookupMode
    {
        AllowDownload,
        LocalOnly,
    }

    public virtual string MapRemotePath(string s, TargetController client, VariableManager settings, SourceLookupMode purpose = SourceLookupMode.AllowDownload)
    {
        if (string.IsNullOrEmpty(s))
            return s;

        // When a prefix is set it replaces all other lookup: no mapping, existence check or
        // download happens.
        if (!MeldeTia.Tools.DataExtensions.IsNullOrEmpty(localRootPrefix))
            return localRootPrefix + settings.ReverseTransformGDBOutput(s);

        ReportNondoubleSlashJNIFolderIfNeeded(s);

        Logger.DefaultLogHandlers.LogDiagnosticLine(string.Format("Mapping remote path ({0}, {1} dir entries)", s, directoryMapping?.Directories?.Count));

        if (directoryMapping != null && s != null)
        {
            //Check these for live mappings to have higher precedence
            foreach (var dl in indirectMappings)
            {
                // The first non-null result is returned at once, without checking that the file
                // exists.
                string mapped = dl.GDBSourcePathToLocalSourcePath(s, settings, true, false);
                if (mapped != null)
                {
                    Logger.DefaultLogHandlers.LogDiagnosticLine("Mapped to " + mapped + " via indirect mapping");
                    return mapped;
                }
            }

            string mappedFile = directoryMapping.GDBSourcePathToLocalSourcePath(s, settings, false, false);
            // File.Exists returns false for a null path, so a mapping that yields nothing falls
            // through to the download.
            if (File.Exists(mappedFile))
            {
                Logger.DefaultLogHandlers.LogDiagnosticLine("Mapped directly to " + mappedFile);
                return mappedFile;
            }

            if (purpose == SourceLookupMode.LocalOnly)
            {
                Logger.DefaultLogHandlers.LogDiagnosticLine("Could not map " + s);
                return null;
            }

            // Uses the default reDownloadReadOnly of true, so a copy left in the cache folder by
            // an earlier instance is fetched again.
            string downloaded = fileCache.GetSourceFile(client, s);

            if (!string.IsNullOrEmpty(downloaded) && File.Exists(downloaded))
            {
                Logger.DefaultLogHandlers.LogDiagnosticLine("File downloaded to " + downloaded);
                return downloaded;
            }

            Logger.DefaultLogHandlers.LogDiagnosticLine("Could not download " + s);
            // Returned even though the file was not found, so callers still get the mapped
            // location, which may be null.
            return mappedFile;
        }

        // Without a direct mapping the indirect ones are ignored; the path is downloaded or
        // returned unchanged.
        if (s != null)
        {
            if (purpose == SourceLookupMode.LocalOnly)
                return null;

            string downloaded = fileCache.GetSourceFile(client, s);

            if (!string.IsNullOrEmpty(downloaded) && File.Exists(downloaded))
            {
                Logger.DefaultLogHandlers.LogDiagnosticLine("File downloaded to " + downloaded);
                return downloaded;
            }

            Logger.DefaultLogHandlers.LogDiagnosticLine("Could not download " + s);
        }

        return s;
    }

    public string ReadCacheMarker(string localPath)
    {
        return fileCache?.GetRemotePathOf(localPath);
    }

    public virtual void Dispose()
    {
    }

    /// <summary>
    /// Consulted in list order, and only while directoryMapping is non-null, in both mapping
    /// directions.
    /// </summary>
    public List<VisualGDBProjectHelpers.SourceDirMapping> indirectMappings = new List<VisualGDBProjectHelpers.SourceDirMapping>();
    public VisualGDBProjectHelpers.SourceDirMapping directoryMapping;

    /// <summary>
    /// Protected so derived mappers share the same cache that ReadCacheMarker consults.
    /// </summary>
    protected SourceFileCache fileCache = new SourceFileCache();
    bool _IsReady;

    /// <summary>
    /// Set once a warning has been shown, so each instance warns at most once; a matching
    /// configuration leaves it false and the check repeats.
    /// </summary>
    bool _DoubleSlashWarningDone;
    public bool doubleSlashWorkaround;

    protected readonly string localRootPrefix;

    public SourcePathMapper(string localRootPrefix = null)
    {
        this.localRootPrefix = localRootPrefix;
    }

    string _BinaryBaseDirFwdSlashLower;

    string AddJNIPrefixFix(string s)
    {
        if (s == null)
            return s;

        // Applies only once RemoteRootPath is set and the workaround is on; the root test compares
        // lowered text.
        if (_BinaryBaseDirFwdSlashLower != null && doubleSlashWorkaround && s.ToLower().StartsWith(_BinaryBaseDirFwdSlashLower))
        {
            // Both the root part and the suffix keep their original case. For root "/a"
            // and path "/A/jni/x.c" the result is "/A//jni/x.c".
            var adjusted = s.Substring(_BinaryBaseDirFwdSlashLower.Length);

            // A suffix already starting with "//jni" does not match "/jni", so no third slash is
            // added.
            if (adjusted.ToLower().StartsWith("/jni"))
                adjusted = "/" + adjusted;

            return s.Substring(0, _BinaryBaseDirFwdSlashLower.Length) + adjusted;
        }

        return s;
    }

    void ReportNondoubleSlashJNIFolderIfNeeded(string s)
    {
        if (_BinaryBaseDirFwdSlashLower == null || s == null)
            return;

        if (!s.ToLower().StartsWith(_BinaryBaseDirFwdSlashLower))
            return;

        string suffix = s.Substring(_BinaryBaseDirFwdSlashLower.Length);

        // Unlike the root test, these suffix tests are case-sensitive; the two flags exclude each
        // other, since "//jni" does not start with "/jni".
        bool hasSingleSlash = suffix.StartsWith("/jni");
        bool hasDoubleSlashes = suffix.StartsWith("//jni");

        if (!hasSingleSlash && !hasDoubleSlashes)
            return;

        if (_DoubleSlashWarningDone)
            return;

        if (hasDoubleSlashes && !doubleSlashWorkaround)
            MessageDialogs.ShowWarning("Looks like your Android NDK generates double slashes in symbol paths. Please turn on the double slash workaround in VisualGDB project settings to avoid breakpoint problems.", new object[0]);
        else if (hasSingleSlash && doubleSlashWorkaround)
            MessageDialogs.ShowWarning("Looks like your Android NDK has a fix for the double slash bug. Please turn off the double slash workaround in VisualGDB project settings to avoid breakpoint problems.", new object[0]);
        else return;

        _DoubleSlashWarningDone = true;
    }

    public string RemoteRootPath
    {
        set
        {
            if (value == null)
            {
                _BinaryBaseDirFwdSlashLower = null;
                return;
            }

            // Stored lowered, with forward slashes and no trailing slash: "/Home/U/App/" becomes
            // "/home/u/app", matching the lowered paths it is tested against.
            _BinaryBaseDirFwdSlashLower = value.ToLower().Replace('\\', '/').TrimEnd('/');
        }
    }

    public bool IsReady
    {
        get { return _IsReady; }
        protected set { _IsReady = value; }
    }

    public virtual string MapLocalPath(string localPath, VariableManager settings)
    {
        if (!MeldeTia.Tools.DataExtensions.IsNullOrEmpty(localRootPrefix))
        {
            string transformed = settings.ReverseTransformGDBOutput(localPath);
            // If the transformed path lies outside the prefix, lookup continues with the marker
            // and mappings.
            if (transformed.StartsWith(localRootPrefix))
                return transformed.Substring(localRootPrefix.Length);
        }

        // A file downloaded by the cache maps back to its exact remote path, ahead of any
        // directory mapping.
        string mapped = ReadCacheMarker(localPath);

        if (mapped != null)
            return mapped;

        if (directoryMapping != null && localPath != null)
        {
            foreach (var dl in indirectMappings)
            {
                string remapped = dl.LocalSourcePathToGDBSourcePath(localPath, settings, true);
                if (remapped != null)
                    return AddJNIPrefixFix(remapped);
            }

            return AddJNIPrefixFix(directoryMapping.LocalSourcePathToGDBSourcePath(localPath, settings, false));
        }

        // Without a direct mapping the local path is returned as is, apart from the JNI
        // adjustment.
        return AddJNIPrefixFix(localPath);
    }

    public delegate void PathRewriteHandler(ref string fileName);
}
