/*
 * Downloads remote source files from a target into a folder under the user's local application
 * data and remembers where each one went. GetSourceFile places each file in a per-host folder,
 * inside a subfolder named after the file itself. It adds numbered subfolders when an unrelated
 * file with the same name already occupies that spot. A "$remote_path" marker file beside each
 * download records its remote path, which GetRemotePathOf later reads to map a local path back.
 * Successful lookups are memoized, so repeat requests skip the download.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class SourceFileCache
{
    readonly string _CommonDownloadsLocalDir;
    /// <summary>
    /// Keys have the form "host:remotePath"; entries are added only after a successful download and
    /// never removed, so a later deletion of the local file is not noticed.
    /// </summary>
    Dictionary<string, string> _CachedPaths = new Dictionary<string, string>();
    const string MarkerFileNameBase = "$remote_path";

    public SourceFileCache()
    {
        // Errors while checking or creating the folder are swallowed; GetSourceFile later creates
        // its per-host subfolder, including missing parents, before use.
        _CommonDownloadsLocalDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _CommonDownloadsLocalDir = Path.Combine(_CommonDownloadsLocalDir, "VisualGDB\\AutoDownloadedSources");
        bool exists = false;
        try
        {
            exists = Directory.Exists(_CommonDownloadsLocalDir);

        }
        catch
        {
        }
        if (!exists)
        {
            try
            {
                Directory.CreateDirectory(_CommonDownloadsLocalDir);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Downloads the specified file from the target
    /// </summary>
    /// <param name="remoteFullPath">Unix path to a specific file</param>
    /// <returns>Local file name if downloaded/cached or null if failed</returns>
    public string GetSourceFile(TargetController client, string remoteFullPath, bool reDownloadReadOnly = true)
    {
        if (client == null || string.IsNullOrEmpty(client.TargetHostName) || string.IsNullOrEmpty(remoteFullPath) || string.IsNullOrEmpty(_CommonDownloadsLocalDir))
        {
            Logger.DefaultLogHandlers.LogDiagnosticLine("Could not map " + remoteFullPath);
            return null;
        }

        string existingPath;

        if (_CachedPaths.TryGetValue(client.TargetHostName + ":" + remoteFullPath, out existingPath))
            return existingPath;

        string baseDownloadsDir = Path.Combine(_CommonDownloadsLocalDir, SizeFormatter.RemoveAllChars(client.TargetHostName, ':', client.TargetHostName));

        // A failure here is only logged; the following steps then fail and return null.
        try { Directory.CreateDirectory(baseDownloadsDir); }
        catch (Exception ex) { Logger.DefaultLogHandlers.LogException(ex, "failed to create " + baseDownloadsDir); }

        string localFileName;
        string parentDir;
        try
        {
            // For host "dev" and "/src/a/main.c" the first choice is "<base>\dev\main.c\main.c".
            // If that folder already holds a main.c from "/src/b/main.c", then
            // "<base>\dev\main.c\0000\main.c" is tried next, and so on.
            parentDir = FindOrCreateUniqueDirectoryContainingFile(baseDownloadsDir, remoteFullPath, out localFileName);
            if (parentDir == null)
                return null;
        }
        catch (Exception ex)
        {
            Logger.DefaultLogHandlers.LogException(ex, "failed to create " + baseDownloadsDir);
            return null;
        }

        string localPath = Path.Combine(parentDir, localFileName);

        if (File.Exists(localPath))
        {
            // With reDownloadReadOnly false an existing local copy is returned as is, without
            // contacting the target.
            if (!reDownloadReadOnly)
                return localPath;

            //Silently overwrite read-only files. These very likely come from a previous download
            try
            {
                // Downloads are marked read-only below, so the flag must be cleared for
                // TryDownload to overwrite the old copy.
                System.IO.FileAttributes attributes = File.GetAttributes(localPath);

                if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                {
                    attributes &= ~System.IO.FileAttributes.ReadOnly;
                    File.SetAttributes(localPath, attributes);
                }
            }
            catch (Exception ex)
            {
                Logger.DefaultLogHandlers.LogException(ex, "failed to clear attributes on " + localPath);
            }
        }

        string diag;
        if (!client.TryDownload(remoteFullPath, localPath, out diag, null))
        {
            Logger.DefaultLogHandlers.LogDiagnosticLine("Failed to retrieve " + remoteFullPath + ": " + diag);
            return null;
        }

        if (File.Exists(localPath))
        {
            try
            {
                File.SetAttributes(localPath, File.GetAttributes(localPath) | System.IO.FileAttributes.ReadOnly);
            }
            catch (Exception ex)
            {
                Logger.DefaultLogHandlers.LogException(ex, "failed to set attributes on " + localPath);
            }
        }

        // Not inside a try, so a write failure propagates to the caller and the path is not
        // memoized.
        File.WriteAllText(Path.Combine(parentDir, MarkerFileNameBase), remoteFullPath);
        _CachedPaths[client.TargetHostName + ":" + remoteFullPath] = localPath;

        return localPath;
    }

    private bool IsSuitableTargetDirectory(string localParentDirName, string fileName, string remoteFullPath)
    {
        if (!Directory.Exists(localParentDirName))
        {
            // Creating the folder is a side effect of the check, so the caller always receives a
            // folder that exists.
            Directory.CreateDirectory(localParentDirName);
            return true;
        }

        if (!File.Exists(Path.Combine(localParentDirName, fileName)))
            return true;

        string markerFileName = Path.Combine(localParentDirName, MarkerFileNameBase);

        // A folder holding the same file name is reused only when its marker text matches the
        // remote path exactly.
        if (File.Exists(markerFileName) && File.ReadAllText(markerFileName) == remoteFullPath)
            return true;

        return false;
    }

    private string FindOrCreateUniqueDirectoryContainingFile(string baseDownloadDir, string remoteFullPath, out string fileName)
    {
        fileName = Path.GetFileName(remoteFullPath);

        // A remote path ending in a separator has no file name and cannot be mapped.
        if (string.IsNullOrEmpty(fileName))
            return null;

        string parentDirName = Path.Combine(baseDownloadDir, fileName); //We make PARENT directory match the file name

        if (IsSuitableTargetDirectory(parentDirName, fileName, remoteFullPath))
            return parentDirName;

        for (int i = 0; i < 1000; i++)
        {
            // "{0:d4}" gives 0000 through 0999; if all 1000 are taken by other remote files, the
            // exception below is raised.
            string testParentDir = Path.Combine(parentDirName, string.Format("{0:d4}", i));

            if (IsSuitableTargetDirectory(testParentDir, fileName, remoteFullPath))
                return testParentDir;
        }

        throw new Exception("Too many attempts tryin to find a unique name for " + fileName + " in " + parentDirName);
    }

    /// <summary>
    /// Checks whether the specified path was obtained via a GetSourceFile call and returns its remote path.
    /// </summary>
    public string GetRemotePathOf(string localPath)
    {
        // Case-insensitive prefix test, so only paths under the download root are looked up; the
        // marker read is the one in the file's own folder.
        if (localPath == null || !localPath.StartsWith(_CommonDownloadsLocalDir, StringComparison.InvariantCultureIgnoreCase))
            return null;
        try
        {
            string markerFileName = Path.Combine(Path.GetDirectoryName(localPath), MarkerFileNameBase);

            if (!File.Exists(markerFileName))
                return null;

            return File.ReadAllText(markerFileName);
        }
        catch
        {
            return null;
        }
    }
}
