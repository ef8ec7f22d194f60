using System;
using System.IO;

/// <summary>
/// Maps paths between Windows and one installed Linux subsystem distribution: Windows drives are
/// seen under /mnt/&lt;letter&gt; in the distribution, and the distribution's own files under
/// \\wsl$\&lt;name&gt; on Windows.
/// </summary>
public class ISourceMapper
{
    public readonly string Name;
    public readonly string BasePath;

    public ISourceMapper(string name, string basePath)
    {
        Name = name;
        BasePath = basePath;
    }

    string ShareRoot => @"\\wsl$\" + Name;

    /// <summary>
    /// C:\dir\file becomes /mnt/c/dir/file. Returns null for a path without a drive letter.
    /// </summary>
    public static string WindowsPathToLinuxPath(string path)
    {
        if (path == null || path.Length < 2 || path[1] != ':' || !char.IsLetter(path[0]))
            return null;
        return "/mnt/" + char.ToLower(path[0]) + path.Substring(2).Replace('\\', '/').TrimEnd('/');
    }

    /// <summary>
    /// Linux path to the Windows path that shows the same file; null for a relative path.
    /// </summary>
    public string WSLPathToWindows(string linuxPath)
    {
        if (linuxPath == null || !linuxPath.StartsWith("/"))
            return null;
        var parts = linuxPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2 && parts[0] == "mnt" && parts[1].Length == 1 && char.IsLetter(parts[1][0]))
            return char.ToUpper(parts[1][0]) + @":\" + string.Join(@"\", parts, 2, parts.Length - 2);
        return ShareRoot + @"\" + string.Join(@"\", parts);
    }

    /// <summary>
    /// Windows path to the path the distribution sees; null when neither a drive path nor one
    /// inside this distribution's share.
    /// </summary>
    public string WindowsPathToWSL(string windowsPath)
    {
        if (windowsPath == null)
            return null;
        if (windowsPath.StartsWith(ShareRoot, StringComparison.InvariantCultureIgnoreCase))
        {
            string rest = windowsPath.Substring(ShareRoot.Length).Replace('\\', '/');
            if (rest == "" || rest.StartsWith("/"))
                return rest == "" ? "/" : rest;
            return null;
        }
        return WindowsPathToLinuxPath(windowsPath);
    }

    /// <summary>The Windows path that shows a file of the distribution (see WSLPathToWindows); such files need no local cache.</summary>
    public string GetCachedPath(string linuxPath) => WSLPathToWindows(linuxPath);

    /// <summary>The Windows path that shows a file of the distribution (see WSLPathToWindows).</summary>
    public string GetLocalPath(string linuxPath) => WSLPathToWindows(linuxPath);

    /// <summary>The path the distribution sees for a stored Windows path; null when it sees none (see WindowsPathToWSL).</summary>
    public string GetLocalIdForPath(string windowsPath) => WindowsPathToWSL(windowsPath);

    /// <summary>
    /// The host settings that name this distribution as a Linux subsystem target.
    /// </summary>
    public ZalmeZa.Commands.RemoteHostSettings ToHostSettings() => new ZalmeZa.Commands.RemoteHostSettings { Transport = ZalmeZa.Commands.TransportType.LinuxSubsystem, HostName = Name };

    public override string ToString() => Name;
}
