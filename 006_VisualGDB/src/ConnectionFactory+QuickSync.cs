using System;
using ManagedLibSSH2.QuickSync;
using ZalmeZa.Commands;

public partial class ConnectionFactory
{
    /// <summary>
    /// Shared by every target, so its options stay in effect for later synchronizations.
    /// </summary>
    public readonly QuickSyncEngine SyncEngine = new QuickSyncEngine();

    /// <summary>
    /// Lists a folder of the host the SSH connection goes to and the folders below it (those the
    /// masks let through; null lists all), through the shared synchronization engine.
    /// </summary>
    public RemoteFileSet ListDirectory(SshConnectionWorker connection, string directory, IBuildLogHost log, OverwriteMode options, PathMask[] masks)
    {
        return SyncEngine.ListRemoteFolders(connection, directory, log, options, masks);
    }

    /// <summary>
    /// The account that commands on the host run under: the local user for the local machine, the
    /// user named in the settings, or else the user of the one saved connection to that host
    /// (null when there are several or none).
    /// </summary>
    public string GetHomeDirectory(RemoteHostSettings host)
    {
        host = ResolveAlias(host, false);
        if (host == null || !host.Valid)
            return Environment.UserName;
        if (!string.IsNullOrEmpty(host.UserName))
            return host.UserName;
        var saved = ConnectionStore.GetSettingsForHost(host.HostName);
        return saved.Count == 1 ? saved[0].UserName : null;
    }
}
