/*
 * Copies directory trees between the local file system and a remote host reached through
 * RemoteFileSystem, and also between two remote hosts. Downloads and uploads first size the job
 * into shared totals, either by parsing remote 'ls -laRFH' output or by walking local directories,
 * and then move the data either as a tar stream piped through an SSH channel or file by file.
 * Progress, skip and message events are raised throughout. The totals, the tar byte high-water
 * mark and the 1 MB copy buffer are instance fields, so transfers started on the same instance
 * share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using MeldeTia;
using System.Xml.Serialization;

public class RemoteDirectoryCopier
{
  private RemoteFileSystem m_Connection;
  /// <summary>
  /// Remote directory in which DownloadWithTar writes its temporary file list; it is joined to the
  /// file name with '/'.
  /// </summary>
  private string m_TempDirectory;
  /// <summary>
  /// Totals filled by the pre-transfer scan and passed unchanged in each Transferring and Skipped
  /// progress report; they stay zero when the scan is disabled or returns false.
  /// </summary>
  private int m_TotalFilesToTransfer;
  private long m_TotalBytesToTransfer;
  public bool followSymlinks;
  /// <summary>
  /// Optional factory for the channels used by RunCommandAndGetExitCode and the tar upload; when it
  /// is null or returns null, m_Connection.StartCommand opens the channel instead.
  /// </summary>
  public Func<string, ISshChannel> channelFactory;
  /// <summary>
  /// These are the ls -F suffixes for symlinks, directories, sockets, doors and FIFOs; an entry
  /// ending in one of them is never downloaded as a file.
  /// </summary>
  private const string FileTerminationChars = "@/=>|";
  /// <summary>
  /// The 1 MB copy buffer is allocated on the first CopyData call and reused by every later copy.
  /// </summary>
  private byte[] m_Temp;
  /// <summary>
  /// Highest bytesDone + offset seen by OnTarProgress; OnTarSummary adds it to retry-pass positions
  /// so that the summary continues from the first pass. It is not reset between calls.
  /// </summary>
  private long m_MaxReportedBytes;
  /// <summary>
  /// When false, files left over from the first tar download pass are not retried through a remote
  /// list file.
  /// </summary>
  public bool useTempListFile = true;
  /// <summary>
  /// Chooses tar streaming over per-file copying for both DownloadDirectory and UploadDirectory.
  /// </summary>
  public bool useTarTransfer = true;
  /// <summary>
  /// When false, no pre-transfer scan runs and progress reports carry zero totals.
  /// </summary>
  public bool computeStatistics = true;

  public RemoteDirectoryCopier(RemoteFileSystem connection, string tempDirectory = "/tmp")
  {
    m_Connection = connection;
    m_TempDirectory = tempDirectory;
  }

  public event ProgressHandler Progress;
  public event TarTransfer.FileSkipHandler FileSkipRequested;
  public event DualArgumentHandler<object, string> MessageLogged;

  /// <summary>
  /// Backslash-escapes the four characters a shell still interprets inside double quotes, so 'a"$b'
  /// becomes 'a\"\$b'. The backslash is replaced first, so backslashes added for the other three
  /// characters are not doubled again. Null and empty strings are returned as they are.
  /// </summary>
  private static string EscapeForDoubleQuotes(string value)
  {
    if (string.IsNullOrEmpty(value))
      return value;
    return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
  }

  /// <summary>
  /// Inside single quotes only the quote itself is special, so each ' becomes '\'' (close, escaped
  /// quote, reopen); "it's" becomes "it'\''s".
  /// </summary>
  private static string EscapeForSingleQuotes(string value)
  {
    if (string.IsNullOrEmpty(value))
      return value;
    return value.Replace("'", "'\\''");
  }

  #region TAR utilities
  /// <summary>
  /// Builds the remote shell lines for tar; each one first changes into the quoted directory, so
  /// archive member names stay relative to that directory.
  /// </summary>
  public static class TarCommands
  {
    /// <summary>
    /// touchFiles adds -m, so extracted files get the extraction time instead of the archived
    /// modification time.
    /// </summary>
    public static string TarExtractCommand(string remotePath, bool touchFiles)
    {
      if (touchFiles)
        return string.Format("cd \"{0}\" && tar -xmf -", EscapeForDoubleQuotes(remotePath));
      return string.Format("cd \"{0}\" && tar -xf -", EscapeForDoubleQuotes(remotePath));
    }

    /// <summary>
    /// follow_symlinks adds h, and each exclusion becomes a single-quoted --exclude placed before
    /// -c. file_list is inserted unquoted, so the remote shell expands the default '*'. Example:
    /// path /a, follow true and exclusions {"*.o"} give cd "/a" &amp;&amp; tar --exclude='*.o' -chf
    /// - *.
    /// </summary>
    public static string TarCreateCommand(string remotePath, bool follow_symlinks, string file_list = "*", string[] RelativeExclussions = null)
    {
      string fhArg = follow_symlinks ? "h" : "";
      System.Text.StringBuilder sbExcludes = new System.Text.StringBuilder();
      if (RelativeExclussions != null)
        foreach (string s in RelativeExclussions)
          sbExcludes.AppendFormat(" --exclude='{0}'", EscapeForSingleQuotes(s));
      return string.Format("cd \"{0}\" && tar{1} -c{2}f - {3}", EscapeForDoubleQuotes(remotePath), sbExcludes, fhArg, file_list);
    }

    /// <summary>
    /// Same layout as TarCreateCommand, but member names are read from the remote file fileListPath
    /// through -T; with follow true and list /tmp/l this gives tar -chT /tmp/l -f -.
    /// </summary>
    public static string TarCreateFromListCommand(string remotePath, bool follow_symlinks, string fileListPath, string[] RelativeExclussions = null)
    {
      string fhArg = follow_symlinks ? "h" : "";
      System.Text.StringBuilder sbExcludes = new System.Text.StringBuilder();
      if (RelativeExclussions != null)
        foreach (string s in RelativeExclussions)
          sbExcludes.AppendFormat(" --exclude='{0}'", EscapeForSingleQuotes(s));
      return string.Format("cd \"{0}\" && tar{1} -c{2}T {3} -f -", new object[] { EscapeForDoubleQuotes(remotePath), sbExcludes, fhArg, fileListPath });
    }
  }
  #endregion

  #region Downloads (remote to local)
  public void DownloadDirectory(string remotePath, string localPath, string statisticsFile = null, string[] excludedMasks = null, bool continueOnErrors = false)
  {
    // The local root is created before the scan so that both transfer paths can write into it.
    Directory.CreateDirectory(localPath);
    if (Progress != null)
      Progress(new ProgressInfo(ProgressKind.Scanning, null, 0, 0, 0, 0));

    // Glob masks become regexes for the scan and for the per-file path; the tar path receives the
    // raw masks as --exclude options instead.
    Regex[] excludeRegexes = null;
    if (excludedMasks != null)
    {
      excludeRegexes = new Regex[excludedMasks.Length];
      for (int i = 0; i < excludedMasks.Length; i++)
        excludeRegexes[i] = GlobPattern.ToGlobRegex(excludedMasks[i], false, false);
    }

    // ScanRemoteDirectory as shown always returns true, so in practice only computeStatistics
    // leaves the totals at zero.
    if (!computeStatistics || !ScanRemoteDirectory(remotePath, out m_TotalFilesToTransfer, out m_TotalBytesToTransfer, excludeRegexes))
    {
      m_TotalFilesToTransfer = 0;
      m_TotalBytesToTransfer = 0;
    }

    // Tar mode writes its own statistics file from the tar counts, then returns.
    if (useTarTransfer)
    {
      DownloadWithTar(remotePath, localPath, statisticsFile, excludedMasks, continueOnErrors, "*");
      return;
    }

    // Per-file mode counts only files and bytes actually copied, and serializes them as
    // DirectoryStatistics XML when a statistics path is given.
    long bytesTransferred = 0;
    int filesTransferred = 0;
    DownloadDirectoryRecursively(remotePath, localPath, ref filesTransferred, ref bytesTransferred, excludeRegexes);
    if (!string.IsNullOrEmpty(statisticsFile))
    {
      XmlSerializer serializer = new XmlSerializer(typeof(DirectoryStatistics));
      using (FileStream fs = File.Create(statisticsFile))
        serializer.Serialize(fs, new DirectoryStatistics { TotalBytes = bytesTransferred, TotalFiles = filesTransferred });
    }
  }

  /// <summary>
  /// Streams a remote tar archive into localPath, then retries whatever the first pass left by
  /// writing those names to a remote list file and running tar -T on it. The first pass always
  /// continues on errors and reports through OnTarProgress; the retry pass uses the caller's
  /// continueOnErrors and OnTarSummary, so its byte positions are offset by what the first pass
  /// reached. Stderr from each pass is relayed to MessageLogged and then cleared.
  /// </summary>
  public void DownloadWithTar(string remotePath, string localPath, string statisticsFile, string[] excludedMasks, bool continueOnErrors = false, string fileMask = "*")
  {
    OutputBuffer errors = new OutputBuffer();
    string cmd = TarCommands.TarCreateCommand(remotePath, followSymlinks, fileMask, excludedMasks);
    // The statistics object exists only when a statistics path is given; otherwise null is passed
    // to FillStatistics.
    DirectoryStatistics statistics = statisticsFile == null ? null : new DirectoryStatistics();
    List<string> remainingFiles;
    using (ISshChannel channel = m_Connection.StartCommand(cmd, null, SortOrder2.Ascending))
    {
      Directory.CreateDirectory(localPath);
      // Stderr is collected in errors through ErrorDataReceived and relayed after extraction,
      // apart from the tar bytes on DataStream.
      channel.ErrorDataReceived += new DataReceivedHandler(errors.Write);
      channel.RedirectStderr = true;
      channel.DataStream.BlockingMode = true;
      TarTransfer tar = new TarTransfer(channel.DataStream, localPath, null) { ContinueOnErrors = true };
      if (FileSkipRequested != null)
        tar.FileSkipRequested += FileSkipRequested;
      tar.MessageLogged += MessageLogged;
      tar.ProgressCallback = new TarTransfer.OutputHandler(OnTarProgress);
      tar.Extract(true, false);
      // remainingFiles feeds the retry below, where each entry becomes one line of the list read
      // by tar -T from inside remotePath.
      tar.GetRemainingFiles(out remainingFiles, remotePath);
      tar.FillStatistics(statistics);
      ReportTransferError(errors);
    }

    if (remainingFiles != null && remainingFiles.Count != 0 && useTempListFile)
    {
      // The list name joins the current UTC file time, process id and machine name, for example
      // ssh<time>-<pid>-<machine>, so that concurrent runs in the same temp directory get distinct
      // files.
      string listFile = m_TempDirectory + "/" + string.Format("ssh{0}-{1}-{2}", DateTime.Now.ToFileTimeUtc(), Process.GetCurrentProcess().Id, Environment.MachineName);
      // The loop body runs once; the break on an empty remainder only ends that single pass.
      for (int pass = 0; pass < 1; pass++)
      {
        using (MemoryStream ms = new MemoryStream())
        using (StreamWriter writer = new StreamWriter(ms))
        {
          // Unix line endings let the remote tar -T read one name per line without a trailing
          // carriage return.
          writer.NewLine = "\n";
          foreach (string file in remainingFiles)
            writer.WriteLine(file);
          writer.Flush();
          // The list is built in memory first because CreateFile takes the exact length before any
          // data is written.
          using (SshChannelStream remoteFile = m_Connection.CreateFile(listFile, ms.Length, default(DateTime), null))
            remoteFile.Write(ms.GetBuffer(), 0, (int)ms.Length);
        }

        // The retry passes true for symlink following, whatever followSymlinks is set to.
        cmd = TarCommands.TarCreateFromListCommand(remotePath, true, listFile, excludedMasks);
        using (ISshChannel channel = m_Connection.StartCommand(cmd, null, SortOrder2.Ascending))
        {
          channel.ErrorDataReceived += new DataReceivedHandler(errors.Write);
          channel.RedirectStderr = true;
          channel.DataStream.BlockingMode = true;
          TarTransfer tar = new TarTransfer(channel.DataStream, localPath, null) { ContinueOnErrors = continueOnErrors, ProgressCallback = new TarTransfer.OutputHandler(OnTarSummary) };
          tar.Extract(true, false);
          tar.GetRemainingFiles(out remainingFiles, remotePath);
          tar.FillStatistics(statistics);
          ReportTransferError(errors);
        }
        if (remainingFiles.Count == 0)
          break;
      }
      // The list file is removed after the retry, and the result of rm is not checked.
      m_Connection.RunCommand(string.Format("rm \"{0}\"", EscapeForDoubleQuotes(listFile)), false, null);
    }

    if (!string.IsNullOrEmpty(statisticsFile) && statistics != null)
    {
      XmlSerializer serializer = new XmlSerializer(typeof(DirectoryStatistics));
      using (FileStream fs = File.Create(statisticsFile))
        serializer.Serialize(fs, statistics);
    }
  }

  /// <summary>
  /// Per-file download driven by 'ls -1ALF': -A omits . and .., and the -F suffix sorts names into
  /// directories (trailing /), executables (trailing *, stripped) and plain files, while names
  /// ending in @, =, &gt; or | are dropped. Files in a directory are copied before its
  /// subdirectories are recursed into.
  /// </summary>
  private void DownloadDirectoryRecursively(string remotePath, string localPath, ref int filesTransferred, ref long bytesTransferred, Regex[] excludeRegexes)
  {
    List<string> files = new List<string>(), directories = new List<string>();
    // A null result from RunCommand is taken as a listing failure, and the directory is skipped
    // with a message.
    List<string> entries = m_Connection.RunCommand("ls -1ALF \"" + EscapeForDoubleQuotes(remotePath) + "\"", true, null);
    if (entries == null)
    {
      if (MessageLogged != null)
        MessageLogged(this, "Cannot list contents of " + remotePath);
      return;
    }

    foreach (string entry in entries)
    {
      if (string.IsNullOrEmpty(entry))
        continue;
      // Example: 'src/' is recursed into as src, 'run.sh*' is copied as run.sh, and 'link@' is
      // ignored.
      if (entry[entry.Length - 1] == '/')
        directories.Add(entry.Substring(0, entry.Length - 1));
      else if (entry[entry.Length - 1] == '*')
        files.Add(entry.Substring(0, entry.Length - 1));
      else if (FileTerminationChars.IndexOf(entry[entry.Length - 1]) == -1)
        files.Add(entry);
    }

    Directory.CreateDirectory(localPath);
    foreach (string filename in files)
    {
      string filedst_relative_path = Path.Combine(localPath, filename);
      if (!IsExcluded(filename, excludeRegexes))
      {
        try
        {
          DownloadFile(remotePath + "/" + filename, ref filesTransferred, ref bytesTransferred, filedst_relative_path);
        }
        catch (OperationCanceledException)
        {
          // Cancellation is rethrown and stops the whole download; any other exception only skips
          // this file after a message.
          throw;
        }
        catch (Exception ex)
        {
          if (MessageLogged != null)
            MessageLogged(this, "Cannot retrieve contents of " + filedst_relative_path + ": " + ex.Message);
        }
      }
    }

    foreach (string filename in directories)
      DownloadDirectoryRecursively(remotePath + "/" + filename, localPath + "\\" + filename, ref filesTransferred, ref bytesTransferred, excludeRegexes);
  }

  public void DownloadFile(string remotePath, ref int filesTransferred, ref long bytesTransferred, string localPath)
  {
    // When a skip handler exists and the local file is already present, the handler decides
    // whether to keep it; otherwise File.Create truncates or creates the file.
    if (FileSkipRequested != null && File.Exists(localPath))
    {
      bool skip = false;
      FileSkipRequested(localPath, ref skip);
      if (skip)
        return;
    }
    using (SshChannelEvents src = m_Connection.OpenRead(remotePath))
    using (FileStream fs = File.Create(localPath))
    {
      src.IsPartialReadAllowed = true;
      CopyData(src, fs, ref filesTransferred, ref bytesTransferred, localPath);
    }
  }

  /// <summary>
  /// Copies up to total bytes (the source Length when total is negative) in chunks of up to 1 MB,
  /// adding each read to the caller's running byte count and raising progress after each chunk. A
  /// read of zero or less ends the copy early, yet the file is still counted in filesTransferred.
  /// Example: a 2.5 MB file is read as 1 MB, 1 MB and 0.5 MB, giving three progress reports.
  /// </summary>
  private void CopyData(Stream src, Stream dest, ref int filesTransferred, ref long bytesTransferred, string path, long total = -1)
  {
    if (m_Temp == null)
      m_Temp = new byte[1048576];
    byte[] temp = m_Temp;

    long current = 0;
    // Tar uploads pass the size taken from the open file, so the bytes written match the size in
    // the entry header.
    if (total < 0)
      total = src.Length;
    while (current < total)
    {
      // The request never exceeds what is left of total, and the cast fits int because a chunk is
      // at most 1048576 bytes.
      long nbytes = Math.Min(temp.Length, total - current);
      int nr = src.Read(temp, 0, (int) nbytes);
      if (nr <= 0)
        break;
      dest.Write(temp, 0, nr);
      current += nr;
      bytesTransferred += nr;
      if (Progress != null)
        Progress(new ProgressInfo(ProgressKind.Transferring, path, filesTransferred, m_TotalFilesToTransfer, bytesTransferred, m_TotalBytesToTransfer));
    }
    filesTransferred++;
  }

  /// <summary>
  /// First-pass tar callback that treats bytesDone + offset as the overall byte position. Only
  /// non-skipped reports can raise m_MaxReportedBytes.
  /// </summary>
  private void OnTarProgress(bool skipped, string path, long fileSize, long bytesDone, int fileIndex, long offset)
  {
    if (!skipped)
      m_MaxReportedBytes = Math.Max(m_MaxReportedBytes, bytesDone + offset);

    if (Progress != null)
      Progress(new ProgressInfo(skipped ? ProgressKind.Skipped : ProgressKind.Transferring, path, fileIndex, m_TotalFilesToTransfer, bytesDone + offset, m_TotalBytesToTransfer));
  }

  /// <summary>
  /// Retry-pass callback that reports Summary with the first pass's maximum plus this pass's
  /// position, leaving the file and total fields zero. Example: first pass 800, then bytesDone 150
  /// and offset 50, reports 1000.
  /// </summary>
  private void OnTarSummary(bool skipped, string path, long fileSize, long bytesDone, int fileIndex, long offset)
  {
    if (Progress != null)
      Progress(new ProgressInfo(ProgressKind.Summary, path, 0, 0, m_MaxReportedBytes + bytesDone + offset, 0));
  }
  #endregion

  #region Stats fetching utilities
  /// <summary>
  /// Get number of files and byte count that will be transferred 
  /// </summary>
  public bool ScanRemoteDirectory(string remotePath, out int fileCount, out long totalSize, Regex[] excludeRegexes = null)
  {
    // Runs 'ls -laRFH' and parses it line by line: 'path:' lines switch the current folder and
    // raise Scanning progress, and other lines give a name and a size. The sizes of all
    // non-excluded entries, directories and links included, add to totalSize, but only entries
    // without a non-file type suffix add to fileCount. It returns true in every case, and parse
    // problems only produce messages.
    OutputBuffer errors = new OutputBuffer();
    string currentFolder = remotePath;
    fileCount = 0;
    totalSize = 0;
    // With a group column the size is the fifth field; '-rw-r--r-- 1 user group 1234 Jan 5 10:00
    // a.c' captures 1234.
    Regex regexWithGroup = new Regex("^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
    // Fallback for listings with one fewer column, where the size is the fourth field.
    Regex regexWithoutGroup = new Regex("^[^ \t]+[ \t]+[^ \t]+[ \t]+[^ \t]+[ \t]+([0-9]+)[ \t]+");
    Regex regexLastLine = new Regex("^[a-zA-Z]+ [0-9]+$");//this is the last line of output, to be ignored

    using (ISshChannel channel = m_Connection.StartCommand("ls -laRFH \"" + EscapeForDoubleQuotes(remotePath) + "\"", null, SortOrder2.Ascending))
    {
      channel.ErrorDataReceived += new DataReceivedHandler(errors.Write);
      channel.RedirectStderr = true;
      using (StreamReader sr = new StreamReader(channel.DataStream))
        while (!sr.EndOfStream)
        {
          string str = sr.ReadLine();
          if (str == null)
            break;
          if (regexLastLine.IsMatch(str) || str.Length == 0)
            continue;

          // Recursive ls starts each subdirectory block with its path and a colon, for example
          // '/home/u/src:'.
          if (str[str.Length - 1] == ':')
          {
            currentFolder = str.Substring(0, str.Length - 1);
            if (Progress != null)
              Progress(new ProgressInfo(ProgressKind.Scanning, currentFolder, fileCount, 0, totalSize, 0));
            continue;
          }

          int i = str.IndexOf(':');//file change time field can also have spaces. So we use first ":" and then look for space.
          // Without a colon the search starts at 0 and stops at the first space. If no space
          // follows, i is -1 and the whole line is taken as the name after the message.
          i = str.IndexOf(' ', i + 1);
          if (i == -1 && MessageLogged != null)
            MessageLogged(this, "Cannot parse 'ls' output: " + str);

          string file_name = str.Substring(i + 1);
          i = file_name.IndexOf("->");//remove optional symlink target
          if (i != -1)
            file_name = file_name.Substring(0, i).Trim();
          else
            file_name = file_name.Trim();

          if (file_name.Length == 0)
            continue;

          bool isFile;
          // The suffix marks directories, symlinks, FIFOs, sockets and doors, which lose the
          // marker and are not counted as files. A trailing '*' on executables is not stripped
          // here.
          switch (file_name[file_name.Length - 1])
          {
            case '/': // directory
            case '@': // symlink
            case '|':
            case '=':
            case '>':
              isFile = false;
              break;
            default:
              isFile = true;
              break;
          }
          if (!isFile)
            file_name = file_name.Substring(0, file_name.Length - 1);

          // The . and .. entries from -a are skipped; exclusion tests only the bare name, not its
          // folder.
          if (file_name == "." || file_name == ".." || IsExcluded(file_name, excludeRegexes))
            continue;

          Match match = regexWithGroup.Match(str);
          if (!match.Success)
            match = regexWithoutGroup.Match(str);
          long file_size = 0;
          // An unparseable size counts as 0, but the entry still counts toward fileCount.
          if (!match.Success || !long.TryParse(match.Groups[1].ToString(), out file_size))
          {
            if (MessageLogged != null)
              MessageLogged(this, "Cannot determine file size from 'ls' output: " + str);
          }
          totalSize += file_size;

          if (isFile)
            fileCount++;
        }
    }
    // Stderr gathered during the listing is relayed to MessageLogged after the channel closes.
    ReportTransferError(errors);
    return true;
  }

  /// <summary>
  /// Returns true when any mask regex matches; a null array excludes nothing.
  /// </summary>
  private static bool IsExcluded(string fileName, Regex[] excludeRegexes)
  {
    if (excludeRegexes != null)
      foreach (Regex regex in excludeRegexes)
        if (regex.IsMatch(fileName))
          return true;
    return false;
  }

  /// <summary>
  /// Relays buffered stderr to MessageLogged line by line, then empties the buffer even when no
  /// handler is attached, so the next pass starts with no old output.
  /// </summary>
  private void ReportTransferError(OutputBuffer errors)
  {
    if (MessageLogged != null)
    {
      using (MemoryStream ms = errors.GetStream())
        if (ms != null)
          using (StreamReader sr = new StreamReader(ms))
            while (!sr.EndOfStream)
            {
              string line = sr.ReadLine();
              if (line == null)
                break;
              MessageLogged(this, line);
            }
    }
    errors.Clear();
  }

  public bool CountFiles(string localPath, out int fileCount, out long totalSize, FileFilter2 filter = null)
  {
    fileCount = 0;
    totalSize = 0;
    return CountFilesRecursively(localPath, ref fileCount, ref totalSize, filter);
  }

  /// <summary>
  /// Depth-first walk: files in the current directory are counted, subject to the filter, before
  /// subdirectories are visited. The first directory that cannot be opened makes the whole count
  /// return false, and directories add nothing to the size.
  /// </summary>
  private bool CountFilesRecursively(string localPath, ref int fileCount, ref long totalSize, FileFilter2 filter)
  {
    if (Progress != null)
      Progress(new ProgressInfo(ProgressKind.Scanning, localPath, fileCount, 0, totalSize, 0));

    List<string> directories = new List<string>();
    FileOperationRunner.FileSystemEntry entry;
    IntPtr handle = FileOperationRunner.FindFirstFile(localPath + "\\*.*", out entry);
    // A handle of -1 is treated as failure to open the directory.
    if (handle == new IntPtr(-1))
      return false;
    try
    {
      do
      {
        if (!entry.IsSpecialEntry)
        {
          if ((entry.Attributes & FileAttributes.Directory) != 0)
            directories.Add(entry.FileName);
          else if (filter == null || filter(Path.Combine(localPath, entry.FileName)))
          {
            fileCount++;
            // The 64-bit size is rebuilt from two 32-bit halves, because << binds tighter than |;
            // high 1 and low 16 give 4294967312.
            totalSize += (long)entry.FileSizeHigh << 32 | entry.FileSizeLow;
          }
        }
      } while (FileOperationRunner.FindNextFile(handle, out entry));
    }
    finally
    {
      // The find handle is closed even if the filter throws.
      FileOperationRunner.FindClose(handle);
    }

    // Recursion starts only after the handle is closed, so at most one find handle is open at any
    // moment.
    foreach (string dir in directories)
      if (!CountFilesRecursively(Path.Combine(localPath, dir), ref fileCount, ref totalSize, filter))
        return false;
    return true;
  }

  /// <summary>
  /// Drains stdout to its end before reading ExitCode, then waits for the channel to exit, and
  /// returns the code read before that wait.
  /// </summary>
  private int RunCommandAndGetExitCode(string command)
  {
    using (ISshChannel channel = channelFactory?.Invoke(command) ?? m_Connection.StartCommand(command, null, SortOrder2.Unsorted))
    {
      using (StreamReader sr = new StreamReader(channel.DataStream))
        while (sr.ReadLine() != null)
        {
        }
      int exitCode = channel.ExitCode;
      channel.WaitForExit();
      return exitCode;
    }
  }
  #endregion

  #region Uploads (local to remote)
  /// <summary>
  /// Sizes the local tree without the filter, so the totals can include files the filter later
  /// skips. It then creates the remote root with mkdir -p and uploads by tar stream or file by
  /// file.
  /// </summary>
  public void UploadDirectory(string localPath, string remotePath, FileFilter2 filter = null, string[] headerMasks = null)
  {
    if (Progress != null)
      Progress(new ProgressInfo(ProgressKind.Scanning, null, 0, 0, 0, 0));

    if (!computeStatistics || !CountFiles(localPath, out m_TotalFilesToTransfer, out m_TotalBytesToTransfer, null))
    {
      m_TotalFilesToTransfer = 0;
      m_TotalBytesToTransfer = 0;
    }

    RunCommandAndGetExitCode(string.Format("mkdir -p \"{0}\"", EscapeForDoubleQuotes(remotePath)));
    if (useTarTransfer)
    {
      UploadDirectoryUsingTar(remotePath, localPath, filter, headerMasks);
      return;
    }

    long bytesTransferred = 0;
    int filesTransferred = 0;
    UploadDirectoryRecursively(remotePath, localPath, ref filesTransferred, ref bytesTransferred, filter);
  }

  /// <summary>
  /// Per-file upload that mirrors the local tree: each remote directory is created before its files
  /// are sent, and subdirectories follow after the find handle is closed. A directory that cannot
  /// be opened is skipped without a message.
  /// </summary>
  private void UploadDirectoryRecursively(string remotePath, string localPath, ref int filesTransferred, ref long bytesTransferred, FileFilter2 filter)
  {
    List<string> directories = new List<string>();
    FileOperationRunner.FileSystemEntry entry;
    IntPtr handle = FileOperationRunner.FindFirstFile(localPath + "\\*.*", out entry);
    if (handle == new IntPtr(-1))
      return;
    try
    {
      // mkdir runs only after the local directory opened, and its result is not checked, so an
      // existing remote directory is no obstacle.
      m_Connection.RunCommand("mkdir \"" + EscapeForDoubleQuotes(remotePath) + "\"", true, null);
      do
      {
        if (!entry.IsSpecialEntry)
        {
          if ((entry.Attributes & FileAttributes.Directory) != 0)
            directories.Add(entry.FileName);
          else
          {
            string fullPath = Path.Combine(localPath, entry.FileName);
            if (filter == null || filter(fullPath))
            {
              try
              {
                UploadFile(remotePath + "/" + entry.FileName, ref filesTransferred, ref bytesTransferred, fullPath);
              }
              catch (OperationCanceledException)
              {
                throw;
              }
              catch (Exception ex)
              {
                if (MessageLogged != null)
                  MessageLogged(this, "Cannot upload " + fullPath + ": " + ex.Message);
              }
            }
          }
        }
      } while (FileOperationRunner.FindNextFile(handle, out entry));
    }
    finally
    {
      FileOperationRunner.FindClose(handle);
    }

    foreach (string dir in directories)
      UploadDirectoryRecursively(remotePath + "/" + dir, Path.Combine(localPath, dir), ref filesTransferred, ref bytesTransferred, filter);
  }

  public void UploadFile(string remotePath, ref int filesTransferred, ref long bytesTransferred, string localPath)
  {
    // With a skip handler, 'test -f' probes the remote path, and a non-null RunCommand result is
    // taken to mean the file exists.
    if (FileSkipRequested != null && m_Connection.RunCommand("test -f '" + EscapeForSingleQuotes(remotePath) + "'", true, null) != null)
    {
      bool skip = false;
      FileSkipRequested(remotePath, ref skip);
      if (skip)
        return;
    }
    // The local file is opened with FileShare.ReadWrite, so files that other processes hold open
    // for writing can still be read; CreateFile receives the size before the copy starts.
    using (FileStream fs = File.Open(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
    using (SshChannelStream dest = m_Connection.CreateFile(remotePath, fs.Length, default(DateTime), null))
      CopyData(fs, dest, ref filesTransferred, ref bytesTransferred, localPath);
  }

  /// <summary>
  /// Generates a tar archive on the fly into a remote 'tar -xf -' running in remotePath, with
  /// entries produced by WriteTarEntries and headers from TarHeaderWriter. After the entries, 1024
  /// zero bytes (two empty 512-byte tar blocks) end the archive before the input is closed.
  /// </summary>
  private void UploadDirectoryUsingTar(string remotePath, string localPath, FileFilter2 filter, string[] headerMasks)
  {
    RunCommandAndGetExitCode("mkdir -p \"" + EscapeForDoubleQuotes(remotePath) + "\"");
    string cmd = TarCommands.TarExtractCommand(remotePath, false);
    // This all-zero buffer is reused for the padding after each file's data and for the
    // end-of-archive marker.
    byte[] padding = new byte[1024];
    OutputBuffer errors = new OutputBuffer();
    int filesTransferred = 0;
    long bytesTransferred = 0;
    using (ISshChannel channel = channelFactory?.Invoke(cmd) ?? m_Connection.StartCommand(cmd, null, SortOrder2.Ascending))
    {
      channel.ErrorDataReceived += new DataReceivedHandler(errors.Write);
      channel.RedirectStderr = true;
      channel.DataStream.BlockingMode = true;
      WriteTarEntries(new TarHeaderWriter(headerMasks), channel.DataStream, localPath, "", ref filesTransferred, ref bytesTransferred, filter, padding);
      channel.InputStream.Write(padding, 0, 1024);
      channel.CloseInput();
    }
    ReportTransferError(errors);
  }

  /// <summary>
  /// Emits entries for localDir depth-first: the files of this directory first (header, data,
  /// padding), then for each subdirectory a directory header followed by its contents. Member names
  /// are relative and slash-separated, so relativeDir 'src' and file 'a.c' give 'src/a.c', and
  /// top-level names have no prefix. A file that fails is logged and skipped unless the failure is
  /// cancellation.
  /// </summary>
  private void WriteTarEntries(TarHeaderWriter writer, Stream stream, string localDir, string relativeDir, ref int filesTransferred, ref long bytesTransferred, FileFilter2 filter, byte[] padding)
  {
    List<DirectoryEntry> directories = new List<DirectoryEntry>();
    FileOperationRunner.FileSystemEntry entry;
    IntPtr handle = FileOperationRunner.FindFirstFile(localDir + "\\*.*", out entry);
    if (handle == new IntPtr(-1))
      return;

    int paddingSize;
    try
    {
      do
      {
        if (!entry.IsSpecialEntry)
        {
          if ((entry.Attributes & FileAttributes.Directory) != 0)
            directories.Add(new DirectoryEntry { Name = entry.FileName, Timestamp = DateTime.FromFileTime(entry.LastWriteTime) });
          else
          {
            string fullPath = Path.Combine(localDir, entry.FileName);
            if (filter == null || filter(fullPath))
            {
              try
              {
                using (FileStream fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                  string relativePath = relativeDir;
                  if (relativePath != "")
                    relativePath += "/";
                  relativePath += entry.FileName;
                  DateTime timestamp = DateTime.FromFileTimeUtc(entry.LastWriteTime);
                  // The size is read once and passed to CopyData as total, so no more data is
                  // written than the header announces, even if the file grows meanwhile.
                  long size = fs.Length;
                  byte[] header = writer.CreateHeader(relativePath, false, size, timestamp, out paddingSize, false, null);
                  stream.Write(header, 0, header.Length);
                  CopyData(fs, stream, ref filesTransferred, ref bytesTransferred, fullPath, size);
                  // paddingSize, set by CreateHeader, says how many zero bytes follow the data.
                  stream.Write(padding, 0, paddingSize);
                }
              }
              catch (OperationCanceledException)
              {
                throw;
              }
              catch (Exception ex)
              {
                if (MessageLogged != null)
                  MessageLogged(this, "Cannot upload " + fullPath + ": " + ex.Message);
              }
            }
          }
        }
      } while (FileOperationRunner.FindNextFile(handle, out entry));
    }
    finally
    {
      FileOperationRunner.FindClose(handle);
    }

    foreach (DirectoryEntry dir in directories)
    {
      string relativePath = relativeDir;
      if (relativePath != "")
        relativePath += "/";
      relativePath += dir.Name;
      // Directory headers are written as exactly 512 bytes, with no data or padding after them.
      stream.Write(writer.CreateHeader(relativePath, true, 0, dir.Timestamp, out paddingSize, false, null), 0, 512);
      WriteTarEntries(writer, stream, Path.Combine(localDir, dir.Name), relativePath, ref filesTransferred, ref bytesTransferred, filter, padding);
    }
  }
  #endregion

  #region Host to host transfer
  /// <summary>
  /// Pipes 'tar -cf -' output from the source host into 'tar -xf -' on the destination through a
  /// 256 KB buffer and returns the number of archive bytes relayed. The destination directory is
  /// created first, and stderr from both sides goes into one buffer that reaches log after both
  /// channels close. Only the source exit code decides failure, which throws after the log output
  /// has been written.
  /// </summary>
  public static long TransferBetweenHosts(RemoteFileSystem source, string srcPath, RemoteFileSystem destination, string dstPath, DualArgumentHandler<object, string> log)
  {
    string cmdSrc = TarCommands.TarCreateCommand(srcPath, false, "*", null);
    string cmdDst = TarCommands.TarExtractCommand(dstPath, false);
    string dirDst = string.Format("mkdir -p \"{0}\"", EscapeForDoubleQuotes(dstPath));
    long totalBytes = 0;

    destination.RunCommand(dirDst, false, null);
    bool error = false;
    OutputBuffer errors = new OutputBuffer();
    using (ISshChannel src = source.StartCommand(cmdSrc, null, SortOrder2.Ascending))
    {
      src.ErrorDataReceived += new DataReceivedHandler(errors.Write);
      src.RedirectStderr = true;
      src.DataStream.BlockingMode = true;
      using (ISshChannel dst = destination.StartCommand(cmdDst, null, SortOrder2.Ascending))
      {
        dst.ErrorDataReceived += new DataReceivedHandler(errors.Write);
        dst.RedirectStderr = true;
        dst.DataStream.BlockingMode = true;

        byte[] pTemp = new byte[262144];
        for (; ; )
        {
          int nr = src.DataStream.Read(pTemp, 0, pTemp.Length);
          // A zero-byte read marks the end of the source tar stream.
          if (nr == 0)
            break;
          dst.InputStream.Write(pTemp, 0, nr);
          totalBytes += nr;
        }
        // Closing the destination input lets the remote tar see end of input and finish.
        dst.CloseInput();
      }
      error |= src.ExitCode != 0;
    }
    if (log != null)
      using (MemoryStream ms = errors.GetStream())
        if (ms != null)
          using (StreamReader sr = new StreamReader(ms))
          {
            while (!sr.EndOfStream)
            {
              string str = sr.ReadLine();
              if (str == null)
                break;
              log(null, str);
            }
          }
    if (error)
      throw new Exception("Failed to transfer " + srcPath + " to " + dstPath);
    return totalBytes;
  }
  #endregion

  /// <summary>
  /// Growable stderr buffer used as a DataReceivedHandler target: each Write resizes and appends,
  /// and the stream index is ignored.
  /// </summary>
  private class OutputBuffer
  {
    private byte[] m_Data = new byte[0];

    public void Write(object sender, byte[] data, int offset, int count, int streamIndex)
    {
      int oldLength = m_Data.Length;
      Array.Resize(ref m_Data, oldLength + count);
      Array.Copy(data, offset, m_Data, oldLength, count);
    }

    internal MemoryStream GetStream()
    {
      // Returning null when nothing arrived lets callers skip reading entirely.
      if (m_Data.Length == 0)
        return null;
      // The stream wraps the current array; Array.Resize in Write allocates a new one, so later
      // writes do not change a stream already returned.
      return new MemoryStream(m_Data);
    }

    internal void Clear()
    {
      m_Data = new byte[0];
    }
  }

  /// <summary>
  /// Progress snapshot in which FileTotal and BytesTotal are zero whenever no total is known, as in
  /// Scanning and Summary reports.
  /// </summary>
  public struct ProgressInfo
  {
    public readonly ProgressKind Kind;
    public readonly string Path;
    public readonly int FileIndex;
    public readonly int FileTotal;
    public readonly long BytesTransferred;
    public readonly long BytesTotal;

    public ProgressInfo(ProgressKind kind, string path, int fileIndex, int fileTotal, long bytesTransferred, long bytesTotal)
    {
      Kind = kind;
      Path = path;
      FileIndex = fileIndex;
      FileTotal = fileTotal;
      BytesTransferred = bytesTransferred;
      BytesTotal = bytesTotal;
    }
  }

  private class DirectoryEntry
  {
    public string Name;
    public DateTime Timestamp;
  }

  /// <summary>
  /// Summary is raised only by the retry pass of tar downloads.
  /// </summary>
  public enum ProgressKind
  {
    Scanning = 0,
    Transferring = 1,
    Skipped = 2,
    Summary = 3,
    Completed = 4,
  }

  public delegate void ProgressHandler(ProgressInfo info);
  /// <summary>
  /// Returns true for local paths to include; a null filter includes every file.
  /// </summary>
  public delegate bool FileFilter2(string path);
}
