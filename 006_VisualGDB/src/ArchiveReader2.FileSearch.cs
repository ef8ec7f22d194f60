using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public partial class ArchiveReader2
{
	/// <summary>
	/// The files of the archive under one folder, those whose path (relative to that folder) the
	/// filter accepts, seen as a read-only file system by the synchronization engine: folders are
	/// listed, files stated and links resolved as on disk. Paths are archive paths ('/' or '\'
	/// separated). The archive cannot be written, and its files are read through the archive
	/// itself, so the members that create, attach or open files for copying refuse.
	/// </summary>
	class FileSearch : IBuildGraphService
	{
		readonly ArchiveReader2 _Archive;
		readonly string _Root;
		readonly Predicate<string> _Filter;

		public FileSearch(ArchiveReader2 archive, string root, Predicate<string> filter)
		{
			_Archive = archive;
			_Root = StorageFormat.NormalizePath(root ?? "");
			_Filter = filter;
		}

		static string ArchivePath(InstallPath path) => StorageFormat.NormalizePath((path.FullPath ?? "").Replace('\\', '/'));

		ArchiveEntry Find(InstallPath path, bool followLinks)
		{
			var options = followLinks ? SearchOptions.Default : SearchOptions.None;
			return _Archive.FindEntry(ArchivePath(path), options) ?? throw new FileNotFoundException("No such entry in the archive", path.FullPath);
		}

		bool Accepts(string pathUnderDirectory, string directory)
		{
			if (_Filter == null)
				return true;
			string full = directory.Length == 0 ? pathUnderDirectory : directory + "/" + pathUnderDirectory;
			string relative = _Root.Length > 0 && full.StartsWith(_Root + "/") ? full.Substring(_Root.Length + 1) : full;
			return _Filter(relative);
		}

		static FileOperationRunner.FileSystemEntry ToEntry(ArchiveEntry entry, string name)
		{
			FileAttributes attributes;
			if (entry is LinkEntry link)
				attributes = FileAttributes.ReparsePoint | (link.IsLink ? FileAttributes.Directory : FileAttributes.Normal);
			else if (entry is DirectoryEntry)
				attributes = FileAttributes.Directory;
			else
				attributes = FileAttributes.Normal | FileAttributes.ReadOnly;
			return new FileOperationRunner.FileSystemEntry
			{
				Name = name,
				Attributes = attributes,
				Size = entry is DirectoryEntry ? 0 : entry.Size,
				LastWriteTime = entry.LastModified.ToFileTimeUtc(),
			};
		}

		/// <summary>
		/// The entries of the folder (names relative to it, as on disk), those of its subfolders too
		/// when recursive is set; links are listed but not descended into.
		/// </summary>
		public IEnumerable<FileOperationRunner.FileSystemEntry> GetDependencies(InstallPath path, bool recursive)
		{
			string directory = ArchivePath(path);
			var folder = Find(path, true) as DirectoryEntry ?? throw new DirectoryNotFoundException(path.FullPath + " is not a folder of the archive");
			var pending = new Queue<KeyValuePair<string, DirectoryEntry>>();
			pending.Enqueue(new KeyValuePair<string, DirectoryEntry>("", folder));
			while (pending.Count > 0)
			{
				var current = pending.Dequeue();
				foreach (var child in current.Value.Children)
				{
					string name = current.Key.Length == 0 ? child.Name : Path.Combine(current.Key, child.Name);
					if (!Accepts(name.Replace('\\', '/'), directory))
						continue;
					yield return ToEntry(child, name);
					if (recursive && child is DirectoryEntry subfolder)
						pending.Enqueue(new KeyValuePair<string, DirectoryEntry>(name, subfolder));
				}
			}
		}

		/// <summary>The path a link points to (with links on the way resolved); other entries give their own path.</summary>
		public InstallPath Clone(InstallPath path)
		{
			var target = _Archive.FindEntry(ArchivePath(path), SearchOptions.FollowLinks | SearchOptions.ResolveDirectoryLinks) ?? throw new FileNotFoundException("The link does not lead to an entry of the archive", path.FullPath);
			return new InstallPath(target.CanonicalName);
		}

		/// <summary>The size and time of the entry, as the synchronization compares them.</summary>
		public FileOperationRunner.RemoteOperation Load(InstallPath path)
		{
			var entry = Find(path, true);
			return new FileOperationRunner.RemoteOperation(ToEntry(entry, entry.Name));
		}

		public FileOperationRunner.DirectoryHandle Open(InstallPath path)
		{
			if (!(Find(path, true) is DirectoryEntry))
				throw new DirectoryNotFoundException(path.FullPath + " is not a folder of the archive");
			return new FileOperationRunner.DirectoryHandle(path);
		}

		/// <summary>Opening holds nothing (the archive stays open with its reader), so there is nothing to close.</summary>
		public void Close(InstallPath path)
		{
		}

		/// <summary>The archive does not change while it is open, so no change is ever reported.</summary>
		public void Subscribe(InstallPath path, string filter, bool recursive, FileOperationRunner.WatchOptions options, Action<FileSystemItem> callback)
		{
		}

		public void Attach(DeploymentPlan plan)
		{
			throw new NotSupportedException("The files of an archive cannot be a destination of a synchronization");
		}

		public void Detach(InstallPath path)
		{
			throw new NotSupportedException("The files of an archive cannot be removed");
		}

		public void Initialize(InstallPath path, bool create, bool force = false)
		{
			throw new NotSupportedException("Folders cannot be created in an archive");
		}

		public FileOperationRunner.CompositeOperation Compose(InstallPath path)
		{
			throw new NotSupportedException("Files of an archive are read through the archive (ArchiveReader2.FileEntry2), not opened as files on disk");
		}
	}
}
