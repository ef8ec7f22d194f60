/// <summary>
/// Kinds of the records in the remote file listing that the sync helper on the target writes, one
/// byte each (see RemoteFileSet.RemoteFileSetReader for what follows each kind).
/// </summary>
public enum StatusCode2 : byte
{
    /// <summary>Start of the listing: id of the root folder.</summary>
    Starting,
    /// <summary>Body of a folder follows: folder id.</summary>
    Ready,
    /// <summary>A folder could not be read: folder id, error code.</summary>
    Running,
    /// <summary>A queued folder link points to a folder listed elsewhere: link id, folder id.</summary>
    Queued,
    /// <summary>A queued folder link is listed as a folder of its own: link id, new folder id.</summary>
    Joining,
    /// <summary>A queued link points to a listed file: link id, file id.</summary>
    Failed,
    /// <summary>A queued link is listed as a file; a file record follows: link id, file id.</summary>
    Pending,
    /// <summary>End of the listing.</summary>
    Leaving,
    /// <summary>One number, which the reader skips.</summary>
    Paused,
    /// <summary>A file: size, time, id, name.</summary>
    Stopping,
    /// <summary>A folder link whose target is listed later: link id, name.</summary>
    Offline,
    /// <summary>A link to a folder already listed: folder id, name.</summary>
    Retrying,
    /// <summary>A subfolder: new folder id, name.</summary>
    Stopped,
    /// <summary>A link that cannot be read: error code, name.</summary>
    Connected,
    /// <summary>A link to a folder outside the listing: name, target.</summary>
    Error,
    /// <summary>A link to a file outside the listing: name, target.</summary>
    Syncing,
    /// <summary>End of a folder body.</summary>
    Killed,
}
