using System;
using System.Diagnostics;
using VisualTTY;
using VisualTTY.Backend;
using ZalmeZa.Commands;

public partial class ConnectionFactory
{
    /// <summary>The look of the connection dialog when an existing connection is edited.</summary>
    public static NewConnectionController.WindowCustomization EditConnectionMode => EditConnectionCustomization;

    /// <summary>The look of the connection dialog when a new connection is created.</summary>
    public static NewConnectionController.WindowCustomization NewConnectionMode => NewHostSettingsCustomization;

    /// <summary>Shows the connection dialog in the given mode (see ShowNewConnectionDialog).</summary>
    public static ConnectionEditResult ShowConnectionEditor(NewConnectionController.WindowCustomization mode, SSHConnectionSettings originalSettings, string userName, string hostName)
    {
        return ShowNewConnectionDialog(mode, originalSettings, userName, hostName);
    }

    /// <summary>Stores the host-wide settings of the connection's host and saves them.</summary>
    public void SetPerHostSettings(SSHConnectionSettings connection, HostWideSettingsStore.HostSettings? settings)
    {
        if (connection == null || settings == null)
            return;
        HostDirectoryResolver.SetSettings(connection.HostName, settings.Value);
        HostDirectoryResolver.Save();
    }

    /// <summary>Opens a connection to the host (see OpenTarget).</summary>
    public TargetController Connect(RemoteHostSettings host, AccessFlags8 behavior, ISSHTargetConnectionManagerDelegate connectionHandler)
    {
        return OpenTarget(host, behavior, connectionHandler);
    }

    /// <summary>
    /// Opens a text file (a connection's settings file) in the editor the system has for it, or
    /// in Notepad when it has none.
    /// </summary>
    public static void OpenFileInEditor(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(path) { Verb = "edit", UseShellExecute = true });
        }
        catch (Exception)
        {
            Process.Start("notepad.exe", "\"" + path + "\"");
        }
    }
}
