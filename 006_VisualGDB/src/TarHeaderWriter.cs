using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Builds the 512-byte ustar headers of a tar stream sent to a target. Files whose extension is
/// on the executable list get mode 0755, other files 0644, folders 0755.
/// </summary>
public class TarHeaderWriter
{
    const int BlockSize = 512;
    static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    readonly ExtensionSet executableExtensions;

    public TarHeaderWriter(string[] executableExtensions)
    {
        this.executableExtensions = new ExtensionSet(executableExtensions);
    }

    /// <summary>
    /// Returns the header for one entry; paddingSize is the count of zero bytes that must follow
    /// the file data to fill its last block. An explicit permissions value wins over the
    /// extension rule; executable forces 0755.
    /// </summary>
    public byte[] CreateHeader(string path, bool isDirectory, long size, DateTime timestamp, out int paddingSize, bool executable, int? permissions)
    {
        path = path.Replace('\\', '/');
        if (isDirectory && !path.EndsWith("/"))
            path += "/";

        int mode;
        if (permissions.HasValue)
            mode = permissions.Value;
        else if (isDirectory || executable || executableExtensions.Contains(Path.GetExtension(path).TrimStart('.')))
            mode = Convert.ToInt32("755", 8);
        else
            mode = Convert.ToInt32("644", 8);

        byte[] header = new byte[BlockSize];
        byte[] name = Encoding.UTF8.GetBytes(path);
        if (name.Length > 100)
        {
            // Longer names are split at a '/' into the 155-byte prefix field and the name field.
            int split = path.LastIndexOf('/', path.Length - 2);
            while (split > 0 && (Encoding.UTF8.GetByteCount(path.Substring(split + 1)) > 100 || Encoding.UTF8.GetByteCount(path.Substring(0, split)) > 155))
                split = path.LastIndexOf('/', split - 1);
            if (split <= 0)
                throw new Exception("Path is too long for a tar header: " + path);
            WriteText(header, 345, 155, path.Substring(0, split));
            WriteText(header, 0, 100, path.Substring(split + 1));
        }
        else
            Array.Copy(name, header, name.Length);

        long size2 = isDirectory ? 0 : size;
        WriteOctal(header, 100, 8, mode);
        WriteOctal(header, 108, 8, 0);
        WriteOctal(header, 116, 8, 0);
        WriteOctal(header, 124, 12, size2);
        WriteOctal(header, 136, 12, Math.Max(0, (long)(timestamp.ToUniversalTime() - UnixEpoch).TotalSeconds));
        header[156] = (byte)(isDirectory ? '5' : '0');
        WriteText(header, 257, 6, "ustar");
        WriteText(header, 263, 2, "00");

        // The checksum is computed with its own field filled with spaces.
        for (int i = 148; i < 156; i++)
            header[i] = (byte)' ';
        int checksum = 0;
        foreach (byte b in header)
            checksum += b;
        WriteOctal(header, 148, 7, checksum);

        paddingSize = (int)((BlockSize - size2 % BlockSize) % BlockSize);
        return header;
    }

    /// <summary>
    /// Packs every folder and file under sourceDirectory (paths relative to it) into a tar file at
    /// archivePath. Files for which filter returns false (given the full path) are left out;
    /// progress, when given, receives each relative path as it is written.
    /// </summary>
    public void CreateArchive(string sourceDirectory, string archivePath, Func<string, bool> filter, Action<string> progress)
    {
        byte[] zeroes = new byte[BlockSize];
        using (var output = File.Create(archivePath))
        {
            WriteDirectoryEntries(output, sourceDirectory, "", filter, progress, zeroes);
            // A tar stream ends with two empty blocks.
            output.Write(zeroes, 0, BlockSize);
            output.Write(zeroes, 0, BlockSize);
        }
    }

    void WriteDirectoryEntries(Stream output, string directory, string relativePrefix, Func<string, bool> filter, Action<string> progress, byte[] zeroes)
    {
        int padding;
        foreach (var file in Directory.GetFiles(directory))
        {
            // The archive may sit in the folder being packed; it is never packed into itself.
            if (filter != null && !filter(file))
                continue;
            string relativePath = relativePrefix + Path.GetFileName(file);
            var info = new FileInfo(file);
            progress?.Invoke(relativePath);
            byte[] header = CreateHeader(relativePath, false, info.Length, info.LastWriteTimeUtc, out padding, false, null);
            output.Write(header, 0, header.Length);
            using (var input = File.OpenRead(file))
                input.CopyTo(output);
            output.Write(zeroes, 0, padding);
        }

        foreach (var subdirectory in Directory.GetDirectories(directory))
        {
            string relativePath = relativePrefix + Path.GetFileName(subdirectory) + "/";
            progress?.Invoke(relativePath);
            byte[] header = CreateHeader(relativePath, true, 0, Directory.GetLastWriteTimeUtc(subdirectory), out padding, false, null);
            output.Write(header, 0, header.Length);
            WriteDirectoryEntries(output, subdirectory, relativePath, filter, progress, zeroes);
        }
    }

    static void WriteText(byte[] header, int offset, int length, string text)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        Array.Copy(bytes, 0, header, offset, Math.Min(bytes.Length, length));
    }

    /// <summary>
    /// Zero-padded octal digits followed by a NUL, filling the field.
    /// </summary>
    static void WriteOctal(byte[] header, int offset, int length, long value)
    {
        WriteText(header, offset, length - 1, Convert.ToString(value, 8).PadLeft(length - 1, '0'));
    }

    /// <summary>
    /// File extensions without the leading dot, compared case-insensitively. A null list is empty.
    /// </summary>
    public class ExtensionSet
    {
        readonly HashSet<string> extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ExtensionSet(string[] extensions)
        {
            if (extensions != null)
                foreach (var ext in extensions)
                    if (!string.IsNullOrWhiteSpace(ext))
                        this.extensions.Add(ext.Trim().TrimStart('*', '.'));
        }

        public bool Contains(string extension)
        {
            return extension != null && extensions.Contains(extension);
        }
    }
}
