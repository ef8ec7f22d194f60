/*
 * Supplies upload data from a local file for a queued upload whose name is the last segment of its
 * remote path. CopyTo opens the file read-only while letting others read it, retries through the
 * UploadRetryContext on sharing violations, and streams up to the requested byte count into the
 * destination. Size opens the file anew on every read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using VisualGDBExtensibility;
using MeldeTia.Tools;

public class LocalUploadFile : QueuedUploadedFile
{
    public readonly string localPath;
    /// <summary>
    /// True only for the sharing-violation HRESULT, meaning another process holds the file open in
    /// a conflicting mode.
    /// </summary>
    static bool IsInterruptedException(IOException e)
    {
        const int SharingViolation = unchecked((int)0x80070020);
        var hrEx = Marshal.GetHRForException(e);
        if (hrEx == SharingViolation)
            return true;
        return false;
    }

    /// <summary>
    /// Retries only when a context is given, the error is a sharing violation and the context
    /// agrees; any other failure propagates to the caller.
    /// </summary>
    static FileStream OpenFile(string p, UploadRetryContext c)
    {
        while (true)
        {
            try
            {
                return File.Open(p,FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (IOException e) when (c != null && IsInterruptedException(e) && c.ShouldRetry(p))
            {
                c.WaitSingleIteration();
            }
        }
    }

    /// <summary>
    /// Copies in buffer-sized chunks and stops early without error if the file is shorter than
    /// bytesToCopy. Example: a 64 KiB buffer and 100,000 bytes give reads of 65,536 and 34,464,
    /// with progress reported after each.
    /// </summary>
    public override void CopyTo(Stream dest, byte[] buf, long bytesToCopy, UploadRetryContext ctx, SimpleProgressHandler onProgress = null)
    {
        using (FileStream srcStream = OpenFile(localPath, ctx))
        {
            long bytesCopied = 0;
            while (bytesCopied < bytesToCopy)
            {
                long bytesToRequest = Math.Min(buf.Length, bytesToCopy - bytesCopied);
                int  r              = srcStream.Read(buf, 0, (int) bytesToRequest);
                if (r <= 0)
                    break;
                dest.Write(buf, 0, r);
                bytesCopied += r;

                onProgress?.Invoke(bytesCopied, bytesToCopy);
            }
        }
    }

    public LocalUploadFile(string remotePath, string localPath) : base(remotePath, PathHelper.GetFileName(remotePath))
    {
        this.localPath = localPath;
    }

    public override long Size
    {
        get
        {
            using (var fs = System.IO.File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return fs.Length;
            }
        }
    }
    
    public override string UserFriendlyName => localPath;
}
