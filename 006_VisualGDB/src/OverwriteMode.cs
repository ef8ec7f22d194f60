using System;

/// <summary>
/// Options of a file transfer or directory listing.
/// </summary>
[Flags]
public enum OverwriteMode
{
    None = 0,
    Default = None,
    /// <summary>
    /// Files are copied only when their size or time differs.
    /// </summary>
    IfChanged = 1,
    /// <summary>
    /// Destination entries with no source counterpart are deleted.
    /// </summary>
    DeleteMissingFiles = 2,
    PreserveOwner = 4,
    /// <summary>
    /// Commands of the transfer go through the configured sync hooks.
    /// </summary>
    UseSyncHooks = 8,
    /// <summary>
    /// Subdirectories on another file system than their parent are not descended into.
    /// </summary>
    SkipMountPoints = 16,
    DisableSyncAgent = 32,
    /// <summary>
    /// Only lists the directory; nothing is transferred.
    /// </summary>
    ListOnly = 64,
    FollowLinks = 128,
}
