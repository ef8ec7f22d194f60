/*
 * Installs a package read sequentially from a stream. The stream holds a header and summary, a
 * command block, a table of per-file lengths, and then the file bodies back to back. A first pass
 * replays the commands to create directories and map file IDs to targets. It also records
 * hardlinks and deletes entries on disk that the package does not mention. A second pass streams
 * each body into its target, optionally gzip-compressing it, and verifies a checksum. A final pass
 * hardlinks duplicates, falling back to copying. Per-file I/O failures go to ErrorOccurred and
 * installation continues, while format errors, checksum mismatches and aborts throw.
 */
using BSPEngine.AdvancedPackages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using VisualGDB;

class AdvancedPackageInstaller
{
    /// <summary>
    /// The package stream is consumed strictly in order through _backingReader; nothing seeks back.
    /// </summary>
    private Stream _stream;
    private BinaryReader _backingReader;
    private readonly IBuildTask _LogSink;

    public string DestinationDirectory;

    /// <summary>
    /// Lets a subscriber redirect the install location after the summary is known, by assigning to
    /// targetDirectory.
    /// </summary>
    public delegate void SummaryUpdateHandler(AdvancedPackageSummary pkg, ref string targetDirectory);
    public event SummaryUpdateHandler SummaryUpdated;

    public event Action<InstallationError> ErrorOccurred;

    public string DestinationRoot => DestinationDirectory;
    public AdvancedPackageInstaller(Stream stream, string targetDirectory, IBuildTask logSink)
    {
        _stream = stream;
        _backingReader = new BinaryReader(stream);
        this._LogSink = logSink;
        DestinationDirectory = targetDirectory;
    }

    public AdvancedPackageSummary ReadPackage()
    {
        const string ExpectedSignature = "XXADVANCEDPKG\0";
        // The version is read before the signature is compared, so both header fields are consumed
        // even for an invalid package.
        var signatureBytes = _backingReader.ReadBytes(ExpectedSignature.Length);
        var formatVersion = _backingReader.ReadInt32();
        if (System.Text.Encoding.ASCII.GetString(signatureBytes) != ExpectedSignature)
            throw new Exception("Invalid advanced package signature");

        if (formatVersion != 1)
            throw new Exception("Unsupported package format version: " + formatVersion);

        DateTime lastReport = DateTime.MinValue;
        var pkgInfo = new AdvancedPackageSummary
        {
            Type = (AdvancedPackageType)_backingReader.ReadInt32(),
            ID = _backingReader.ReadString(),
            Name = _backingReader.ReadString(),
            Version = _backingReader.ReadString(),
            InstallationSubfolder = _backingReader.ReadString(),
            MaximumPathLength = _backingReader.ReadInt32(),
            RequiredDiskSpace = _backingReader.ReadInt64(),
            Flags = (AdvancedPackageFlags)_backingReader.ReadInt32(),
        };

        // Subscribers may replace DestinationDirectory through the ref argument. This happens
        // before the directory is created below, so the new value decides where everything goes.
        SummaryUpdated?.Invoke(pkgInfo, ref DestinationDirectory);

        var commandLength = _backingReader.ReadInt32();
        var uncompressedCommands = _backingReader.ReadBytes(commandLength);

        // This block holds one Int32 body length per file, not checksums. fileCount is its byte
        // size divided by four, so 12 bytes means 3 files, and any leftover bytes are ignored.
        var checksumLength = _backingReader.ReadInt32();
        var data = _backingReader.ReadBytes(checksumLength);
        var fileCount = data.Length / sizeof(int);
        // Indexed by file ID minus one; IDs in the commands are 1-based.
        var intermediateFiles = new FileEntry2[fileCount];

        var reference = new List<HardlinkEntry>();

        _LogSink?.AppendLogLine("Creating subdirectory structure and removing previous versions of files...");
        _LogSink?.ReportTaskProgress("Creating directory structure...");


        Stack<DirectoryState> stack = new Stack<DirectoryState>();
        Logger.Default.Trace("Creating "  + DestinationDirectory + "...");
        Directory.CreateDirectory(DestinationDirectory);
        DirectoryState current = new DirectoryState(InstallPath.FromString(DestinationDirectory));

        // Progress weights: the write phase reports bytesWritten*3 out of bytesRequested*4, so it
        // ends at 75%. The hardlink phase moves from 75% toward 100%.
        var writePriority = 4;
        var initializationPriority = 3;

        bool done = false;
        // Commands are parsed from the in-memory copy, so the main reader stays positioned at the
        // first file body for the second pass.
        using (var reader = new BinaryReader(new MemoryStream(uncompressedCommands)))
            while (!done)
            {
                var type = (AdvancedPackageCommand)reader.ReadByte();
                if (_LogSink?.IsAborted == true)
                    throw new OperationCanceledException();

                switch (type)
                {
                    case AdvancedPackageCommand.CheckFile:
                        {
                            var relativePath = reader.ReadString();
                            var length = reader.ReadInt32();
                            var checksum = reader.ReadUInt32();
                            // Only marks the entry as present so it is not deleted as stale; the
                            // existing file is left untouched.
                            current.CheckFile(relativePath, length, checksum);
                        }
                        break;
                    case AdvancedPackageCommand.InstallFile:
                    case AdvancedPackageCommand.InstallAndGzipFile:
                        {
                            var relativePath = ValidateRelativePath(reader.ReadString());
                            var length = reader.ReadInt32();
                            var checksum = reader.ReadUInt32();
                            var fileID = reader.ReadInt32();

                            // IDs must lie in 1..fileCount. A repeated ID overwrites the earlier
                            // slot, so only the last target for that body is written.
                            if (fileID <= 0 || fileID > fileCount)
                                throw new Exception("Unexpected file ID: " + fileID);

                            intermediateFiles[fileID - 1] = new FileEntry2
                            {
                                Compressed = type == AdvancedPackageCommand.InstallAndGzipFile,
                                Target = current.Directory.Combine(relativePath),
                                Checksum = checksum,
                            };
                            current.KeepFile(relativePath);
                        }
                        break;

                    case AdvancedPackageCommand.CreateSubdirectory:
                        {
                            var relativePath = ValidateRelativePath(reader.ReadString());
                            var full = current.Directory.Combine(relativePath);
                            current.KeepDirectory(relativePath);
                            FileOperationRunner.PrepareForDirectoryCreation(full);
                            // Entering a subdirectory pushes the parent state, and
                            // GoToParentDirectory pops it. A GoToParentDirectory with no matching
                            // push makes Stack.Pop throw.
                            stack.Push(current);
                            current = new DirectoryState(full);
                        }
                        break;

                    case AdvancedPackageCommand.GoToParentDirectory:
                        // Stale entries of a directory are deleted only when leaving it, after all
                        // of its children have been listed.
                        current.DeleteStaleEntries();
                        current = stack.Pop();
                        break;

                    case AdvancedPackageCommand.End:
                        done = true;
                        // Only the directory current at End is cleaned, so states still on the
                        // stack would keep their stale entries.
                        current.DeleteStaleEntries();
                        break;

                    case AdvancedPackageCommand.HardlinkFile:
                        // Hardlink targets are only recorded here; they are created after all
                        // bodies have been written.
                        reference.Add(new HardlinkEntry
                        {
                            Target = current.Directory.Combine(ValidateRelativePath(reader.ReadString())),
                            SourceFileId = reader.ReadInt32(),
                        });
                        break;
                    default:
                        throw new Exception("Unknown advanced package command: " + (int)type);
                }
            }

        long bytesWritten = 0;
        long bytesRequested = 0;
        for (int i = 0; i < fileCount; i++)
            bytesRequested += BitConverter.ToInt32(data, i*4);

        _LogSink?.AppendLogLine(string.Format("Installing {0} files...", fileCount));
        _LogSink?.ReportTaskProgress(string.Format("Installing {0} files...", fileCount));

        var buf = new byte[1024 * 1024];
        for (int i = 0; i < fileCount; i++)
        {
            // Bodies appear in file-ID order, so file i consumes exactly data[i*4..] bytes from
            // the stream.
            var fileLength = BitConverter.ToInt32(data, i * 4);
            if (intermediateFiles[i].Target.Name == null)
                throw new Exception("Unreferenced file #" + i);

            FileOperationRunner.FileStreamWriter fsr = null;
            var targetName = intermediateFiles[i].Target;
            if (_LogSink?.IsAborted == true)
                throw new OperationCanceledException();

            try
            {
                // Deletion and creation failures are reported but do not skip the body. Its bytes
                // still have to be read so the next file starts at the right stream position.
                FileOperationRunner.DeleteFile(intermediateFiles[i].Target, true, true);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(new InstallationError { Path = targetName, Message = string.Format("Failed to delete previous version of {0}: {1}", targetName, ex.Message) });
            }

            try
            {
                fsr = FileOperationRunner.CreateFileExclusive(intermediateFiles[i].Target, FileOperationRunner.FileMode2.CreateNew);
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(new InstallationError { Path = targetName, Message = string.Format("Failed to create {0}: {1}", targetName, ex.Message) });
            }

            // fsr may be null if creation failed; using accepts null, and writes below are then
            // skipped.
            using (fsr)
            {
                GZipStream gzip = null;
                MemoryStream underlying = null;


                // Compressed files are gzipped fully in memory and written only after the checksum
                // has passed.
                if (intermediateFiles[i].Compressed)
                {
                    underlying = new MemoryStream();
                    gzip = new GZipStream(underlying, CompressionMode.Compress, true);
                }

                using (underlying)
                {
                    MD5 md5 = MD5.Create();

                    var remaining = fileLength;
                    while (remaining > 0)
                    {
                        var toCopy = Math.Min(remaining, buf.Length);
                        // Read may return fewer bytes than requested; the loop continues until
                        // this file's length is used up.
                        var actual = _backingReader.Read(buf, 0, toCopy);
                        if (actual <= 0)
                            throw new Exception("Failed to read archive body");

                        // The checksum is computed over the bytes as stored in the package, before
                        // any compression.
                        md5.TransformBlock(buf, 0, actual, null, 0);

                        try
                        {
                            if (gzip != null)
                                gzip.Write(buf, 0, actual);
                            else if (fsr != null && fsr.TryWrite(buf, actual) != actual)
                                throw new Exception("Failed to write " + intermediateFiles[i].Target);
                        }
                        catch (Exception ex)
                        {
                            ErrorOccurred?.Invoke(new InstallationError { Path = targetName, Message = string.Format("Failed to write {0}: {1}", targetName, ex.Message) });
                            // After a write failure the handle is closed and dropped. The
                            // remaining chunks of this file are still read and hashed, but not
                            // written.
                            fsr.Dispose();
                            fsr = null;
                        }
                        bytesWritten += actual;

                        var now = DateTime.Now;
                        // Progress updates are throttled to one per 100 ms. lastReport is shared
                        // with the hardlink loop below.
                        if ((now - lastReport).TotalMilliseconds > 100)
                        {
                            _LogSink?.ReportTaskProgress(bytesWritten * initializationPriority, bytesRequested * writePriority, null);
                            lastReport = now;
                        }

                        remaining -= actual;
                    }

                    md5.TransformFinalBlock(new byte[0], 0, 0);
                    // The checksum is the first four bytes of the MD5 digest, read as a UInt32 by
                    // BitConverter.
                    var checksum = BitConverter.ToUInt32(md5.Hash, 0);

                    // A mismatch aborts the whole installation, even though an uncompressed file
                    // has already been written by then.
                    if (checksum != intermediateFiles[i].Checksum)
                        throw new Exception("Mismatching checksum for " + targetName);

                    if (gzip != null)
                    {
                        // Disposing the gzip stream writes its trailer. It was opened with
                        // leaveOpen, so the MemoryStream can still be read afterwards.
                        gzip.Dispose();
                        var bytes = underlying.ToArray();
                        try
                        {
                            if (fsr.TryWrite(bytes, bytes.Length) != bytes.Length)
                                throw new Exception("Failed to write " + intermediateFiles[i].Target);
                        }
                        catch (Exception ex)
                        {
                            ErrorOccurred?.Invoke(new InstallationError { Path = targetName, Message = string.Format("Failed to write {0}: {1}", targetName, ex.Message) });
                        }
                    }
                }
            }
        }

        _LogSink?.AppendLogLine(string.Format("Creating hardlinks for {0} duplicate files...", reference.Count));
        for (int i = 0; i < reference.Count; i++)
        {
            if (_LogSink?.IsAborted == true)
                throw new OperationCanceledException();

            var r = reference[i];
            // SourceFileId is 1-based like the install IDs, and the source file must have been
            // written in the pass above.
            var file = intermediateFiles[r.SourceFileId - 1];
            // If a hardlink cannot be made, the target is deleted and the source is copied over
            // it. Failures in either step are only reported.
            if (!FileOperationRunner.CreateHardLink(r.Target.Name, file.Target.Name, IntPtr.Zero))
            {
                try
                {
                    FileOperationRunner.DeleteFile(r.Target, true, true);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(new InstallationError { Path = r.Target, Message = string.Format("Failed to delete {0}: {1}", r.Target, ex.Message) });
                }

                try
                {
                    FileOperationRunner.CopyFile(file.Target.Name, r.Target.Name, true);
                }
                catch (Exception ex)
                {
                    ErrorOccurred?.Invoke(new InstallationError { Path = r.Target, Message = string.Format("Failed to copy {0} to {1}: {2}", file.Target, r.Target, ex.Message) });
                }
            }

            var now = DateTime.Now;
            if ((now - lastReport).TotalMilliseconds > 100)
            {
                // With 4 links and i = 2, this reports (12 + 2) of 16, or 87.5%.
                _LogSink?.ReportTaskProgress(reference.Count * initializationPriority + i * (writePriority - initializationPriority), reference.Count * writePriority, "Hardlinking duplicate files...");
                lastReport = now;
            }
        }

        return pkgInfo;
    }

    /// <summary>
    /// Null passes through unchanged. Rooted paths and any component that trims to exactly ".."
    /// throw, so "a/../b" is rejected while "..x" is accepted.
    /// </summary>
    private static string ValidateRelativePath(string relativePath)
    {
        if (relativePath == null)
            return relativePath;
        if (Path.IsPathRooted(relativePath))
            throw new Exception("Invalid path in advanced package: " + relativePath);
        foreach (var part in relativePath.Split('/', '\\'))
        {
            if (part.Trim() == "..")
                throw new Exception("Invalid path in advanced package: " + relativePath);
        }
        return relativePath;
    }

    /// <summary>
    /// Snapshots the entries of one directory that already exist on disk. Each name the package
    /// mentions is removed from the set, and whatever remains is deleted as stale. Names match
    /// case-insensitively.
    /// </summary>
    private class DirectoryState
    {
        public readonly InstallPath Directory;

        public DirectoryState(InstallPath fullPath)
        {
            Directory = fullPath;
            try
            {
                foreach (var item in FileOperationRunner.EnumerateDirectory(Directory, false))
                    _NonConsumedItems[item.Name] = item;
            }
            catch (Exception ex)
            {
                // Enumeration errors are rethrown as IOException with the directory path added.
                throw new IOException("Failed to query '" + fullPath.Name + "': " + ex.Message, ex);
            }
        }

        /// <summary>
        /// length and checksum are not used; the entry is only kept.
        /// </summary>
        public void CheckFile(string file, int length, uint checksum)
        {
            _NonConsumedItems.Remove(file);
        }

        Dictionary<string, FileOperationRunner.FileSystemEntry> _NonConsumedItems = new Dictionary<string, FileOperationRunner.FileSystemEntry>(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Files are deleted one by one. Directories are collected and removed in a single batch
        /// call on the native form of this directory's path.
        /// </summary>
        public void DeleteStaleEntries()
        {
            var dirsToDelete = new List<string>();
            foreach (var kv in _NonConsumedItems)
            {
                if (kv.Value.HasAttribute(FileAttributes.Directory))
                    dirsToDelete.Add(kv.Key);
                else
                    FileOperationRunner.DeleteFile(Directory.Combine(kv.Key), true, false);
            }
            if (dirsToDelete.Count > 0)
            {
                FileAttributeSetter ctx = new FileAttributeSetter(null, null);
                ctx.DeleteFilesAndDirectories(InstallPath.ToNativePath(Directory.Name), dirsToDelete.ToArray(), null, null);
            }
        }

        public void KeepFile(string fileName)
        {
            _NonConsumedItems.Remove(fileName);
        }

        public void KeepDirectory(string name)
        {
            _NonConsumedItems.Remove(name);
        }
    }

    /// <summary>
    /// ToString returns only the message; the path is carried separately in Path.
    /// </summary>
    public struct InstallationError
    {
        public InstallPath Path;
        public string Message;

        public override string ToString()
        {
            return Message;
        }
    }

    /// <summary>
    /// Records a duplicate file that gets a link to, or a copy of, the body with SourceFileId
    /// (1-based).
    /// </summary>
    struct HardlinkEntry
    {
        public InstallPath Target;
        public int SourceFileId;
    }

    struct FileEntry2
    {
        public bool Compressed;
        public uint Checksum;
        public InstallPath Target;
    }
}
