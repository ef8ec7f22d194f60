using System;
using System.IO;
using VisualGDBExtensibility;
using MeldeTia.Tools;

/// <summary>
/// Uploads contents held in memory, e.g. a generated file, to RemotePath.
/// </summary>
public class FileEntry2 : QueuedUploadedFile
{
    public readonly byte[] Data;

    public FileEntry2(string remotePath, byte[] data) : base(remotePath, PathHelper.GetFileName(remotePath))
    {
        Data = data;
    }

    public override long Size => Data.Length;

    /// <summary>
    /// Copies at most bytesToCopy bytes, in pieces no larger than buf, and stops at the end of Data.
    /// </summary>
    public override void CopyTo(Stream dest, byte[] buf, long bytesToCopy, UploadRetryContext ctx, SimpleProgressHandler onProgress = null)
    {
        long total = Math.Min(bytesToCopy, Data.Length);
        long bytesCopied = 0;
        while (bytesCopied < total)
        {
            int chunk = (int)Math.Min(buf.Length, total - bytesCopied);
            dest.Write(Data, (int)bytesCopied, chunk);
            bytesCopied += chunk;
            onProgress?.Invoke(bytesCopied, bytesToCopy);
        }
    }
}
