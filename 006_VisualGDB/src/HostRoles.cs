using System;
using System.Collections.Generic;
using Microsoft.Win32;
using ZalmeZa.Commands;

/// <summary>
/// The Linux subsystem distributions installed for the current user, as Windows registers them
/// under the Lxss key (one subkey a distribution, with its name and base folder).
/// </summary>
public class HostRoles
{
    const string LxssKey = @"Software\Microsoft\Windows\CurrentVersion\Lxss";
    ISourceMapper[] m_Distributions;

    /// <summary>
    /// Returns the installed distributions, read from the registry on the first call or when
    /// reload is set. An empty array means none are installed.
    /// </summary>
    public ISourceMapper[] i(bool reload)
    {
        if (m_Distributions != null && !reload)
            return m_Distributions;

        var result = new List<ISourceMapper>();
        using (var key = Registry.CurrentUser.OpenSubKey(LxssKey))
        {
            foreach (var id in key?.GetSubKeyNames() ?? new string[0])
                using (var sub = key.OpenSubKey(id))
                {
                    if (sub?.GetValue("DistributionName") is string name && !string.IsNullOrEmpty(name))
                        result.Add(new ISourceMapper(name, sub.GetValue("BasePath") as string));
                }
        }
        return m_Distributions = result.ToArray();
    }

    /// <summary>
    /// The distribution Windows starts by default (the subkey named by the DefaultDistribution
    /// value of the Lxss key), else the first installed one; null when none is installed.
    /// </summary>
    public ISourceMapper GetDefaultSourceMapper()
    {
        var all = i(false);
        string defaultName = null;
        using (var key = Registry.CurrentUser.OpenSubKey(LxssKey))
            if (key?.GetValue("DefaultDistribution") is string id)
                using (var sub = key.OpenSubKey(id))
                    defaultName = sub?.GetValue("DistributionName") as string;
        foreach (var d in all)
            if (d.Name == defaultName)
                return d;
        return all.Length > 0 ? all[0] : null;
    }

    /// <summary>What GetHostSettings does when the host is no known distribution.</summary>
    public enum SourceSettings
    {
        /// <summary>Null for a host of another transport; an unknown distribution throws.</summary>
        Default,
        DefaultSettings = Default,
        /// <summary>Null for a host of another transport or an unknown distribution.</summary>
        Allow,
        /// <summary>Anything but a known distribution throws.</summary>
        Block,
    }

    /// <summary>
    /// The distribution that a Linux subsystem host names (HostName; an empty name means the
    /// default distribution).
    /// </summary>
    public ISourceMapper GetHostSettings(RemoteHostSettings host, SourceSettings mode)
    {
        if (host == null || host.Transport != TransportType.LinuxSubsystem)
        {
            if (mode == SourceSettings.Block)
                throw new Exception("Not a Linux subsystem host: " + host);
            return null;
        }

        ISourceMapper result = null;
        if (string.IsNullOrEmpty(host.HostName))
            result = GetDefaultSourceMapper();
        else
            foreach (var d in i(false))
                if (StringComparer.InvariantCultureIgnoreCase.Equals(d.Name, host.HostName))
                    result = d;

        if (result == null && mode != SourceSettings.Allow)
            throw new Exception("Unknown Linux subsystem distribution: " + host.HostName);
        return result;
    }
}
