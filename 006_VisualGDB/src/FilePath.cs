/*
 * Pairs a normalized internal path, always using forward slashes, with the display path that the
 * IDE opens. The display path decides whether the location is local or remote. Comparison,
 * combining and parent lookup all work on the normalized Path, and case sensitivity is fixed when
 * the value is built. A default value has a null Path and reports IsValid as false.
 */
using System;
using System.IO;
using MeldeTia.Tools;

public struct FilePath
{
    public static readonly FilePath Invalid = new FilePath("(Invalid path)", "(Invalid path)", false);

    public readonly string Path;
    public readonly string DisplayPath;

    /// <summary>The path the IDE opens the file at (DisplayPath).</summary>
    public string FullPath => DisplayPath;
    readonly bool caseSensitive;
    public readonly PathKind Kind;

    public FilePath(string path, string displayPath, bool caseSensitive)
    {
        // Backslashes are turned into forward slashes before normalizing, so C:\src\a.c and
        // C:/src/a.c store the same Path. A null path throws here.
        this.Path = PathHelper.NormalizeUnixPath(path.Replace('\\', '/'));
        this.DisplayPath = displayPath;
        this.caseSensitive = caseSensitive;
        this.Kind = PathKind.Default;
        // Kind stays Default for a null display path. A display path containing :// counts as
        // remote, and any other display path counts as local.
        if (displayPath != null)
        {
            if (displayPath.Contains("://"))
                this.Kind = PathKind.Remote;
            else
                this.Kind = PathKind.Local;
        }
    }

    public string GetFileName()
    {
        if (this.Path == null)
            return "";
        // Trailing separators are trimmed first, so /a/b/ gives b instead of an empty name.
        return System.IO.Path.GetFileName(this.Path.TrimEnd('/', '\\'));
    }

    /// <summary>
    /// This constructor skips normalization and assumes case-sensitive comparison, so Path keeps
    /// any backslashes exactly as given.
    /// </summary>
    public FilePath(string path)
    {
        this.Path = this.DisplayPath = path;
        this.Kind = PathKind.Default;
        this.caseSensitive = true;
    }

    public string FileName => System.IO.Path.GetFileName(this.Path);

    public override string ToString()
    {
        return this.Path;
    }

    public bool IsSamePath(string path)
    {
        if(path == null || this.Path == null)
            return path == this.Path;

        // The other path passes through the normalizing constructor, so slash direction does not
        // affect the result. Case matters only when this value is case-sensitive.
        var other = new FilePath(path, path, this.caseSensitive);
        var comparer = this.caseSensitive ? StringComparer.InvariantCulture : StringComparer.InvariantCultureIgnoreCase;
        if (comparer.Compare(this.Path, other.Path) == 0)
            return true;
        return false;
    }

    public SourcedPath ToLocation() 
    {
        return new SourcedPath(this.DisplayPath, this.Kind);
    }

    public static FilePath FromRaw(string path) 
    { 
        return new FilePath(path, path, false); 
    }

    public FilePath Combine(string name) 
    {
        // Path always gets a forward slash, while DisplayPath uses a backslash for local paths.
        // Combining C:\src with a.c gives a display path of C:\src\a.c.
        var separator = this.Kind == PathKind.Local ? "\\" : "/";
        return new FilePath(this.Path + "/" + name, this.DisplayPath + separator + name, this.caseSensitive); 
    }

    public bool IsParentOf(FilePath other) 
    {
        if (!this.IsValid || !other.IsValid)
            return false;
        if (other.Kind != this.Kind)
            return false;
        if (!this.Path.StartsWith(other.Path, this.caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase))
            return false;

        if (this.Path.Length == other.Path.Length)
            return true;

        var ch = this.Path[other.Path.Length];
        if (ch == '\\' || ch == '/')
            return true;

        return false;
    }

    public FilePath GetParent() 
    {
        var pathIndex = this.Path.LastIndexOfAny(new char[] { '\\', '/' });
        var displayIndex = this.DisplayPath.LastIndexOfAny(new char[] { '\\', '/' });
        // If either path has no separator, a default value is returned, with a null Path and
        // IsValid false.
        if (pathIndex == -1 || displayIndex == -1)
            return new FilePath();

        return new FilePath(this.Path.Substring(0, pathIndex), this.DisplayPath.Substring(0, displayIndex), this.caseSensitive);
    }

    public bool IsValid => this.Path != null;
}
