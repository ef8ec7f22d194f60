using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Cache of the files synchronized with remote hosts. It is kept under the project's build
/// directory, so each project configuration remembers what it has already sent.
/// </summary>
public class ITransferOptionsSource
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

    class CacheSession : IFileSink
    {
        readonly FileStream file;

        public CacheSession(FileStream file, TransferAction action)
        {
            this.file = file;
            Action = action;
        }

        public TransferAction Action { get; }

        public void Dispose()
        {
            file.Dispose();
        }
    }
}
