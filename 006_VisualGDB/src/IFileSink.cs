using System;

/// <summary>
/// One synchronization's use of the local sync cache. Disposing it ends the session and lets the
/// next synchronization of the same folders open the cache again.
/// </summary>
public interface IFileSink : IDisposable
{
    /// <summary>
    /// What the synchronization sends beyond the files that the cache shows as changed.
    /// </summary>
    ITransferOptionsSource.TransferAction Action { get; }

    /// <summary>
    /// The stamps the cache keeps for the files and links of one local folder (made empty when it
    /// keeps none yet); changes are written back when the session ends.
    /// </summary>
    ITransferOptionsSource.FolderStamps c_2(InstallPath directory);
}
