/// <summary>
/// Downloads the remote file <paramref name="remotePath"/> to <paramref name="localPath"/> (the
/// file manager's download handler).
/// </summary>
public delegate void FileDownloader(string remotePath, string localPath);
