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
}
