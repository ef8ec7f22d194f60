/// <summary>
/// Counts of what one synchronization did. Results of several folders are added up with Append.
/// </summary>
public struct SourceLocation
{
    /// <summary>
    /// Files sent to the destination and their size in bytes.
    /// </summary>
    public int FilesDownloaded;
    public long BytesDownloaded;
    /// <summary>
    /// Files that were already up to date at the destination.
    /// </summary>
    public int FilesSkipped;
    public long BytesSkipped;
    public int FilesDeleted;
    public int Directories;
    public int Symlinks;
    /// <summary>
    /// Files that could not be sent or updated (each also gave a warning).
    /// </summary>
    public int FailedFiles;

    /// <summary>
    /// The size of all files of the synchronized folder: those sent and those already up to date.
    /// </summary>
    public long TotalBytes => BytesDownloaded + BytesSkipped;

    public static SourceLocation Append(SourceLocation first, SourceLocation second)
    {
        return new SourceLocation
        {
            FilesDownloaded = first.FilesDownloaded + second.FilesDownloaded,
            BytesDownloaded = first.BytesDownloaded + second.BytesDownloaded,
            FilesSkipped = first.FilesSkipped + second.FilesSkipped,
            BytesSkipped = first.BytesSkipped + second.BytesSkipped,
            FilesDeleted = first.FilesDeleted + second.FilesDeleted,
            Directories = first.Directories + second.Directories,
            Symlinks = first.Symlinks + second.Symlinks,
            FailedFiles = first.FailedFiles + second.FailedFiles,
        };
    }

    /// <summary>The counts of both synchronizations added up (see Append).</summary>
    public static SourceLocation Combine(SourceLocation first, SourceLocation second) => Append(first, second);

    /// <summary>
    /// Short text for a message box, e.g. "3 files transferred (1.2 KB), 10 up to date."
    /// </summary>
    public string Summarize()
    {
        string text = string.Format("{0} files transferred ({1}), {2} up to date", FilesDownloaded, FormatSize(BytesDownloaded), FilesSkipped);
        if (FilesDeleted > 0)
            text += string.Format(", {0} deleted", FilesDeleted);
        return text + ".";
    }

    static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return bytes + " bytes";
        if (bytes < 1024 * 1024)
            return string.Format("{0:f1} KB", bytes / 1024.0);
        return string.Format("{0:f1} MB", bytes / (1024.0 * 1024));
    }

    public override string ToString()
    {
        return string.Format("Transferred {0} files ({1} bytes), skipped {2} files ({3} bytes), deleted {4} files; {5} directories, {6} symlinks.",
            FilesDownloaded, BytesDownloaded, FilesSkipped, BytesSkipped, FilesDeleted, Directories, Symlinks);
    }
}
