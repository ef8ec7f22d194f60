/*
 * Tracks files by size and modification time and runs file-system operations on local or remote
 * targets through one interface. LocalFileSystem wraps System.IO calls in deferred operations that
 * run only when Compute is called. The extension methods then call Compute at once and turn
 * exceptions into logged default values, false, or an out error. The path helpers pick PathUtils
 * or PathHelper by IsLocal, so local paths follow Windows rules and remote ones follow
 * slash-separated rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MeldeTia.Tools;

/// <summary>
/// Immutable pair of size and last-write time, built from a local stat or from parsed remote stat
/// output.
/// </summary>
public class FileSnapshot
{
	/// <summary>
	/// File size in bytes.
	/// </summary>
	public readonly long Size;

	/// <summary>
	/// Last file modification time.
	/// </summary>
	public readonly DateTime ModifiedTime;

	public FileSnapshot(long length, DateTime modifiedDate)
	{
		Size = length;
		ModifiedTime = modifiedDate;
	}

	/// <summary>
	/// DateTimeKind is Unspecified. Every seconds-since-epoch conversion in these files subtracts
	/// from or adds to this value.
	/// </summary>
	public static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, 0);

	/// <summary>
	/// True only when the sizes match and both times fall in the same whole second after UnixEpoch.
	/// A null other gives false.
	/// </summary>
	public bool HasSameModifiedTime(FileSnapshot other)
	{
		if (other == null)
			return false;

		if (Size != other.Size)
			return false;

		var delta = ModifiedTime - UnixEpoch;
		// The int cast truncates the fraction, so 12.3 s and 12.9 s both become 12 and compare
		// equal. DateTime subtraction ignores Kind, so both times must already be in the same
		// zone.
		int my = (int)delta.TotalSeconds;
		delta = other.ModifiedTime - UnixEpoch;
		int theirs = (int)delta.TotalSeconds;
		return my == theirs;

	}
}

static class FileSystemExtensions
{
	/// <summary>
	/// Runs the operation on the calling thread. On any exception it logs and returns default(T):
	/// false for bool and null for FileSnapshot or arrays.
	/// </summary>
	public static T RunOrDefault<T>(this IAsyncOperation2<T> l)
	{
		try
		{
			return l.Compute();
		}
		catch (Exception ex)
		{
			Logger.DefaultLog.ReportException(ex, "failed to run FS operation");
			return default(T);
		}
	}
	/// <summary>
	/// Same as RunOrDefault, but also passes the exception out; error is null after a successful
	/// run.
	/// </summary>
	public static T RunWithError<T>(this IAsyncOperation2<T> l, out Exception error)
	{
		try
		{
			error = null;
			return l.Compute();
		}
		catch (Exception ex)
		{
			Logger.DefaultLog.ReportException(ex, "failed to run FS operation");
			error = ex;
			return default(T);
		}
	}
	/// <summary>
	/// Returns false both when the file is absent and when the check itself fails.
	/// </summary>
	public static bool FileExists(this IRemoteFileOps sf, string filename)
	{
		return sf.CheckFileExists(filename).RunOrDefault();
	}
	public static FileSnapshot GetFileInfo(this IRemoteFileOps sf, string filename)
	{
		return sf.StatFile(filename).RunOrDefault();
	}
	/// <summary>
	/// For Unit operations where only success matters: it returns false and logs the error instead
	/// of throwing.
	/// </summary>
	public static bool TryRun(this IAsyncOperation2<Unit> l)
	{
		try
		{
			l.Compute();
			return true;
		}
		catch (Exception ex)
		{
			Logger.DefaultLog.ReportException(ex, "failed to run FS operation");
			return false;
		}
	}

	/// <summary>
	/// A relative path returns false before any check runs, so callers can't probe relative to an
	/// unknown working directory.
	/// </summary>
	public static bool DirectoryExists(this IRemoteFileOps s, string path)
	{
		if (s.IsLocal)
			return PathUtils.IsAbsolute(path) && s.CheckDirectoryExists(path).RunOrDefault();
		else
			return !PathHelper.IsRelative(path) && s.CheckDirectoryExists(path).RunOrDefault();
	}

	public static string CombinePath(this IRemoteFileOps s, string folder, string fileName)
	{
		if (s.IsLocal)
			return PathUtils.Combine(new string[] { folder, fileName });
		else
			return PathHelper.Combine(folder, fileName);
	}

	public static string NormalizePath(this IRemoteFileOps s, string path)
	{
		if (s.IsLocal)
			return PathUtils.Normalize(path);
		else
			return PathHelper.Normalize(path);
	}
}

/// <summary>
/// Implements the remote-operations interface for the local machine. IsLocal is true, so the
/// extension helpers use Windows path rules.
/// </summary>
class LocalFileSystem : IRemoteFileOps
{
	public bool IsLocal
	{
		get
		{
			return true;
		}
	}

	private static FuncOperation<T> Wrap<T>(Func<T> func) => new FuncOperation<T>(func);

	/// <summary>
	/// Adapts a void action to the Unit-returning operation type; the result is always
	/// default(Unit).
	/// </summary>
	private static FuncOperation<Unit> Action2(Action action) => new FuncOperation<Unit>(() => { action(); return default(Unit); });

	/// <summary>
	/// A missing file throws IOException inside Compute; through GetFileInfo that becomes null.
	/// FileShare.ReadWrite lets the length be read while another process still has the file open
	/// for writing.
	/// </summary>
	public IAsyncOperation2<FileSnapshot> StatFile(string filename)
	{
		return Wrap(() =>
		{
			if (!File.Exists(filename))
				throw new IOException(filename + " does not exist");
			using (var stm = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				return new FileSnapshot(stm.Length, File.GetLastWriteTimeUtc(filename));
		});
	}

	public IAsyncOperation2<Unit> SetFileTime(string filename, DateTime value)
	{
		return Action2(() =>
		{
			if (!File.Exists(filename))
				throw new IOException(filename + " does not exist");
			File.SetLastWriteTimeUtc(filename, value);
		});
	}

	public IAsyncOperation2<Unit> CreateDirectory(string name)
	{
		return Action2(() => Directory.CreateDirectory(name));
	}

	/// <summary>
	/// A directory that does not exist counts as success, and nothing is thrown.
	/// </summary>
	public IAsyncOperation2<Unit> DeleteDirectory(string name)
	{
		return Action2(() =>
		{
			if (Directory.Exists(name))
				FileHelper.DeleteFiles(name, Path.GetTempPath(), false);
		});
	}

	/// <summary>
	/// A file that does not exist counts as success, which differs from the shell version's plain
	/// rm.
	/// </summary>
	public IAsyncOperation2<Unit> DeleteFile(string filename)
	{
		return Action2(() =>
		{
			if (File.Exists(filename))
				File.Delete(filename);
		});
	}

	public IAsyncOperation2<bool> CheckFileExists(string filename)
	{
		return Wrap(() => File.Exists(filename));
	}

	public IAsyncOperation2<bool> CheckDirectoryExists(string name)
	{
		return Wrap(() => Directory.Exists(name));
	}

	/// <summary>
	/// Converts each entry's FILETIME to whole seconds since UnixEpoch, the same unit that the
	/// shell listing and stat %Y produce.
	/// </summary>
	public IAsyncOperation2<RemoteDirectoryReader.StatEntry[]> ListDirectory(string path, AccessFlags6 flags)
	{
		return Wrap(() =>
		{
			var dir = InstallPath.FromPath(path);
			var entries = new List<RemoteDirectoryReader.StatEntry>();
			foreach (FileOperationRunner.FileSystemEntry entry in FileOperationRunner.Enumerate(dir, false))
			{
				entries.Add(new RemoteDirectoryReader.StatEntry
				{
					Name = entry.Name,
					Size = entry.Size,
					Kind = entry.HasAttribute(FileAttributes.Directory) ? RemoteDirectoryReader.EntryKind.Directory : RemoteDirectoryReader.EntryKind.RegularFile,
					ModifiedTime = (int)(DateTime.FromFileTimeUtc(entry.LastWriteTime) - FileSnapshot.UnixEpoch).TotalSeconds
				});
			}
			return entries.ToArray();
		});
	}

	public static readonly LocalFileSystem Instance = new LocalFileSystem();

	/// <summary>
	/// Initialize only sets IsDone; the work itself happens in Compute.
	/// </summary>
	private abstract class DeferredOperation<T> : IAsyncOperation2<T>
	{
		public abstract T Compute();

		protected bool IsDone { get; private set; }

		public event Action<ReceiveSource, string> Notified;

		public void Initialize()
		{
			IsDone = true;
		}
	}

	/// <summary>
	/// Keeps the delegate and calls it again on every Compute, so computing twice repeats the file
	/// operation.
	/// </summary>
	private class FuncOperation<T> : DeferredOperation<T>
	{
		private Func<T> func;

		public FuncOperation(Func<T> func)
		{
			this.func = func;
		}

		public override T Compute()
		{
			return func();
		}
	}
}
