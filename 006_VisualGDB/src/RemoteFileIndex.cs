/*
 * Exposes a remote host's file system under a URL prefix: URL paths are turned into host paths,
 * and reads, writes, listings and searches run as shell tools (stat, find, fgrep, mv) or transfer
 * calls over a target connection. Two ConnectionHolder instances split the work: the main one
 * serves transfers, existence checks, moves and searches, while the search one serves stat queries
 * and the downloads in OpenFile. Each holder opens its connection on first use and reopens it once
 * when an action throws. Stat output comes back as prefixed, pipe-separated lines that
 * ParseStatEntry turns into FileStat records. Transfers, listings and errors are counted in
 * StatCounter objects that Metrics reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDBExtensibility;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;
using System.Threading;
using ZalmeZa.Commands;
using VisualGDB.WPF;
using GalleRio.CppEngine;

class RemoteFileIndex : IDisposable, IFileSystemEditor, FileSystemProvider, IRemoteFSServerStatisticsProvider
{
	readonly ConnectionHolder _mainConnection, _searchConnection;
	public readonly string UrlPrefix;
	/// <summary>
	/// Marks the stat lines this class asked for, so ParseStatEntry can skip any other output such
	/// as warnings.
	/// </summary>
	const string RemoteQueryPrefix = "DRAVIDOR_STATENTRY:";

	/// <summary>
	/// Count, time and value of the most recent event of one kind; Record is not locked, so
	/// concurrent callers can race on Count.
	/// </summary>
	class StatCounter
	{
		public string LastValue;
		public DateTime LastTime;
		public int Count;
		public string Summary => RemoteFSServerStatisticalMetric.FormatCountAndTime(Count, LastTime);

		public void Record(string path)
		{
			LastValue = path;
			LastTime = DateTime.Now;
			Count++;
		}
	}

	class RemoteFsStatistics
	{
		public readonly StatCounter LoadedFiles = new StatCounter(), SavedFiles = new StatCounter(), RequestedFiles = new StatCounter(), ListedDirectories = new StatCounter(), Errors = new StatCounter();
	}
	/// <summary>
	/// Shared by all operations; each one records its success or failure message here.
	/// </summary>
	RemoteFsStatistics _statistics = new RemoteFsStatistics();

	public RemoteFileIndex(RemoteHostSettings settings)
	{
		// Every URL this class accepts or returns starts with this qualifier; the rest is the
		// host-side Unix path.
		UrlPrefix = settings.GetURLQualifier("vkrnl");
		_mainConnection = new ConnectionHolder(settings);
		// Stat queries and file reads use their own connection, so they do not wait on the main
		// connection's lock.
		_searchConnection = new ConnectionHolder(settings);
	}

	/// <summary>
	/// Clients start in the host's root, addressed through the URL prefix.
	/// </summary>
	public string DefaultWorkingFolder => UrlPrefix + "/";

	public event EventHandler<EntryChangedEventArgs> StatReceived;

	public event Action<ThreadStart> ThreadStartRequested;

	/// <summary>
	/// With no subscriber the callback is dropped and never runs.
	/// </summary>
	public void RequestThreadStart(ThreadStart callback)
	{
		ThreadStartRequested?.Invoke(callback);
	}

	public void Dispose()
	{
		_mainConnection.Dispose();
		_searchConnection.Dispose();
	}

	/// <summary>
	/// Builds a URL from a relative Windows path by prepending the prefix to its Unix form, the
	/// reverse of ConvertURLToLocalPath.
	/// </summary>
	public string ReadText(string relativeWindowsPath)
	{
		return UrlPrefix + PathHelper.ToUnixPath(relativeWindowsPath);
	}

	/// <summary>
	/// Strips the prefix, e.g. prefix + "/src/a.c" gives "/src/a.c"; a path without the prefix
	/// throws instead of being read as a local path.
	/// </summary>
	string ConvertURLToLocalPath(string path)
	{
		if (!path.StartsWith(UrlPrefix))
			throw new Exception(path + " does not start with " + UrlPrefix);
		return path.Substring(UrlPrefix.Length);
	}

	/// <summary>
	/// Single-quotes for a POSIX shell; an embedded quote closes, escapes and reopens, so it's
	/// becomes 'it'\''s', and null becomes ''.
	/// </summary>
	static string QuoteArgument(string argument) => "'" + (argument ?? "").Replace("'", "'\\''") + "'";

	/// <summary>
	/// Downloads the remote file at path into targetPath over the main connection and counts it as
	/// a loaded file.
	/// </summary>
	public void RenameFile(string path, string targetPath)
	{
		var localPath = ConvertURLToLocalPath(path);

		try
		{
			// A failed download throws with the message from TryDownload, so the error counter and
			// the caller both see it.
			_mainConnection.Execute<int>(c => { if (!c.TryDownload(localPath, targetPath, out string tmp, null)) throw new Exception(tmp); return 0; });
			this._statistics.LoadedFiles.Record(localPath);
		}
		catch (Exception ex)
		{
			_statistics.Errors.Record(ex.Message);
			throw;
		}
	}

	public void CopyFile(string sourcePath, string path)
	{
		try
		{
			var localPath = ConvertURLToLocalPath(path);
			// Uploads sourcePath to the remote file named by path; a false result becomes an
			// exception.
			_mainConnection.Execute<int>(c =>
			{
				if (!c.UploadPair(localPath, sourcePath, null))
					throw new Exception("Failed to save " + localPath + " on " + c.RemoteSettings.HostName + ". Please check the file permissions.");
				return 0;
			});

			var statName = PathHelper.GetFileName(localPath);
			// Stats every entry of the file's directory, not the file alone, and then picks the
			// matching name below.
			List<string> rawOutput = _searchConnection.Execute(c => c.ExecuteLines("stat", StatArgsForDir(statName), PathHelper.GetDirectoryName(localPath), ModifiedEnvirionment.ForceEnglishLanguage, -1, true));
			if (rawOutput == null)
				Logger.Logger4.Log("Failed to query stat for " + statName);
			else
			{
				var entry = rawOutput.Select(ParseStatEntry).FirstOrDefault(x => x.Name == statName);
				// A default FileStat has a null Name, so this tells a found record from no match.
				if (entry.Name != null)
					StatReceived?.Invoke(this, new EntryChangedEventArgs { Path = PathHelper.GetDirectoryName(path), Info = entry });
				else
					Logger.Logger4.Log("Failed to locate stat record for " + statName);
			}

			_statistics.SavedFiles.Record(localPath);
		}
		catch (Exception ex)
		{
			_statistics.Errors.Record(ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Adds the seconds to FileSnapshot.UnixEpoch and returns the result as a Windows file time;
	/// "60" gives the epoch plus one minute. int.Parse limits the input to the int range.
	/// </summary>
	static ulong ConvertEpochTime(string time)
	{
		var t = FileSnapshot.UnixEpoch;
		t = t.AddSeconds(int.Parse(time));
		return (ulong)t.ToFileTime();
	}

	/// <summary>
	/// The argument is ignored: every call stats "*" in the working directory, following symlinks
	/// (-L), with six |-separated fields after the marker.
	/// </summary>
	static string StatArgsForDir(string path) => "* -L -c \"DRAVIDOR_STATENTRY:%n|%F|%s|%i|%d|%Y\"";

	/// <summary>
	/// Lines without the marker, or with a name holding '|' so the split does not give exactly six
	/// parts, yield a default FileStat with a null Name. E.g. "DRAVIDOR_STATENTRY:a.c|regular
	/// file|120|42|2049|60" gives Size 120, LastAccessTime 42 (the inode), CreationTime the fixed
	/// high bits OR 2049 (the device), and LastWriteTime from 60.
	/// </summary>
	static FileStat ParseStatEntry(string line)
	{
		if (!line.StartsWith(RemoteQueryPrefix))
			return default(FileStat);
		line = line.Substring(RemoteQueryPrefix.Length);
		var parts = line.Split(new[] {'|' });
		if (parts.Length != 6)
			return default(FileStat);
		return new FileStat
		{
			Name = parts[0],
			Size = parts[1] == "directory" ? 0xFFFFFFFFFFFFFFFEUL : ulong.Parse(parts[2]),
			CreationTime = 0x4244475600000000UL | ulong.Parse(parts[4]),
			LastAccessTime = ulong.Parse(parts[3]),
			LastWriteTime = ConvertEpochTime(parts[5]),
		};
	}

	/// <summary>
	/// One group per input path, in input order; a path without the prefix or with no stat output
	/// keeps its Name and null Items.
	/// </summary>
	public ProjectGroup2[] GetFileStats(string[] paths)
	{
		var result = new ProjectGroup2[paths.Length];

		for (int i = 0; i < result.Length; i++)
		{
			result[i].Name = paths[i];
			try
			{
				if (!result[i].Name.StartsWith(UrlPrefix))
					continue;
				var path = result[i].Name.Substring(UrlPrefix.Length);
				// The bare prefix stands for the host root.
				if (path == "")
					path = "/";

				// The directory is passed as working directory, so the "*" glob lists its entries
				// by name.
				List<string> rawOutput = _searchConnection.Execute(c => c.ExecuteLines("stat", StatArgsForDir("*"), path, ModifiedEnvirionment.ForceEnglishLanguage, -1, false));
				if (rawOutput == null)
					continue;

				result[i].Items = rawOutput.Select(ParseStatEntry).Where(x => x.Name != null).ToArray();
			}
			catch (Exception ex)
			{
				_statistics.Errors.Record(ex.Message);
				var realEx = MessageDialogs.UnwrapException(ex);
				// Connection failures wrap the real cause, so it is unwrapped before the
				// cancellation check.
				if (realEx is HostConnectionException)
					realEx = realEx.InnerException ?? realEx;
				// A cancel stops the whole loop; the groups not yet reached keep a null Name,
				// while other errors only skip the current path.
				if ((MessageDialogs.UnwrapException(realEx) is SSHConnectionCanceledException) || (realEx is OperationCanceledException))
					break;
			}
		}

		// Only the last path of the batch is stored as the last listed directory.
		if (paths.Length > 0)
			this._statistics.ListedDirectories.Record(paths.Last());

		return result;
	}

	public FileContentResult OpenFile(string path)
	{
		try
		{
			if (!path.StartsWith(UrlPrefix))
				throw new Exception("Unexpected path: " + path);

			string localPath = path.Substring(UrlPrefix.Length);

			// Asks stat for name and modification time, so LastModified describes the file just
			// before its bytes are fetched.
			var rawOutput = _searchConnection.Execute(c => c.ExecuteLines("stat", QuoteArgument(localPath) + " -L -c \"%n|%Y\"", null, ModifiedEnvirionment.ForceEnglishLanguage, -1, true));
			var statEntry = rawOutput?.FirstOrDefault(i => i.Contains("|"));
			if (statEntry == null)
				throw new Exception("Failed to query file stat for " + path);

			var contents = _searchConnection.Execute(c => c.DownloadBytes(localPath));
			_statistics.RequestedFiles.Record(path);

			// Field 1 of "name|seconds" is the modification time in seconds since the epoch.
			return new FileContentResult { Contents = contents, LastModified = ConvertEpochTime(statEntry.Split(new[] {'|' })[1]) };
		}
		catch (Exception ex)
		{
			_statistics.Errors.Record(ex.Message);
			throw;
		}
	}

	/// <summary>
	/// Only reports whether the path lies under the prefix; nothing is deleted on the host.
	/// </summary>
	public bool DeleteFile(string path)
	{
		return path?.StartsWith(UrlPrefix) == true;
	}

	/// <summary>
	/// A new array is built on each read, so it always reflects the current counters.
	/// </summary>
	public RemoteFSServerStatisticalMetric[] Metrics => new[]
	{
		new RemoteFSServerStatisticalMetric("Files loaded from VS", _statistics.LoadedFiles.Summary),
		new RemoteFSServerStatisticalMetric("Last loaded file", _statistics.LoadedFiles.LastValue),
		new RemoteFSServerStatisticalMetric("Files saved from VS", _statistics.SavedFiles.Summary),
		new RemoteFSServerStatisticalMetric("Last saved file", _statistics.SavedFiles.LastValue),
		new RemoteFSServerStatisticalMetric("Files requested by Clang", _statistics.RequestedFiles.Summary),
		new RemoteFSServerStatisticalMetric("Last requrested file", _statistics.RequestedFiles.LastValue),
		new RemoteFSServerStatisticalMetric("Directories listed for Clang", _statistics.ListedDirectories.Summary),
		new RemoteFSServerStatisticalMetric("Last listed directory", _statistics.ListedDirectories.LastValue),
		new RemoteFSServerStatisticalMetric("Total errors", _statistics.Errors.Summary),
		new RemoteFSServerStatisticalMetric("Last error", _statistics.Errors.LastValue),
	};
	public string RootDirectory => this.UrlPrefix + "/";

	public bool FileExists(string path)
	{
		string localPath = ConvertURLToLocalPath(path);
		return _mainConnection.Execute(c => c.PathExists(localPath));
	}

	public void CreateFolder(string path)
	{
		string localPath = ConvertURLToLocalPath(path);
		// Throws when the path is not a directory on the host; nothing is created.
		if (!_mainConnection.Execute(c => c.IsDirectory(localPath)))
			throw new Exception("Failed to delete " + localPath);
	}

	public void CreateDirectory(string path)
	{
		string localPath = ConvertURLToLocalPath(path);
		if (!_mainConnection.Execute(c => c.SubscribeOutput(localPath, null)))
			throw new Exception("Failed to create " + localPath);
	}

	public void WriteText(string oldPath, string newPath)
	{
		string localPath = ConvertURLToLocalPath(oldPath), localPath2 = ConvertURLToLocalPath(newPath);
		// Moves the file with the host's mv, with both paths quoted so spaces and quotes survive
		// the shell.
		if (!_mainConnection.Execute(c => c.Succeeds("mv", $"{QuoteArgument(localPath)} {QuoteArgument(localPath2)}", null, null, null, -1, CommandFlags.None)))
			throw new Exception("Failed to rename " + localPath + " to " + localPath2);
	}

	public string[] ListFiles(string directory)
	{
		List<string> rawOutput = null;
		// The directory is passed to find as given, not converted from a URL.
		int exitCode = _mainConnection.Execute(c =>
		{
			// If Execute retries on a fresh connection, rawOutput is replaced by the second run's
			// output.
			rawOutput = c.ExecuteCapture(out int code, "find", $"-L {QuoteArgument(directory)} -type f", null, null, -1, false, CommandFlags.None, null);
			return code;
		});
		if (exitCode != 0)
			throw new Exception($"Failed to list {directory}: 'find' exited with code {exitCode}");
		var result = rawOutput?.ToArray();
		if (result == null)
			throw new Exception("Failed to list contents of " + directory);
		return result;
	}

	/// <summary>
	/// With no extensions at all, neither search runs and the result is empty.
	/// </summary>
	public string[] FindFiles(string directory, string searchArguments, IEnumerable<string> extensions)
	{
		string localDirectory = ConvertURLToLocalPath(directory);
		var args = new StringBuilder();

		bool hasRealExtensions = false, hasAllExtensions = false;
		string baseArgs = "-R -w " + QuoteArgument(searchArguments) + " ";
		args.Append(baseArgs);
		foreach (var ext in extensions)
		{
			// "*.c", ".c" and "c" all give "c"; "*" or "*." give "" and request files of any type.
			var e = ext.TrimStart('*', '.');
			if (e == "")
				hasAllExtensions = true;
			else
			{
				hasRealExtensions = true;
				args.Append(" --include=" + QuoteArgument("*." + e));
			}
		}

		// A set, so a file matched many times or by both passes appears once.
		var raw = new HashSet<string>();
		_mainConnection.Execute<int>(c =>
		{
			IVisualGDBTarget target = c;
			var parameters = new ProcessLaunchParameters { Executable = "fgrep", Arguments = args.ToString(), WorkingDirectory = localDirectory };
			if (hasRealExtensions)
				ParseGrepOutput(raw, target.RunCommandSynchronously(parameters, -1).Output);
			if (hasAllExtensions)
			{
				// The second pass excludes every name with a dot, so it adds only extensionless
				// files to the first pass's results.
				parameters.Arguments = baseArgs + " --exclude=\"*.*\"";
				ParseGrepOutput(raw, target.RunCommandSynchronously(parameters, -1).Output);
			}
			return 0;
		});
		return raw.ToArray();
	}

	/// <summary>
	/// Keeps the text before the first ':' of each grep line, which is the file path; lines that
	/// yield no key are skipped.
	/// </summary>
	private static void ParseGrepOutput(HashSet<string> output, string[] lines)
	{
		foreach (var l in lines.EnsureNotNull())
		{
			var parts = SizeFormatter.SplitAtFirst(l, ':', null, null);
			if (parts.Key != null)
				output.Add(parts.Key);
		}
	}

	private class ConnectionHolder : IDisposable
	{
		readonly RemoteHostSettings _settings;
		TargetController _connection;
		readonly object _lock = new object();

		public ConnectionHolder(RemoteHostSettings settings)
		{
			_settings = settings;
		}

		public void Dispose()
		{
			_connection?.Dispose();
		}

		/// <summary>
		/// Runs action under the lock, so calls on one holder never overlap; if the open connection
		/// throws, it is discarded and action runs once more on a new one, so the action's side
		/// effects can happen twice.
		/// </summary>
		public T Execute<T>(Func<TargetController, T> action)
		{
			lock (_lock)
			{
				if (_connection != null)
				{
					try
					{
						return action(_connection);
					}
					catch
					{
						//Retry below with a fresh connection
					}
				}

				_connection?.Dispose();
				try
				{
					_connection = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(_settings, AccessFlags8.Read, null);
				}
				catch (Exception ex)
				{
					// A failure to open becomes a HostConnectionException naming the host, which
					// GetFileStats unwraps.
					throw new HostConnectionException(_settings?.HostName, MessageDialogs.UnwrapException(ex));
				}
				return action(_connection);
			}
		}
	}

	private class HostConnectionException : Exception
	{
		public HostConnectionException(string host, Exception innerException)
			: base("Failed to connect to " + host + ": " + innerException.Message, innerException)
		{
		}
	}
}
