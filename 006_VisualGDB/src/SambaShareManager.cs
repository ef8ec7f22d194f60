/*
 * Drives a remote Linux machine through TargetController or IBuildSettingsAccess connections to
 * set up SMB file sharing: mounting a Windows share with mount.cifs, listing and unmounting cifs
 * mounts, and on the Linux side adding a Samba share, setting a Samba password and opening the
 * firewall and SELinux for Samba. Values placed in command lines are escaped with QuoteForShell
 * and wrapped in single quotes, and failed commands surface as exceptions carrying their return
 * code. MountShare picks a background or interactive runner and hands it to ExecuteMount, which
 * creates the mount point, then mounts with default options and retries with SMB 2.0. The firewall
 * and SELinux helpers ask the user through the connection's GUI dispatcher before changing
 * anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Net.Sockets;
using VisualGDBExtensibility;
using System.Windows.Forms;
using VisualGDB.WPF.LinuxKernel;

internal class SambaShareManager
{
    /// <summary>
    /// Used both to run the mount and to name it in the error message, so the two stay in step.
    /// </summary>
    public const string MountCommand = "mount.cifs";

    /// <summary>
    /// Makes a value safe inside a single-quoted shell word by turning each quote into close-quote,
    /// escaped quote, reopen-quote, e.g. O'Neil becomes O'\''Neil; callers must supply the
    /// surrounding quotes themselves.
    /// </summary>
    static string QuoteForShell(string value)
    {
        if (value == null)
            return null;
        return value.Replace("'", "'\\''");
    }

    /// <summary>
    /// With an output handler the mount runs through a BackgroundRunner that wraps it; without one
    /// it runs in an interactive action window with a single stage, and the lambda's 0 is its
    /// result.
    /// </summary>
    public static void MountShare(TargetController connection, string strRemoteHost, string strRemoteFolder, string strRemoteMountPoint, string strWindowsUsername, string strWindowsPassword, OutputLineHandler2 node = null)
    {
        if (node != null)
            ExecuteMount(new BackgroundRunner(connection, node, default(ProgressOptions), false), strRemoteHost, strRemoteFolder, strRemoteMountPoint, strWindowsUsername, strWindowsPassword);
        else
            InteractiveLinuxActionWindow.RunActionInteractively(connection, (actionConnection) =>
                {
                    ExecuteMount(actionConnection, strRemoteHost, strRemoteFolder, strRemoteMountPoint, strWindowsUsername, strWindowsPassword);
                    return 0;
                }, "Mounting a Samba share", new InteractiveLinuxActionWindow.Stage("Mounting share", null));
    }

    public static void ExecuteMount(IBuildSettingsAccess connection, string remoteSambaHost, string remoteFolder, string remoteMountPoint, string windowsUsername, string windowsPassword)
    {
        // mount.cifs needs an existing mount point, so the directory is created first; -p keeps
        // this from failing when it already exists.
        var mkdirResult = connection.CreateTask("mkdir", String.Format("-p '{0}'", QuoteForShell(remoteMountPoint)), null, true, true, null);
        if (mkdirResult.ReturnCode != 0)
            throw new Exception(String.Format("Cannot mkdir {0}: command failed with code {1}", remoteMountPoint, mkdirResult.ReturnCode));

        string strParameters = BuildMountArguments(remoteSambaHost, remoteFolder, remoteMountPoint, windowsUsername, windowsPassword, false);
        CommandResult2 result = connection.CreateTask(MountCommand, strParameters, null, true, true, null);
        // A non-zero code from the default-protocol attempt triggers one retry with vers=2.0
        // appended; only the retry's code decides success.
        if (result.ReturnCode != 0) {
            strParameters = BuildMountArguments(remoteSambaHost, remoteFolder, remoteMountPoint, windowsUsername, windowsPassword, true);
            result = connection.CreateTask(MountCommand, strParameters, null, true, true, null);
        }
        if (result.ReturnCode != 0)
        {
            // The message rebuilds the arguments with the password replaced by asterisks so the
            // secret never reaches the exception text.
            string strError = String.Format("Cannot execute {0} {1}: command failed with code {2}", MountCommand, BuildMountArguments(remoteSambaHost, remoteFolder, remoteMountPoint, windowsUsername, "****", false), result.ReturnCode);
            // A code of -1 gets an extra hint about Windows Firewall blocking folder sharing.
            if (result.ReturnCode == -1)
                strError += "\nPlease ensure that Windows Firewall allows folder sharing.";
            throw new Exception(strError);
        }
    }

    /// <summary>
    /// Builds the mount.cifs argument string, e.g. host PC, folder src, mount point /mnt/src, user
    /// bob, password x, legacy on gives '//PC/src' '/mnt/src' -o
    /// user='bob',pass='x',noperm,vers=2.0.
    /// </summary>
    internal static string BuildMountArguments(string windowsHost, string windowsFolderName, string remoteMountPoint, string windowsUsername, string windowsPassword, bool forceLegacySMB = false)
    {
        // An empty host falls back to the name of the machine this code runs on.
        if (string.IsNullOrEmpty(windowsHost))
            windowsHost = Environment.MachineName;

        // Returns null when the folder, mount point or user name is missing; the host is the only
        // value with a default.
        if (String.IsNullOrEmpty(windowsFolderName) || string.IsNullOrEmpty(remoteMountPoint) || string.IsNullOrEmpty(windowsUsername))
            return null;

        string strProtocolSwitch = "";
        // The switch is appended after the whole string, so it extends the -o option list that
        // ends with noperm.
        if (forceLegacySMB)
            strProtocolSwitch = ",vers=2.0";

        return String.Format("'//{0}/{1}' '{2}' -o user='{3}',pass='{4}',noperm", QuoteForShell(windowsHost), QuoteForShell(windowsFolderName), QuoteForShell(remoteMountPoint), QuoteForShell(windowsUsername), QuoteForShell(windowsPassword)) + strProtocolSwitch;
    }

    internal static void Unmount(TargetController connection, string strMountPoint)
    {
        StringBuilder sbOutput = new StringBuilder();
        CommandFlags flags = CommandFlags.None;
        // A connection whose settings key is not root runs umount through sudo with terminal
        // emulation.
        if (connection.SettingsKey != "root") flags |= CommandFlags.EnableTerminalEmulation | CommandFlags.UseSUDO;
        int returnCode = connection.ExecuteWithOutput("umount", String.Format("'{0}'", QuoteForShell(strMountPoint)), sbOutput, null, null, 10000, flags);
        // Captured command output is included in the exception so the cause of the failure is
        // visible.
        if (returnCode != 0)
            throw new Exception(String.Format("Cannot unmount {0}: command failed with code {1}:\n{2}", strMountPoint, returnCode, sbOutput));
    }

    /// <summary>
    /// A null host or share name means no filtering on that field; non-null filters must match
    /// exactly, case included.
    /// </summary>
    public static List<SharedFolderManager.MountInfo> ListMounts(TargetController connection, string strWindowsName = null, string strShareName = null)
    {
        List<SharedFolderManager.MountInfo> result = new List<SharedFolderManager.MountInfo>();

        List<string> lMounts = connection.ExecuteLines("mount", "", null, null, -1, true);
        // A null result from running mount yields an empty list rather than an error.
        if (lMounts == null)
            return result;

        // Matches lines such as //PC/src on /mnt/src type cifs (rw,...), giving host PC, share src
        // and mount point /mnt/src; the greedy group keeps mount points that contain spaces whole,
        // and non-cifs lines are skipped.
        Regex re = new Regex(@"^//([^/]+)/([^/]+) on (/.*) type cifs");

        foreach (string str in lMounts)
        {
            Match m = re.Match(str);
            if (!m.Success)
                continue;
            var mount = new SharedFolderManager.MountInfo { HostName = m.Groups[1].ToString(), ShareName = m.Groups[2].ToString(), MountPoint = m.Groups[3].ToString() };
            if (strWindowsName != null && strWindowsName != mount.HostName)
                continue;
            if (strShareName != null && strShareName != mount.ShareName)
                continue;
            result.Add(mount);
        }
        return result;
    }

    internal static void SetSambaPassword(IBuildSettingsAccess connection, TargetController rootConnection, string username, string password)
    {
        // smbpasswd is looked up with which and, when absent, installed with yum; only a failed
        // install stops the method.
        if (connection.CreateTask("which", "smbpasswd", null, false, false, null).ReturnCode != 0)
            if (connection.CreateTask("yum", "install -y samba-client", null, true, true, null).ReturnCode != 0)
                throw new Exception("Smbpasswd is missing and cannot be installed");

        CommandFlags flags = CommandFlags.None;
        if (rootConnection.SettingsKey != "root") flags |= CommandFlags.EnableTerminalEmulation | CommandFlags.UseSUDO;

        using (var process = rootConnection.OpenCommandSession("smbpasswd", "-L -s '" + QuoteForShell(username) + "'", null, null, flags))
        {
            if (process == null)
                throw new Exception("Cannot launch smbpasswd");

            // The password is written twice because smbpasswd with -s reads the new password and
            // its confirmation from standard input.
            process.Append(password);
            process.Append(password);

            if (!process.TryWrite(3000))
                throw new Exception("Failed to change SMB password with smbpasswd");

            // When Count is zero after the first session the method returns at once; otherwise the
            // second session with -a, which adds the user to Samba, is tried.
            if (process.Count == 0)
                return;
        }

        using (var process = rootConnection.OpenCommandSession("smbpasswd", "-L -s -a '" + QuoteForShell(username) + "'", null, null, flags))
        {
            if (process == null)
                throw new Exception("Cannot launch smbpasswd");

            process.Append(password);
            process.Append(password);

            if (!process.TryWrite(3000))
                throw new Exception("Failed to change SMB password with smbpasswd");

            if (process.Count == 0)
                return;

            // Reached only when both sessions leave Count non-zero.
            throw new Exception(String.Format("Cannot change SMB password for {0}: command failed with code {1}:\n{2}", username, process.Count, process.FilePath));
        }
    }

    internal static void CreateShare(IBuildSettingsAccess connection, string folder, string shareName, bool makeWritable, string userRegisteredOnThisMachine, string sharingTempPath)
    {
        // Spaces, brackets, pipes and slashes are rejected because the name becomes a bracketed
        // section header in smb.conf.
        if (shareName.IndexOfAny(new char[] { ' ', '[', ']', '|', '/' }) != -1)
            throw new Exception("Share name should not contain spaces or special characters");

        // An empty or unreadable smb.conf is taken as Samba not being installed.
        string strSambaConfig = connection.ReadSetting("/etc/samba/smb.conf");

        if (String.IsNullOrEmpty(strSambaConfig))
            throw new Exception("Cannot read /etc/samba/smb.conf. Please install samba on the remote machine.");

        var mkdirResult = connection.CreateTask("mkdir", String.Format("-p '{0}'", QuoteForShell(folder)), null, true, true, null);
        if (mkdirResult.ReturnCode != 0)
            throw new Exception(String.Format("Cannot mkdir {0}: command failed with code {1}", folder, mkdirResult.ReturnCode));

        if (userRegisteredOnThisMachine != null)
        {
            CommandResult2 chownResult = connection.CreateTask("chown", String.Format("'{0}' '{1}'", QuoteForShell(userRegisteredOnThisMachine), QuoteForShell(folder)), null, true, true, null);
            if (chownResult.ReturnCode != 0)
                throw new Exception(String.Format("Cannot chown {0}: command failed with code {1}", folder, chownResult.ReturnCode));
        }

        // A writable share gets mode 777 and, in the entry below, guest ok = yes; otherwise guest
        // access is off.
        if (makeWritable)
        {
            var chmodResult = connection.CreateTask("chmod", String.Format("777 '{0}'", QuoteForShell(folder)), null, true, true, null);
            if (chmodResult.ReturnCode != 0)
                throw new Exception(String.Format("Cannot chmod {0}: command failed with code {1}", folder, chmodResult.ReturnCode));
        }

        string strConfigEntry = String.Format("\n[{0}]\n" +
                                      "    path = {1}\n" +
                                      "    read only = no\n" +
                                      "    guest ok = {2}\n" +
                                      "    comment = Created by VisualGDB\n\n", shareName, folder, makeWritable ? "yes" : "no");

        // The entry goes to a temporary file named with the local process id and is then appended
        // to smb.conf with cat.
        string strTempFile = sharingTempPath + "/VisualGDB_NewShare-" + Process.GetCurrentProcess().Id + ".txt";
        connection.WriteSetting(strTempFile, strConfigEntry);

        var cmdResult = connection.CreateTask("cat", String.Format("'{0}' >> /etc/samba/smb.conf", QuoteForShell(strTempFile)), null, true, true, null);
        // The temporary file is removed before the append's result is checked, so it is deleted
        // even when the append failed.
        connection.CreateTask("rm", String.Format("'{0}'", QuoteForShell(strTempFile)), null, false, false, null);
        
        if (cmdResult.ReturnCode != 0)
            throw new Exception(String.Format("Cannot update /etc/samba/smb.conf: command failed with code {0}", cmdResult.ReturnCode));
        
        // Four restart commands are tried in turn, each only if the previous one returned
        // non-zero; the exception comes only after all four fail.
        cmdResult = connection.CreateTask("service", "smbd restart", null, true, true, null);

        if (cmdResult.ReturnCode != 0)
            cmdResult = connection.CreateTask("service", "smb restart", null, true, true, null);

        if (cmdResult.ReturnCode != 0)
            cmdResult = connection.CreateTask("/etc/init.d/smbd", "restart", null, true, true, null);

        if (cmdResult.ReturnCode != 0)
            cmdResult = connection.CreateTask("/etc/init.d/smb", "restart", null, true, true, null);
        
        if (cmdResult.ReturnCode != 0)
            throw new Exception(String.Format("Failed to restart smbd. Please restart it yourself."));
    }

    internal static void EnsureHostReachable(IBuildSettingsAccess connection, string remoteHost)
    {
        bool configureFirewall = false;
        try
        {
            TcpClient client = new TcpClient();
            // Probes TCP port 139 and waits one second for the connection before asking the user.
            IAsyncResult result = client.BeginConnect(remoteHost, 139, null, null);
            if (!result.AsyncWaitHandle.WaitOne(1000, false))
            {
                // The dialog is shown through the connection's GUI dispatcher; No falls through to
                // EndConnect, which keeps waiting until the connection completes or throws.
                switch (((IGuiDispatcher)connection).InvokeGUIAction<DialogResult>(() =>
                    {
                        return MessageBox.Show(String.Format("Timed out while trying to connect to {0}. Do you want to try configuring remote firewall to enable incoming SMB connections? Select 'No' to continue waiting.", remoteHost), "VisualKernel", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error);
                    }))
                {
                    case DialogResult.No:
                        break;
                    case DialogResult.Yes:
                        // Yes is signalled by throwing a DialogException, which the catch below
                        // turns into a firewall change.
                        throw new DialogException(DialogResult.Yes, new TimeoutException());
                    case DialogResult.Cancel:
                        throw new OperationCanceledException();
                }
            }
            client.EndConnect(result);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (DialogException)
        {
            configureFirewall = true;
        }
        catch (Exception e)
        {
            if (!((IGuiDispatcher)connection).InvokeGUIAction<bool>(() =>
            {
                return MessageDialogs.AskError("Cannot connect to {0}: {1}. Do you want to try configuring remote firewall to enable incoming SMB connections?", remoteHost, e.Message);
            }))
                throw new OperationCanceledException();
            configureFirewall = true;
        }

        if (configureFirewall)
        {
            // The rule is added permanently and the firewall then reloaded so the permanent rule
            // also applies to the running firewall.
            if (connection.CreateTask("firewall-cmd", "--permanent --add-service=samba", null, true, true, null).ReturnCode != 0)
                throw new Exception("Failed to configure remote firewall");
            if (connection.CreateTask("firewall-cmd", "--reload", null, true, true, null).ReturnCode != 0)
                throw new Exception("Failed to reload firewall configuration");
        }
    }

    internal static void EnsureSelinuxSambaAccess(IBuildSettingsAccess connection)
    {
        var result = connection.CreateTask("getsebool", "samba_export_all_rw", null, false, false, null);
        // A failing getsebool, for example where SELinux tools are absent, skips the check
        // entirely; only output lacking --> on prompts the user.
        if (result.ReturnCode == 0 && !result.OutputText.Contains("--> on"))
        {
            // Declining the prompt leaves SELinux untouched; accepting runs setsebool with -P so
            // the setting persists across reboots.
            if (((IGuiDispatcher)connection).InvokeGUIAction<bool>(() => MessageDialogs.AskWarning("The current SELinux settings do not allow write access to the samba service. You may encounter problems writing files on the remote machine. Do you want to give write access to the Samba service on the SELinux level?")))
                if (connection.CreateTask("setsebool", "-P samba_export_all_rw=1", null, true, true, null).ReturnCode != 0)
                    throw new Exception("Failed to update SELinux configuration");
        }
    }
};
