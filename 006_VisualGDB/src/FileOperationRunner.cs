using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Local file-system operations of the sync engine: listing folders, reading source files and the
/// size/time stamps that decide whether a file must be sent again.
/// </summary>
public static class FileOperationRunner
{
    /// <summary>
    /// Start of the Unix time scale, in which targets report their file times.
    /// </summary>
    public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Lists the entries of a folder; with recursive set, the entries of its subfolders follow
    /// their folder, with names relative to the listed folder. Symbolic links to folders are not
    /// followed.
    /// </summary>
    public static IEnumerable<FileSystemEntry> Enumerate(InstallPath directory, bool recursive)
    {
        var pending = new Queue<string>();
        pending.Enqueue("");
        while (pending.Count > 0)
        {
            string relative = pending.Dequeue();
            var info = new DirectoryInfo(relative.Length == 0 ? directory.FullPath : Path.Combine(directory.FullPath, relative));
            foreach (var item in info.EnumerateFileSystemInfos())
            {
                string name = relative.Length == 0 ? item.Name : Path.Combine(relative, item.Name);
                var entry = new FileSystemEntry
                {
                    Name = name,
                    Attributes = item.Attributes,
                    Size = (item as FileInfo)?.Length ?? 0,
                    LastWriteTime = item.LastWriteTimeUtc.ToFileTimeUtc(),
                };
                yield return entry;
                if (recursive && entry.HasAttribute(FileAttributes.Directory) && !entry.HasAttribute(FileAttributes.ReparsePoint))
                    pending.Enqueue(name);
            }
        }
    }

    /// <summary>
    /// Deletes a folder with everything in it. Each file or folder that cannot be deleted is
    /// passed to notDeleted (its Name holds the full path) and the rest goes on; a folder that
    /// still holds such an entry stays as well.
    /// </summary>
    public static void DeleteTree(InstallPath directory, Action<FileSystemEntry> notDeleted)
    {
        var info = new DirectoryInfo(directory.FullPath);
        foreach (var item in info.EnumerateFileSystemInfos())
        {
            var entry = new FileSystemEntry { Name = item.FullName, Attributes = item.Attributes, Size = (item as FileInfo)?.Length ?? 0, LastWriteTime = item.LastWriteTimeUtc.ToFileTimeUtc() };
            try
            {
                // A link to a folder is removed itself; its target is left alone.
                if (entry.HasAttribute(FileAttributes.Directory) && !entry.HasAttribute(FileAttributes.ReparsePoint))
                {
                    DeleteTree(new InstallPath(item.FullName), notDeleted);
                }
                else
                {
                    if (entry.HasAttribute(FileAttributes.ReadOnly))
                        File.SetAttributes(item.FullName, entry.Attributes & ~FileAttributes.ReadOnly);
                    if (entry.HasAttribute(FileAttributes.Directory))
                        Directory.Delete(item.FullName);
                    else
                        File.Delete(item.FullName);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                notDeleted(entry);
            }
        }
        try
        {
            Directory.Delete(directory.FullPath);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            notDeleted(new FileSystemEntry { Name = directory.FullPath, Attributes = FileAttributes.Directory });
        }
    }

    /// <summary>
    /// One entry of a local folder. LastWriteTime is a UTC file time.
    /// </summary>
    public struct FileSystemEntry
    {
        public string Name;
        public FileAttributes Attributes;
        public long Size;
        public long LastWriteTime;

        /// <summary>
        /// True only when every flag in attributes is set.
        /// </summary>
        public bool HasAttribute(FileAttributes attributes)
        {
            return (Attributes & attributes) == attributes;
        }

        public string FileName => System.IO.Path.GetFileName(Name);
        public uint FileSizeHigh => (uint)(Size >> 32);
        public uint FileSizeLow => (uint)Size;

        /// <summary>
        /// The "." and ".." entries a folder search may return.
        /// </summary>
        public bool IsSpecialEntry => FileName == "." || FileName == "..";
    }

    static readonly Dictionary<IntPtr, IEnumerator<FileSystemEntry>> s_Searches = new Dictionary<IntPtr, IEnumerator<FileSystemEntry>>();
    static int s_LastSearch;

    /// <summary>
    /// Starts listing the folder part of pattern ("dir\\*.*" lists all of dir; other masks take * and ?).
    /// Returns the handle for FindNextFile/FindClose, or -1 when the folder is missing or nothing matches.
    /// </summary>
    public static IntPtr FindFirstFile(string pattern, out FileSystemEntry entry)
    {
        entry = default(FileSystemEntry);
        int split = pattern.LastIndexOfAny(new[] { '\\', '/' });
        string dir = pattern.Substring(0, split), mask = pattern.Substring(split + 1);
        if (!Directory.Exists(dir))
            return new IntPtr(-1);
        var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(mask).Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        IEnumerator<FileSystemEntry> search = System.Linq.Enumerable.Where(Enumerate(new InstallPath(dir), false), e => mask == "*.*" || regex.IsMatch(e.Name)).GetEnumerator();
        if (!search.MoveNext())
            return new IntPtr(-1);
        entry = search.Current;
        lock (s_Searches)
        {
            IntPtr handle = new IntPtr(++s_LastSearch);
            s_Searches[handle] = search;
            return handle;
        }
    }

    public static bool FindNextFile(IntPtr handle, out FileSystemEntry entry)
    {
        IEnumerator<FileSystemEntry> search;
        lock (s_Searches)
            search = s_Searches[handle];
        bool found = search.MoveNext();
        entry = found ? search.Current : default(FileSystemEntry);
        return found;
    }

    public static bool FindClose(IntPtr handle)
    {
        lock (s_Searches)
            return s_Searches.Remove(handle);
    }

    /// <summary>
    /// The stamp of a transferred file: its size and its UTC file time.
    /// </summary>
    public struct RemoteOperation
    {
        public readonly long Size;
        public readonly long FileTime;

        public RemoteOperation(long size, long fileTime)
        {
            Size = size;
            FileTime = fileTime;
            Mode = 0;
        }

        /// <summary>
        /// The stamp of a local entry. Windows keeps no Unix permissions, so the mode is the one a
        /// new entry of that kind gets on the target: 0755 for folders, 0644 for files, and no
        /// write bits for read-only files.
        /// </summary>
        public RemoteOperation(FileSystemEntry entry)
        {
            Size = entry.Size;
            FileTime = entry.LastWriteTime;
            if (entry.HasAttribute(FileAttributes.Directory))
                Mode = 0x1ED;
            else if (entry.HasAttribute(FileAttributes.ReadOnly))
                Mode = 0x124;
            else
                Mode = 0x1A4;
        }

        /// <summary>
        /// Unix permission bits to give the entry on the target; 0 when unknown.
        /// </summary>
        public readonly int Mode;

        /// <summary>
        /// Two stamps tell of the same file contents when size and file time both agree.
        /// </summary>
        public static bool SameStamp(RemoteOperation first, RemoteOperation second)
        {
            return first.Size == second.Size && first.FileTime == second.FileTime;
        }
    }

    /// <summary>
    /// An open local folder.
    /// </summary>
    public class DirectoryHandle
    {
        public readonly InstallPath Path;

        public DirectoryHandle(InstallPath path)
        {
            Path = path;
        }
    }

    /// <summary>
    /// Which changes a folder watch reports; the values are those of NotifyFilters.
    /// </summary>
    [Flags]
    public enum WatchOptions
    {
        FileName = 1,
        DirectoryName = 2,
        Size = 8,
        LastWrite = 16,
    }

    /// <summary>
    /// A local source file open for reading while it is sent. Others may keep writing it.
    /// </summary>
    public class CompositeOperation : IDisposable
    {
        readonly FileStream stream;

        public CompositeOperation(InstallPath path)
        {
            stream = new FileStream(path.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        public long GetLength()
        {
            return stream.Length;
        }

        public long GetLastWriteTime()
        {
            return File.GetLastWriteTimeUtc(stream.Name).ToFileTimeUtc();
        }

        /// <summary>
        /// Reads up to count bytes into the start of buffer; returns 0 at the end of the file.
        /// </summary>
        public int Read(byte[] buffer, int count)
        {
            return stream.Read(buffer, 0, count);
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
