/*
 * Describes one problem found during synchronization by warning type, path and numeric error code,
 * and formats it as one readable line. Values come either from a FileSystemItem, whose Type, Value
 * and Data map onto the fields, or are passed in directly. ToString joins a fixed caption for the
 * warning type, the quoted path and, when non-zero, the error code.
 */
using ManagedLibSSH2.QuickSync;

public struct SyncWarning
{
    public ManagedLibSSH2.QuickSync.QuickSyncWarningType WarningType;
    public string Path;
    public int ErrorCode;

    /// <summary>
    /// The integer Type is cast straight to QuickSyncWarningType, so the numbering on both sides
    /// must agree; a number with no enum member still converts and later prints as its numeric
    /// text.
    /// </summary>
    public SyncWarning(FileSystemItem w)
    {
        Path = w.Value;
        ErrorCode = w.Data;
        WarningType = (ManagedLibSSH2.QuickSync.QuickSyncWarningType)w.Type;
    }

    public SyncWarning(ManagedLibSSH2.QuickSync.QuickSyncWarningType type, string path, int errorCode)
    {
        WarningType = type;
        Path = path;
        ErrorCode = errorCode;
    }

    public string ErrorCodeText
    {
        get
        {
            // Code 0 yields an empty string so ToString adds nothing; every other value, negative
            // ones included, is shown.
            if (ErrorCode == 0)
                return "";
            return string.Format(", error code {0}", ErrorCode);
        }
    }

    
    private string TypeCaption
    {
        get
        {
            // CannotReadRemoteFile and CannotReadLocalFile share one caption, so the text alone
            // does not say which side failed.
            switch (WarningType)
            {
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.UnreadableRemoteDirectory:
                    return "Unreadable remote directory";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.UnreadableSourceSymlink:
                    return "Unreadable symbolic link";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotCreateTargetDirectory:
                    return "Failed to create target directory";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotDeleteTargetFile:
                    return "Failed to delete target file";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotRemoveTargetDirectory:
                    return "Failed to remove target directory";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotExpandRecursiveDirectorySymlink:
                    return "Failed to expand directory symlink";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CreateSymlinkFailed:
                    return "Failed to create symlink";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CreateHardlinkFailed:
                    return "Failed to create hardlink";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CopyFileFailed:
                    return "Failed to copy file";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.UnreadableLocalDirectory:
                    return "Unreadable local directory";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotUpdateLocalFile:
                    return "Failed to update file";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotCreateTargetFile:
                    return "Failed to create file";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotReadRemoteFile:
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotReadLocalFile:
                    return "Failed to read file";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.StderrLine:
                    return "Stderr line received";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.UnknownRemoteAction:
                    return "Unknown remote action";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.CannotStatLocalSymlink:
                    return "Failed to resolve local symlink";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.RemoteOutputCorrupt:
                    return "Remote output is corrupt";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.RemoteCommandFailed:
                    return "Remote command failed";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.SkippingUnsupportedPath:
                    return "Skipping unsupported path";
                case ManagedLibSSH2.QuickSync.QuickSyncWarningType.UsingSlowEngine:
                    return "Using slow synchronization engine";
            }
            // Types without a caption here fall back to the enum member name.
            return WarningType.ToString();
        }
    }

    /// <summary>
    /// Example: CopyFileFailed, path "src/a.c" and code 5 give "Failed to copy file 'src/a.c',
    /// error code 5"; with code 0 the text ends at the closing quote, and a null Path prints as ''.
    /// </summary>
    public override string ToString()
    {
        return TypeCaption + " '" + Path + "'" + ErrorCodeText;
    }
}
