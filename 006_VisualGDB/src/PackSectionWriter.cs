using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Fills one section of a kernel pack with the files that a sync brings to the local disk. The
/// sync engine uses it as its view of the local file system: everything goes through to the
/// disk, and each file that the engine closes after writing it is also added to the section,
/// under its path relative to the sync's local folder (below Subdirectory when one is given).
/// Disposing the writer completes the section with the storage options it was opened with.
/// </summary>
public class PackSectionWriter : IBuildGraphService, IDisposable
{
	readonly IndexedStorageWriter _Section;
	readonly IndexedStorageWriter.ObjectStorageOptions _Options;
	readonly string _Subdirectory;
	readonly HashSet<string> _StoredFiles = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
	readonly List<FileSystemWatcher> _Watchers = new List<FileSystemWatcher>();
	string _LocalRoot;
	bool _Completed;

	/// <summary>
	/// Writes an indexed archive into the section stream; the archive's pieces are staged in
	/// temporary files that go away when closed.
	/// </summary>
	public PackSectionWriter(Stream section, IndexedStorageWriter.ObjectStorageOptions options, string subdirectory)
	{
		if (section == null)
			throw new ArgumentNullException(nameof(section));
		_Section = new IndexedStorageWriter(section, new TemporaryFiles());
		_Options = options;
		_Subdirectory = string.IsNullOrEmpty(subdirectory) ? null : subdirectory.Replace('\\', '/').Trim('/');
	}

	/// <summary>
	/// Starts a sync: the plan's local folder becomes the root that stored paths are relative to.
	/// </summary>
	public void Attach(DeploymentPlan plan)
	{
		if (plan.Target == null)
			throw new ArgumentException("The sync plan names no local folder", nameof(plan));
		_LocalRoot = Path.GetFullPath(plan.Target).TrimEnd('\\', '/');
	}

	/// <summary>Removes a local file or folder that the sync no longer wants.</summary>
	public void Detach(InstallPath path)
	{
		if (Directory.Exists(path.FullPath))
			FileOperationRunner.DeleteTree(path, entry => { });
		else if (File.Exists(path.FullPath))
			File.Delete(path.FullPath);
	}

	public IEnumerable<FileOperationRunner.FileSystemEntry> GetDependencies(InstallPath path, bool recursive)
	{
		if (!Directory.Exists(path.FullPath))
			return new FileOperationRunner.FileSystemEntry[0];
		return FileOperationRunner.Enumerate(path, recursive);
	}

	/// <summary>Returns the path in its full, normalized form.</summary>
	public InstallPath Clone(InstallPath path) => InstallPath.FromPath(path.FullPath);

	/// <summary>The size and UTC file time of a local file.</summary>
	public FileOperationRunner.RemoteOperation Load(InstallPath path)
	{
		var info = new FileInfo(path.FullPath);
		if (!info.Exists)
			throw new FileNotFoundException("Local file not found", path.FullPath);
		return new FileOperationRunner.RemoteOperation(info.Length, info.LastWriteTimeUtc.ToFileTimeUtc());
	}

	/// <summary>
	/// Makes sure a local folder exists when create is set. With force, a file standing where the
	/// folder should be is removed first.
	/// </summary>
	public void Initialize(InstallPath path, bool create, bool force = false)
	{
		if (!create)
			return;
		if (force && File.Exists(path.FullPath))
			File.Delete(path.FullPath);
		Directory.CreateDirectory(path.FullPath);
	}

	/// <summary>
	/// Called when the sync has finished writing a local file: the file is added to the section.
	/// A file outside the sync's local folder, or one already stored, is left out.
	/// </summary>
	public void Close(InstallPath path)
	{
		if (_Completed)
			throw new ObjectDisposedException(nameof(PackSectionWriter));

		var info = new FileInfo(path.FullPath);
		if (!info.Exists)
			return;

		string name = GetEntryName(info.FullName);
		if (name == null || !_StoredFiles.Add(name))
			return;

		using (var source = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
		using (IEntryStream entry = _Section.OpenEntryStream(name, info.LastWriteTimeUtc))
		{
			byte[] buffer = new byte[65536];
			int done;
			while ((done = source.Read(buffer, 0, buffer.Length)) > 0)
				entry.ReadBlock(buffer, 0, done);
		}
	}

	public FileOperationRunner.DirectoryHandle Open(InstallPath path)
	{
		if (!Directory.Exists(path.FullPath))
			throw new DirectoryNotFoundException("Local folder not found: " + path.FullPath);
		return new FileOperationRunner.DirectoryHandle(path);
	}

	public void Subscribe(InstallPath path, string filter, bool recursive, FileOperationRunner.WatchOptions options, Action<FileSystemItem> callback)
	{
		var watcher = new FileSystemWatcher(path.FullPath, string.IsNullOrEmpty(filter) ? "*" : filter)
		{
			IncludeSubdirectories = recursive,
			NotifyFilter = (NotifyFilters)options,
		};
		// Type carries the kind of change (WatcherChangeTypes), Value the full path.
		FileSystemEventHandler handler = (s, e) => callback(new FileSystemItem { Type = (int)e.ChangeType, Value = e.FullPath });
		watcher.Changed += handler;
		watcher.Created += handler;
		watcher.Deleted += handler;
		watcher.Renamed += (s, e) => callback(new FileSystemItem { Type = (int)e.ChangeType, Value = e.FullPath });
		watcher.EnableRaisingEvents = true;
		lock (_Watchers)
			_Watchers.Add(watcher);
	}

	public FileOperationRunner.CompositeOperation Compose(InstallPath path) => new FileOperationRunner.CompositeOperation(path);

	string GetEntryName(string fullPath)
	{
		if (_LocalRoot == null)
			return null;
		if (!fullPath.StartsWith(_LocalRoot + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase) &&
			!fullPath.StartsWith(_LocalRoot + "/", StringComparison.InvariantCultureIgnoreCase))
			return null;

		string relative = fullPath.Substring(_LocalRoot.Length + 1).Replace('\\', '/');
		return _Subdirectory == null ? relative : _Subdirectory + "/" + relative;
	}

	class TemporaryFiles : IStreamProvider
	{
		public Stream OpenStream() => new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
	}

	/// <summary>Completes the section; nothing can be added after this.</summary>
	public void Dispose()
	{
		lock (_Watchers)
		{
			foreach (var watcher in _Watchers)
				watcher.Dispose();
			_Watchers.Clear();
		}

		if (_Completed)
			return;
		_Completed = true;
		_Section.Finish(_Options);
		_Section.Dispose();
	}
}
