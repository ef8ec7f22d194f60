using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Cache of the files synchronized with remote hosts. It is kept under the project's build
/// directory, so each project configuration remembers what it has already sent.
/// </summary>
public partial class ITransferOptionsSource
{
    /// <summary>
    /// What a synchronization does beyond the files that the cache shows as changed.
    /// </summary>
    [Flags]
    public enum TransferAction
    {
        None = 0,
        /// <summary>
        /// Also sends the local files that the cache does not know yet.
        /// </summary>
        SendRemainingLocalFiles = 1,
    }

    /// <summary>
    /// Location of the cache inside the build directory.
    /// </summary>
    public readonly string CachePath;

    public ITransferOptionsSource(string cachePath)
    {
        CachePath = cachePath;
    }

    /// <summary>
    /// Opens the cache of one local/remote folder pair. The cache file is held open without
    /// sharing until the session is disposed, so two synchronizations of the same pair cannot
    /// use it at the same time.
    /// </summary>
    public IFileSink CreateSink(string localDirectory, string remoteDirectory, TransferAction action)
    {
        Directory.CreateDirectory(CachePath);
        // Local paths are compared without regard to case, remote ones exactly.
        string key = Path.GetFullPath(localDirectory).TrimEnd('\\', '/').ToLowerInvariant() + "|" + remoteDirectory.TrimEnd('/');
        string name;
        using (var sha = SHA1.Create())
            name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "") + ".dat";
        return new CacheSession(new FileStream(Path.Combine(CachePath, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), action);
    }

    /// <summary>
    /// Forgets every folder pair: the cache files are deleted, so the next synchronization of each
    /// pair compares all files again. A cache file held open by a running synchronization is left.
    /// </summary>
    public void ResetCache()
    {
        if (!Directory.Exists(CachePath))
            return;
        foreach (var file in Directory.GetFiles(CachePath, "*.dat"))
        {
            try
            {
                File.Delete(file);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// What the cache knows of one local folder: the stamp (size and file time) of each file and the
    /// target of each link as they were when last synchronized. A pass over the folder asks about
    /// each entry it finds (TryGet, Contains); the entries it never asked about are the ones gone
    /// since (GetNames). Files planned for sending (Set) count as synchronized only once recorded
    /// (Record), so a failed transfer is sent again next time.
    /// </summary>
    public class FolderStamps
    {
        internal readonly Dictionary<string, FileOperationRunner.RemoteOperation> Files = new Dictionary<string, FileOperationRunner.RemoteOperation>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, string> Links = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<int, KeyValuePair<string, FileOperationRunner.RemoteOperation>> pending = new Dictionary<int, KeyValuePair<string, FileOperationRunner.RemoteOperation>>();
        readonly Dictionary<string, FileOperationRunner.RemoteOperation> asked = new Dictionary<string, FileOperationRunner.RemoteOperation>(StringComparer.OrdinalIgnoreCase);
        internal bool Modified;

        /// <summary>
        /// True when the file must be sent: the cache keeps no stamp for it, or another one.
        /// </summary>
        public bool TryGet(string name, FileOperationRunner.RemoteOperation stamp)
        {
            seen.Add(name);
            asked[name] = stamp;
            return !(Files.TryGetValue(name, out var cached) && FileOperationRunner.RemoteOperation.SameStamp(cached, stamp));
        }

        /// <summary>
        /// True when the link must be made: the cache keeps no link of that name to that target.
        /// </summary>
        public bool Contains(string name, string linkTarget)
        {
            seen.Add(name);
            return !(Links.TryGetValue(name, out var cached) && cached == linkTarget);
        }

        /// <summary>The file is sent as transfer action <paramref name="index"/>.</summary>
        public void Set(int index, string name)
        {
            asked.TryGetValue(name, out var stamp);
            pending[index] = new KeyValuePair<string, FileOperationRunner.RemoteOperation>(name, stamp);
        }

        /// <summary>Transfer action <paramref name="index"/> has sent its file: its stamp is kept.</summary>
        public void Record(int index)
        {
            if (pending.TryGetValue(index, out var entry))
            {
                pending.Remove(index);
                SetStamp(entry.Key, entry.Value);
            }
        }

        /// <summary>Keeps the stamp of a file as synchronized.</summary>
        public void SetStamp(string name, FileOperationRunner.RemoteOperation stamp)
        {
            Files[name] = stamp;
            Links.Remove(name);
            Modified = true;
        }

        /// <summary>Forgets every entry of the folder.</summary>
        public void Clear()
        {
            if (Files.Count != 0 || Links.Count != 0)
                Modified = true;
            Files.Clear();
            Links.Clear();
        }

        /// <summary>
        /// The entries the cache keeps that this pass found no longer in the folder; they are
        /// forgotten, as the caller deletes them on the other side.
        /// </summary>
        public IEnumerable<string> GetNames()
        {
            var gone = Files.Keys.Concat(Links.Keys).Where(n => !seen.Contains(n)).ToList();
            foreach (var name in gone)
            {
                Files.Remove(name);
                Links.Remove(name);
                Modified = true;
            }
            return gone;
        }
    }

    /// <summary>
    /// The cache file of one folder pair, held open without sharing for the session. It lists one
    /// entry a line: folder, name, size and file time, and the target of a link ("" for a file).
    /// </summary>
    class CacheSession : IFileSink
    {
        readonly FileStream file;
        readonly Dictionary<string, FolderStamps> folders = new Dictionary<string, FolderStamps>(StringComparer.OrdinalIgnoreCase);

        public CacheSession(FileStream file, TransferAction action)
        {
            this.file = file;
            Action = action;
            Load();
        }

        public TransferAction Action { get; }

        public FolderStamps c_2(InstallPath directory)
        {
            string key = FolderKey(directory.FullPath);
            if (!folders.TryGetValue(key, out var stamps))
                folders[key] = stamps = new FolderStamps();
            return stamps;
        }

        static string FolderKey(string path) => (path ?? "").TrimEnd('\\', '/');

        void Load()
        {
            file.Position = 0;
            var reader = new StreamReader(file, Encoding.UTF8);
            for (string line; (line = reader.ReadLine()) != null;)
            {
                var parts = line.Split('\t');
                if (parts.Length < 5 || !long.TryParse(parts[2], out long size) || !long.TryParse(parts[3], out long time))
                    continue;
                var stamps = c_2(new InstallPath(parts[0]));
                if (parts[4].Length > 0)
                    stamps.Links[parts[1]] = parts[4];
                else
                    stamps.Files[parts[1]] = new FileOperationRunner.RemoteOperation(size, time);
            }
        }

        void Save()
        {
            var text = new StringBuilder();
            foreach (var folder in folders)
            {
                foreach (var f in folder.Value.Files)
                    text.Append(folder.Key).Append('\t').Append(f.Key).Append('\t').Append(f.Value.Size).Append('\t').Append(f.Value.FileTime).Append("\t\n");
                foreach (var l in folder.Value.Links)
                    text.Append(folder.Key).Append('\t').Append(l.Key).Append("\t0\t0\t").Append(l.Value).Append('\n');
            }
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            file.SetLength(0);
            file.Write(bytes, 0, bytes.Length);
            file.Flush();
        }

        public void Dispose()
        {
            try
            {
                if (folders.Values.Any(f => f.Modified))
                    Save();
            }
            finally
            {
                file.Dispose();
            }
        }
    }
}
