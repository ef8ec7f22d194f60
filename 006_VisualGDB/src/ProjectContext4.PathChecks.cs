/*
 * Decides whether a path lies in a toolchain or remote system directory, and adds directory
 * mappings taken from source transfer actions. IsToolchainPath first tries TryGetSshPath and tests
 * the remote part with IsSystemPath. Otherwise it normalizes the local path, then either resolves
 * it through the cache entry or compares it with the toolchain location. AddTransferMappings
 * writes into the shared DirectoryMapping list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDBProjectHelpers;

internal partial class ProjectContext4 : ProjectInfo2
{
    /// <summary>
    /// Only transfers to the build machine shortcut are mapped. Each entry is inserted at index 0,
    /// so later actions end up ahead of earlier ones and of existing entries. An exception skips
    /// just that action.
    /// </summary>
    private void AddTransferMappings(List<CustomActionBase> actions)
    {
        if (actions == null)
            return;

        foreach (SourceTransferAction xfer in actions.OfType<SourceTransferAction>())
        {
            if (xfer.RemoteHost == null || xfer.RemoteHost.Equals(HostShortcuts.HostSettings))
                continue;

            if (!xfer.RemoteHost.Equals(RemoteHostSettings.BuildMachineShortcut))
                continue;   //different host

            try
            {
                // Trailing separators are trimmed before expansion, so "C:\src\" becomes "C:\src";
                // the remote side trims only '/'.
                string localDir = xfer.LocalDirectory.TrimEnd('/', '\\');
                localDir = CommandTransformer.ExpandVariables(localDir);

                DirectoryMapping.Directories.Insert(0, new SourceDirMappingEntry() { LocalDir = localDir, RemoteDir = CommandTransformer.ExpandVariables(xfer.RemoteDirectory.TrimEnd('/')), Source = SourceDirMappingEntry.MappingSource.TransferCommand });
            }
            catch { }
        }
    }

    public bool IsToolchainPath(string path, BuildHelpers.CacheEntry cacheEntry)
    {
        string fn;
        if (TryGetSshPath(path, out fn))
            return IsSystemPath(fn);
        else
            try { path = Path.GetFullPath(path); }
            catch { return false; }

        if (cacheEntry != null)
        {
            string remote = cacheEntry.ResolvePath(path);
            return IsSystemPath(remote);
        }

        ManagedToolchain toolchain = Toolchain2;
        if (toolchain != null && toolchain.Location != null)
            if (path.StartsWith(toolchain.Location + "\\", StringComparison.InvariantCultureIgnoreCase))
                return true;

        return false;
    }

    protected bool IsSystemPath(string remote)
    {
        if (remote == null)
            return false;

        // Checks are case-sensitive and need the trailing slash, so "/usr" alone returns false.
        if (remote.StartsWith("/usr/"))
            return true;
        if (remote.StartsWith("/lib/"))
            return true;
        if (remote.StartsWith("/opt/"))
            return true;

        return false;
    }

    /// <summary>
    /// For example, "a/b/c/" gives "a/b", and a name with no separator gives "".
    /// </summary>
    private static string GetParentDirectory(string a)
    {
        if (a == null)
            return "";

        a = a.TrimEnd('\\', '/');
        int last = a.LastIndexOfAny(new char[] { '\\', '/' });
        if (last == -1)
            return "";

        return a.Substring(0, last).TrimEnd('\\', '/');
    }

    public static bool TryGetSshPath(string path, out string projectPath)
    {
        string Prefix = "vkrnl-ssh://";
        if (path?.StartsWith(Prefix, StringComparison.InvariantCultureIgnoreCase) == true)
        {
            // The search starts after the prefix, which skips the host; with no slash after the
            // host, the method returns false.
            int i = path.IndexOf('/', Prefix.Length);
            if (i != -1)
            {
                projectPath = path.Substring(i);
                return true;
            }
        }

        projectPath = null;
        return false;
    }
}
