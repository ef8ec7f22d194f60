/*
 * Turns an alias host setting into the connection it points to, one level at a time. Non-alias
 * settings pass through unchanged. A target that is itself a different alias is returned as is,
 * for the caller to resolve again.
 */
using System;
using ZalmeZa.Commands;

public partial class ConnectionFactory
{
    public RemoteHostSettings ResolveAlias(RemoteHostSettings hostSettings, bool interactive = true)
    {
        if (hostSettings == null || hostSettings.Transport != TransportType.Alias)
            return hostSettings;

        if (hostSettings.HostName == null)
            throw new Exception("Invalid SSH alias");

        var hostInfo = Aliases.GetTarget(hostSettings.HostName);
        if (hostInfo?.Transport == TransportType.Alias)
        {
            // A self-referencing alias is refused here, since resolving it would keep returning
            // the same alias.
            if (hostInfo.HostName == hostSettings.HostName)
                throw new Exception("The '" + hostSettings.HostName + "' alias is configured to target itself. Please correct it via SSH Host Manager.");
        }

        if (hostInfo == null)
        {
            // Without interaction, an undefined alias comes back unchanged. Interactively, the
            // user may define it, after which the lookup runs again.
            if (!interactive)
                return hostSettings;

            HostHelpers.InvokeBlocking(delegate ()
            {
                //There is no handler for this alias. Ask the user about creating it.
                if (MessageDialogs.AskWarning("Cannot find a definition for the alias: " + hostSettings.HostName + ". Do you want to define it now?", new object[0]))
                {
                    using (var wnd = new VisualGDB.Common_GUI.WPF.NewConnectionAliasWindow(hostSettings.HostName, false))
                        if (wnd.ShowDialog() == true)
                        {
                            Aliases.AddAlias(wnd.AliasName, wnd.TargetConnection);
                            Aliases.Save();
                        }
                }
            });
            hostInfo = Aliases.GetTarget(hostSettings.HostName);
        }

        if (hostInfo == null)
            throw new Exception("Cannot find a definition for the alias: " + hostSettings.HostName + ". Please check your SSH Host Manager.");

        return hostInfo;
    }
}
