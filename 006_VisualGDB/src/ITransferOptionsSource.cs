using System;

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
}
