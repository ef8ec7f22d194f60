/*
 * Connection details for a host: a worker, whether SSH is used, SSH and host-wide settings, a host
 * lookup by name, a command runner returning a channel, and validation.
 */
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualTTY;

internal interface IHostConnectionInfo {
    SshConnectionWorker HostName { get; }
    bool UseSsh { get; }
    SSHConnectionSettings SshSettings { get; }
    HostWideSettingsStore.HostSettings HostSettings { get; }
    IDescribable GetHost(string name);
    ISshChannel RunCommand(string command, string arguments, string directory, ExpandedEnvironment environment, CommandFlags flags);
    bool Validate();
}
