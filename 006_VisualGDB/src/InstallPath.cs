using System.IO;

/// <summary>
/// A full local path as the sync engine keeps it. DirectoryPath is the same path seen as a
/// folder (no trailing separator), so two spellings of one folder compare equal; an unset
/// InstallPath has both null.
/// </summary>
public struct InstallPath
{
    public readonly string FullPath;

    public InstallPath(string fullPath)
    {
        FullPath = fullPath;
    }

    /// <summary>
    /// Resolves a relative path against the current directory.
    /// </summary>
    public static InstallPath FromPath(string path)
    {
        return new InstallPath(Path.GetFullPath(path));
    }

    public string DirectoryPath
    {
        get
        {
            if (FullPath == null)
                return null;
            string trimmed = FullPath.TrimEnd('\\', '/');
            // A root such as "C:\" or "/" keeps its separator.
            if (trimmed.Length == 0 || trimmed.EndsWith(":"))
                return FullPath;
            return trimmed;
        }
    }

    /// <summary>
    /// The folder under which a transfer cache keeps the file stamps of a local directory: the
    /// directory's full path, without a trailing separator (see FileAttributeSetter.SaveStampingCache).
    /// </summary>
    public static InstallPath GetStampCacheFile(string localDirectory)
    {
        return new InstallPath(Path.GetFullPath(localDirectory).TrimEnd('\\', '/'));
    }

    /// <summary>
    /// The entry of the given name inside this folder.
    /// </summary>
    public InstallPath Combine(string name)
    {
        return new InstallPath(Path.Combine(FullPath, name));
    }

    /// <summary>
    /// The folder holding this entry.
    /// </summary>
    public InstallPath GetParent()
    {
        return new InstallPath(Path.GetDirectoryName(DirectoryPath));
    }

    /// <summary>
    /// The last part of the path: the file or folder name.
    /// </summary>
    public string Name => Path.GetFileName(DirectoryPath);

    public override string ToString()
    {
        return FullPath;
    }
}
