/*
 * Describes a download by URL, file name and checksum, opens its stream with progress reporting,
 * and gives its timestamp.
 */
using System;
using System.IO;

public interface IDownloadSource {
    string Url { get; }
    string FileName { get; }
    string Checksum { get; }
    Stream OpenStream(IProgressReporter2 progress);
    DateTime GetTimestamp();
}
