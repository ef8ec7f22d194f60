using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MeldeTia.Tools;

public static class FileHelper
{
    public delegate bool EntryFilter(string path, bool isDirectory);

    public static void DeleteFiles(string source, string backupFolderPath, bool includeFolders = false)
    {
        var listSoFar = new List<FileOperationRunner.FileSystemEntry>();
        Action<FileOperationRunner.FileSystemEntry> backupItem = delegate(FileOperationRunner.FileSystemEntry item)
                             {
                                 // Only files are backed up, and only when a backup folder was
                                 // given; everything else is recorded as not deleted.
                                 if (!item.HasAttribute(FileAttributes.Directory) && backupFolderPath != null)
                                 {
                                     if (!Directory.Exists(backupFolderPath))
                                     {
                                         Directory.CreateDirectory(backupFolderPath);
                                     }

                                     try
                                     {
                                         // The GUID prefix keeps backups of files with the same
                                         // name from colliding in one backup folder.
                                         File.Move(item.Name, Path.Combine(backupFolderPath, string.Format("{0}-{1}", Guid.NewGuid(), PathHelper.GetFileName(item.Name))));
                                         // A backed-up item was moved away, so it is not added to
                                         // the leftover list.
                                         return;
                                     }
                                     catch
                                     {
                                         // This is a best effort to back up the item. It's so unusual and unexpected that moving it would fail that it's
                                         // reasonable to just proceed if the move fails.
                                     }
                                 }
                                 listSoFar.Add(item);
                             };

        FileOperationRunner.DeleteTree(InstallPath.FromPath(source), backupItem);
        // Folders are tolerated as leftovers only when includeFolders is set; any other leftover
        // makes the whole call fail.
        var itemsNotDeleted = listSoFar.Count(item => !(item.HasAttribute(FileAttributes.Directory) && includeFolders));
        if (itemsNotDeleted > 0)
        {
            throw new Exception(string.Format("Failed to delete {0} items.", itemsNotDeleted));
        }
    }

    public static bool DirectoryHasEntries(string fullDirectoryName)
    {
        return Directory.Exists(fullDirectoryName) && Directory.GetFileSystemEntries(fullDirectoryName).Length != 0;
    }

    public static void MoveDirectory(string sourceDirectory, string destinationDirectory)
    {
        string sourceNextFolderName = null;
        // When the destination sits inside the source, the first folder under the source on the
        // way to the destination is recorded so the recursion skips it and the source is not
        // deleted; otherwise the move would try to move a folder into itself.
        if (destinationDirectory.StartsWith(sourceDirectory.TrimEnd('\\') + @"\", StringComparison.InvariantCultureIgnoreCase))
        {
            Directory.CreateDirectory(destinationDirectory);
            // For a source of C:\a and destination C:\a\b\c, the relative path is b\c, so b is the
            // folder to skip.
            var tmpPath = PathUtils.GetRelativePath(sourceDirectory, destinationDirectory, false).Split('\\').FirstOrDefault();
            if (tmpPath == null || tmpPath == "..")
            {
                throw new Exception("Invalid path while trying to move " + sourceDirectory + " to " + destinationDirectory);
            }
            sourceNextFolderName = tmpPath;
        }

        // A single Directory.Move is tried only when the destination does not exist yet; any
        // failure falls through to the file-by-file merge below.
        if (!Directory.Exists(destinationDirectory))
        {
            // Directory.Move requires the parent of the destination to exist.
            Directory.CreateDirectory(Path.GetDirectoryName(destinationDirectory));
            try
            {
                Directory.Move(sourceDirectory, destinationDirectory);
                return;
            }
            catch
            {
            }
        }

        Directory.CreateDirectory(destinationDirectory);
        foreach (var currentFile in Directory.GetFiles(sourceDirectory))
        {
            // Relies on every file path from GetFiles starting with sourceDirectory exactly as
            // passed, so the remainder keeps its leading backslash.
            var destinationPath = destinationDirectory + currentFile.Substring(sourceDirectory.Length);
            // File.Move does not overwrite, so an existing destination file is removed first.
            if (System.IO.File.Exists(destinationPath))
            {
                System.IO.File.Delete(destinationPath);
            }
            System.IO.File.Move(currentFile, destinationPath);
        }

        foreach (var currentDirectory in Directory.GetDirectories(sourceDirectory))
        {
            if (sourceNextFolderName == null || StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(currentDirectory), sourceNextFolderName) != 0)
            {
                var destinationDirectoryChild = destinationDirectory + currentDirectory.Substring(sourceDirectory.Length);
                MoveDirectory(currentDirectory, destinationDirectoryChild);
            }
        }

        // With a skipped child still inside, the source is not empty and must stay;
        // Directory.Delete without recursion would throw.
        if (sourceNextFolderName == null)
        {
            Directory.Delete(sourceDirectory);
        }
    }

    public static DateTime GetLastWriteTimeOrDefault(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return default(DateTime);
        }

        try
        {
            if (!System.IO.File.Exists(path))
            {
                return default(DateTime);
            }

            return System.IO.File.GetLastWriteTime(path);
        }
        catch 
        {
            return default(DateTime);
        }
    }

    public static void DeleteFileIn(string path, string filename)
    {
        try
        {
            var fullFileName = Path.Combine(path, filename);
            if (System.IO.File.Exists(fullFileName))
            {
                System.IO.File.Delete(fullFileName);
            }
        }
        catch
        {
            // Do nothing
        }
    }

    public static void DeleteFileIfExists(string filePath)
    {
        try
        {
            if (filePath != null && System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }
        catch
        {
            // Do nothing
        }
    }

    public static void CopyFileOverwrite(string sourcePath, string destinationPath)
    {
        // File.Copy with overwrite fails on a read-only destination, so the flag is cleared first.
        if (System.IO.File.Exists(destinationPath) && (System.IO.File.GetAttributes(destinationPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
            System.IO.File.SetAttributes(destinationPath, System.IO.File.GetAttributes(destinationPath) & ~FileAttributes.ReadOnly);
        }

        try
        {
            System.IO.File.Copy(sourcePath, destinationPath, true);
        }
        catch (Exception ex)
        {
            // Turns a copy failure into a PathTooLongException when either path is at or over 260
            // characters; otherwise the original exception is rethrown unchanged.
            ThrowIfPathTooLong(ex, sourcePath, destinationPath);
            throw;
        }
    }

    /// <summary>
    /// Returns normally when no path reaches 260 characters, so callers must still throw the
    /// original exception themselves.
    /// </summary>
    public static void ThrowIfPathTooLong(Exception e, params string[] paths)
    {
        foreach (var path in paths)
        {
            if (path.Length >= 260)
            {
                throw new PathTooLongException("Path too long: " + path, e);
            }
        }
    }

    /// <summary>
    ///     Copies all of the files and directories from the source directory into the destination directory in a recursive
    ///     copy fashion.
    /// </summary>
    /// <param name="sourceDirectory">The full path of the directory to be copied.</param>
    /// <param name="destinationDirectory">The full path of the directory to copy into.</param>
    /// <param name="filter">An optional filter to decide whether or not to copy certain paths.</param>
    public static void CopyDirectory(string sourceDirectory, string destinationDirectory, EntryFilter filter = null)
    {
        // Trailing separators are trimmed so that Substring(source.Length + 1) drops exactly one
        // separator from each child path.
        var source = sourceDirectory.TrimEnd('/', '\\');
        var destination = destinationDirectory.TrimEnd('/', '\\');

        // Copy any files directly contained within the source directory.
        foreach (var currentFile in Directory.GetFiles(source))
        {
            // The filter sees the full source path; returning false for a directory skips its
            // whole subtree.
            if (filter == null || filter(currentFile, false))
            {
                var childPath = currentFile.Substring(source.Length + 1);
                CopyFileOverwrite(currentFile, Path.Combine(destination, childPath));
            }
        }

        // Recursively copy all child directories contained within the source directory.
        foreach (var directory in Directory.GetDirectories(source))
        {
            if (filter == null || filter(directory, true))
            {
                var childPath = directory.Substring(source.Length + 1);
                var destinationPath = Path.Combine(destination, childPath);
                if (!Directory.Exists(destinationPath))
                {
                    Directory.CreateDirectory(destinationPath);
                }

                CopyDirectory(directory, destinationPath, filter);
            }
        }
    }

    /// <summary>
    ///     Unless the content hasn't actually changed, writes the supplied content to the file at the specified path.
    /// </summary>
    public static void WriteTextIfChanged(string path, string content)
    {
        try
        {
            // A read failure falls back to writing, so a file that cannot be read is still
            // rewritten.
            if (System.IO.File.Exists(path) && System.IO.File.ReadAllText(path) == content)
            {
                return; // Don't unnecessarily overwrite the same data.
            }
        }
        catch
        {
            // Any problems (including paths that are too long) should be ignored; simply overwrite.
        }

        System.IO.File.WriteAllText(path, content);
    }

    /// <summary>
    ///     Unless the bits actually haven't changed, writes the supplied content to the file at the specified path.
    /// </summary>
    public static void WriteBytesIfChanged(string path, byte[] bytes)
    {
        try
        {
            if (System.IO.File.Exists(path) && CollectionUtilities.BytesEqual(System.IO.File.ReadAllBytes(path), bytes))
            {
                return; // Don't unnecessarily overwrite the same bits.
            }
        }
        catch
        {
            // Any problems (including paths that are too long) should be ignored; simply overwrite.
        }

        System.IO.File.WriteAllBytes(path, bytes);
    }

    /// <summary>
    ///     Given a sequence of paths, returns the same sequence except that semicolon-delimited entries are de-delimited.
    /// </summary>
    public static IEnumerable<string> SplitSemicolonEntries(IEnumerable<string> fullPaths)
    {
        foreach (var path in fullPaths)
        {
            // Empty tokens from leading, trailing or doubled semicolons are yielded as empty
            // strings.
            if (path.Contains(';'))
            {
                var tokens = path.Split(';');
                foreach (var token in tokens)
                {
                    yield return token;
                }
            }
            else
            {
                yield return path;
            }
        }
    }

    /// <summary>
    ///     Finds files matching the specified filename paths each containing zero or more
    ///     filename wildcards ("*" and "?").
    /// </summary>
    public static IEnumerable<string> ExpandWildcardFiles(IEnumerable<string> wildcardedFilenamePaths)
    {
        foreach (var path in wildcardedFilenamePaths)
        {
            // Only the last segment may hold wildcards here; a wildcard in a directory part is
            // passed to GetFiles as a directory name.
            if (path.IndexOfAny(new[] { '?', '*' }) != -1)
            {
                var slashIndex = path.LastIndexOfAny(new[] { '\\', '/' });
                string directory, filenamePattern;
                if (slashIndex == -1)
                {
                    // A bare pattern is matched against the current working directory.
                    directory = ".";
                    filenamePattern = path;
                }
                else
                {
                    directory = path.Substring(0, slashIndex);
                    filenamePattern = path.Substring(slashIndex + 1);
                }

                foreach (var file in Directory.GetFiles(directory, filenamePattern))
                {
                    yield return file;
                }
            }
            else
            {
                // Non-wildcard paths are returned as full paths even when the file does not exist,
                // while wildcard matches are returned as GetFiles builds them.
                yield return Path.GetFullPath(path);
            }
        }
    }

    /// <summary>
    ///     Finds entries within a top level directory.
    /// </summary>
    /// <param name="topLevelDirectory">The directory we should explore.</param>
    /// <param name="wildcards">
    ///     A slash delimited "path" pattern that is applied to the directory hierarchy in a top-down
    ///     manner. Wildcards are supported.
    /// </param>
    public static IEnumerable<string> ExpandWildcardEntries(string topLevelDirectory, string wildcards)
    {
        // Each segment before a separator matches directories at that level; only the last segment
        // matches files and directories alike.
        var slashIndex = wildcards.IndexOfAny(new[] { '/', '\\' });
        if (slashIndex != -1)
        {
            var startingWildcardSegment = wildcards.Substring(0, slashIndex);
            var remainingWildcardSegment = wildcards.Substring(slashIndex + 1);
            foreach (var childDirectory in Directory.GetDirectories(topLevelDirectory, startingWildcardSegment))
            {
                foreach (var item in ExpandWildcardEntries(childDirectory, remainingWildcardSegment))
                {
                    yield return item;
                }
            }

            // Stops here so the multi-segment pattern is never passed whole to
            // GetFileSystemEntries.
            yield break;
        }

        foreach (var item in Directory.GetFileSystemEntries(topLevelDirectory, wildcards))
        {
            yield return item;
        }
    }

    /// <summary>
    ///     Expands a path that may contain wildcards in any of its segments into the matching entries.
    /// </summary>
    public static IEnumerable<string> ExpandWildcardPath(string path)
    {
        var wildcardIndex = path.IndexOfAny(new[] { '?', '*' });
        if (wildcardIndex == -1)
        {
            yield return Path.GetFullPath(path);
            yield break;
        }

        // Splits at the last separator before the first wildcard, so C:\x\*\y*.txt yields
        // directory C:\x and pattern *\y*.txt for the segment-by-segment walk.
        var slashIndex = path.LastIndexOfAny(new[] { '\\', '/' }, wildcardIndex);
        string directory, pattern;
        if (slashIndex == -1)
        {
            directory = ".";
            pattern = path;
        }
        else
        {
            directory = path.Substring(0, slashIndex);
            pattern = path.Substring(slashIndex + 1);
        }

        foreach (var item in ExpandWildcardEntries(directory, pattern))
        {
            yield return item;
        }
    }

    public static IEnumerable<string> FlattenPaths(IEnumerable<string> fullPaths)
    {
        foreach (var path in fullPaths)
        {
            foreach (var item in ExpandWildcardPath(path))
            {
                yield return item;
            }
        }
    }

    public static long GetFileLength(string path)
    {
        // Opening the file makes a missing or locked file throw instead of returning a default
        // length.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            return stream.Length;
        }
    }
}
