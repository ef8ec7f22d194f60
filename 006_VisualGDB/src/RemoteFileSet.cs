/*
 * Builds an in-memory tree of a remote directory listing by decoding a record stream from a
 * BufferedReader. RemoteFileSetReader reads a start record naming the root directory ID, then
 * directory bodies that add files, subdirectories and links. Some symlinks are only queued inside
 * a body and resolved by later top-level records once their targets are known. Three ID tables are
 * shared across the whole read: directories, queued links, and files that can serve as symlink
 * targets. A RemoteFileSetException ends the read on any record out of place; unreadable
 * directories and symlinks are reported through WarningRaised instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManagedLibSSH2.QuickSync;
using MeldeTia.Tools;

public class RemoteFileSet
{
	public RemoteDirectory Root;

	public struct RemoteFile
	{
		public int Id;
		public string Name;
		public int TimeOffset;
		public long Size;

		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Converts the stored second offset back into a file-time stamp by adding it to
		/// FileOperationRunner.Epoch, so callers can compare it with locally computed
		/// RemoteOperation values.
		/// </summary>
		public FileOperationRunner.RemoteOperation ToFileStamp()
		{
			long size = Size;
			DateTime time = FileOperationRunner.Epoch;
			time = time.AddSeconds(TimeOffset);
			return new FileOperationRunner.RemoteOperation(size, time.ToFileTimeUtc());
		}
	}

	/// <summary>
	/// The root is built with a null Name and null Parent, which the path members below rely on to
	/// tell it apart.
	/// </summary>
	public class RemoteDirectory
	{
		public readonly string Name;
		public readonly RemoteDirectory Parent;
		public List<RemoteFile> Files = new List<RemoteFile>();
		public List<RemoteDirectory> Subdirectories = new List<RemoteDirectory>();
		public List<RemoteLink> Links = new List<RemoteLink>();

		public RemoteDirectory(RemoteDirectory parent, string name)
		{
			this.Parent = parent;
			this.Name = name;
		}

		/// <summary>
		/// Recurses into subdirectories before adding this level's files, so deeper paths appear
		/// first; links are not included.
		/// </summary>
		private void CollectPaths(List<string> paths, string prefix)
		{
			foreach (RemoteDirectory subdir in Subdirectories)
			{
				subdir.CollectPaths(paths, prefix + subdir.Name + "/");
			}
			foreach (RemoteFile file in Files)
			{
				paths.Add(prefix + file.Name);
			}
		}

		public string[] AllPaths
		{
			get
			{
				List<string> paths = new List<string>();
				CollectPaths(paths, "");
				return paths.ToArray();
			}
		}

		public IEnumerable<RemoteDirectory> Descendants
		{
			get
			{
				yield return this;
				foreach (RemoteDirectory subdir in Subdirectories)
				{
					foreach (RemoteDirectory descendant in subdir.Descendants)
						yield return descendant;
				}
			}
		}

		/// <summary>
		/// Children of the root skip the parent prefix because the root's Name is null, so a child
		/// "src" yields "src" and its child "a" yields "src/a"; the root itself yields null.
		/// </summary>
		public string FullPath
		{
			get
			{
				if (Parent?.Name != null)
					return Parent.FullPath + "/" + Name;
				return Name;
			}
		}

		public override string ToString()
		{
			return FullPath ?? "(root)";
		}

		/// <summary>
		/// At the root FullPath is null, so a name such as "x.c" comes back unchanged instead of
		/// getting a leading slash.
		/// </summary>
		public string ResolvePath(string name)
		{
			if (string.IsNullOrEmpty(FullPath))
				return name;
			return FullPath + "/" + name;
		}

		/// <summary>
		/// Writes a debug dump with the depth in angle brackets, then files, links and
		/// subdirectories indented two spaces per level; the root prints "/" in place of its null
		/// path.
		/// </summary>
		public void WriteTree(StreamWriter writer, string indent = "", int depth = 1)
		{
			string rootName = "/";
			writer.WriteLine(string.Format("<{0}>{1}{2} ({3}):", depth, indent, Name, FullPath ?? rootName));
			indent += "  ";
			foreach (RemoteFile file in Files)
			{
				writer.WriteLine(string.Format("{0}{1} (size={2}, time={3}, id={4})", indent, file.Name, file.Size, file.TimeOffset, file.Id));
			}
			foreach (RemoteLink link in Links)
			{
				writer.WriteLine(indent + link.Name + " => " + link.Target + (link.IsDirectory ? "(dir)" : "(file)"));
			}
			foreach (RemoteDirectory subdir in Subdirectories)
			{
				subdir.WriteTree(writer, indent, depth + 1);
			}
		}

		public struct RemoteLink
		{
			public string Name;
			public bool IsDirectory;
			public string Target;
		}
	}

	/// <summary>
	/// Remembers in which directory a symlink was seen and under what name, until a later top-level
	/// record says what it resolved to.
	/// </summary>
	public struct QueuedLink
	{
		public RemoteDirectory Directory;
		public string LinkName;

		public QueuedLink(RemoteDirectory directory, string linkName)
		{
			this.Directory = directory;
			this.LinkName = linkName;
		}
	}

	internal class RemoteFileSetReader
	{
		private BufferedReader reader;

		private readonly int remoteMtimeOffset;

		public event Action<SyncWarning> WarningRaised;

		private List<RemoteDirectory> lookupDir = new List<RemoteDirectory>();

		private List<QueuedLink> lookupQueuedLink = new List<QueuedLink>();

		private List<PendingTarget> lookupTargetFile = new List<PendingTarget>();

		public RemoteFileSetReader(BufferedReader reader, int remoteMtimeOffset)
		{
			this.reader = reader;
			this.remoteMtimeOffset = remoteMtimeOffset;
		}

		/// <summary>
		/// Negative IDs mark files that cannot be link targets and are ignored; gaps in the list
		/// are filled with empty entries whose null Directory later reads as "not registered".
		/// </summary>
		private void RegisterTargetFile(int key, RemoteDirectory dir, string name)
		{
			if (key < 0)
				return;

			while (key >= lookupTargetFile.Count)
				lookupTargetFile.Add(default(PendingTarget));

			lookupTargetFile[key] = new PendingTarget(dir, name);
		}

		/// <summary>
		/// Grows the table with nulls up to the key, so key 3 on a one-entry list adds three slots;
		/// an existing entry is reused unless throwIfNotUnique is set.
		/// </summary>
		private RemoteDirectory RegisterDir(int key, RemoteDirectory parent, string name, bool throwIfNotUnique = false)
		{
			while (key >= lookupDir.Count)
				lookupDir.Add(null);

			if (lookupDir[key] != null)
			{
				if (throwIfNotUnique)
					throw new RemoteFileSetException(string.Format("Directory #{0} already has a body", key));
				return lookupDir[key];
			}

			return lookupDir[key] = new RemoteDirectory(parent, name);
		}

		private RemoteDirectory FindDir(int key)
		{
			if (key < 0 || key >= lookupDir.Count || lookupDir[key] == null)
				throw new RemoteFileSetException("Unexpected directory ID: " + key.ToString());
			return lookupDir[key];
		}

		/// <summary>
		/// The first record must be Starting and carries the root ID; the loop then processes
		/// top-level records until Leaving.
		/// </summary>
		public RemoteFileSet ReadRemoteFileSet()
		{
			StatusCode2 type = reader.ReadRecord();
			RemoteDirectory root;
			if (type == StatusCode2.Starting)
				root = RegisterDir(reader.ReadInt(), null, null);
			else
				throw new RemoteFileSetException("Unexpected remote file set start: " + type.ToString());

			while (true)
			{
				type = reader.ReadRecord();
				if (type == StatusCode2.Ready)
				{
					int key = reader.ReadInt();
					ReadDirectoryContents(FindDir(key));
				}
				else if (type == StatusCode2.Running)
				{
					int key = reader.ReadInt();
					int reason = reader.ReadInt();
					RemoteDirectory dir = FindDir(key);

					// Reason 2 on the root is not reported; any other reason, or any other
					// directory, raises an unreadable-directory warning.
					if (dir == root && reason == 2)
						continue;

					WarningRaised?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableRemoteDirectory, dir.FullPath, reason));
				}
				else if (type == StatusCode2.Queued
					|| type == StatusCode2.Joining
					|| type == StatusCode2.Failed
					|| type == StatusCode2.Pending)
				{
					// Each of these four records names a link queued earlier by an Offline entry
					// in some directory body, plus a second ID whose meaning depends on the record
					// type.
					int linkKey = reader.ReadInt();
					int key = reader.ReadInt();
					if (linkKey < 0 || linkKey >= lookupQueuedLink.Count || lookupQueuedLink[linkKey].Directory == null)
						throw new RemoteFileSetException("Unexpected queued symlink ID: " + linkKey.ToString());

					QueuedLink link = lookupQueuedLink[linkKey];
					if (type == StatusCode2.Joining)
					{
						// The link leads to a directory whose body comes later; registering it
						// under the link's name with uniqueness enforced stops two bodies from
						// being read for one ID.
						RemoteDirectory newDir = RegisterDir(key, link.Directory, link.LinkName, throwIfNotUnique: true);
						link.Directory.Subdirectories.Add(newDir);
					}
					else if (type == StatusCode2.Queued)
					{
						RemoteDirectory target = FindDir(key);
						link.Directory.Links.Add(new RemoteDirectory.RemoteLink()
						{
							Name = link.LinkName,
							IsDirectory = true,
							Target = PathHelper.GetRelativePath("/" + link.Directory.FullPath, "/" + target.FullPath, false)
						});
					}
					else if (type == StatusCode2.Failed)
					{
						// The target must be a file that ReadFile has already registered by its
						// Id.
						if (key < 0 || key >= lookupTargetFile.Count || lookupTargetFile[key].Directory == null)
							throw new RemoteFileSetException("Invalid target file ID: " + key.ToString());

						link.Directory.Links.Add(new RemoteDirectory.RemoteLink()
						{
							Name = link.LinkName,
							IsDirectory = false,
							Target = PathHelper.GetRelativePath("/" + link.Directory.FullPath, "/" + lookupTargetFile[key].FullPath, false)
						});
					}
					else if (type == StatusCode2.Pending)
					{
						// The link is stored as a plain file, so the next record must be Stopping
						// and carry the file's fields.
						if (reader.ReadRecord() != StatusCode2.Stopping)
							throw new RemoteFileSetException("In-tree symlink not followed by file record");
						link.Directory.Files.Add(ReadFile(link.Directory));
					}
				}
				else if (type == StatusCode2.Leaving)
				{
					break;
				}
				else if (type == StatusCode2.Paused)
				{
					// The integer in a Paused record is read only to keep the stream in step.
					reader.ReadInt();
				}
				else
				{
					throw new RemoteFileSetException("Unexpected root-level record in remote file set: " + type.ToString());
				}
			}

			return new RemoteFileSet()
			{
				Root = root
			};
		}

		/// <summary>
		/// Consumes entries until a record it does not handle appears; that record must be Killed,
		/// which closes the body, or the read fails.
		/// </summary>
		private void ReadDirectoryContents(RemoteDirectory dir)
		{
			StatusCode2 type;
			while (true)
			{
				type = reader.ReadRecord();
				if (type == StatusCode2.Stopping)
				{
					dir.Files.Add(ReadFile(dir));
				}
				else if (type == StatusCode2.Offline)
				{
					int key = reader.ReadInt();
					string linkName = reader.ReadString();

					while (key >= lookupQueuedLink.Count)
						lookupQueuedLink.Add(default(QueuedLink));
					// The link is only queued here; a later top-level record decides whether it
					// becomes a subdirectory, a directory link, a file link or a file.
					lookupQueuedLink[key] = new QueuedLink(dir, linkName);
				}
				else if (type == StatusCode2.Retrying)
				{
					int key = reader.ReadInt();
					string name = reader.ReadString();
					RemoteDirectory target = FindDir(key);

					dir.Links.Add(new RemoteDirectory.RemoteLink()
					{
						IsDirectory = true,
						Name = name,
						Target = PathHelper.GetRelativePath("/" + dir.FullPath, "/" + target.FullPath, false)
					});
				}
				else if (type == StatusCode2.Stopped)
				{
					int key = reader.ReadInt();
					string name = reader.ReadString();
					// Not unique-checked, so a directory already created under this ID is returned
					// and added again here.
					RemoteDirectory newDir = RegisterDir(key, dir, name);
					dir.Subdirectories.Add(newDir);
				}
				else if (type == StatusCode2.Connected)
				{
					int errorCode = reader.ReadInt();
					string name = reader.ReadString();
					WarningRaised?.Invoke(new SyncWarning(QuickSyncWarningType.UnreadableSourceSymlink, dir.ResolvePath(name), errorCode));
				}
				else if (type == StatusCode2.Error || type == StatusCode2.Syncing)
				{
					string linkName = reader.ReadString();
					string linkTarget = reader.ReadString();

					// Error and Syncing carry the link target verbatim; only Error marks it as a
					// directory link.
					dir.Links.Add(new RemoteDirectory.RemoteLink()
					{
						Name = linkName,
						Target = linkTarget,
						IsDirectory = type == StatusCode2.Error
					});
				}
				else
				{
					break;
				}
			}

			if (type != StatusCode2.Killed)
				throw new RemoteFileSetException("Unexpected directory entry in remote file set: " + type.ToString());
		}

		private RemoteFile ReadFile(RemoteDirectory dir)
		{
			// Object initializers run in written order, which fixes the wire order: size, time,
			// ID, name; the time is stored relative to remoteMtimeOffset.
			RemoteFile file = new RemoteFile()
			{
				Size = reader.ReadLong(),
				TimeOffset = reader.ReadInt() - remoteMtimeOffset,
				Id = reader.ReadInt(),
				Name = reader.ReadString()
			};
			RegisterTargetFile(file.Id, dir, file.Name);
			return file;
		}

		private struct PendingTarget
		{
			public readonly RemoteDirectory Directory;

			public readonly string TargetName;

			public string FullPath
			{
				get
				{
					return Directory.ResolvePath(TargetName);
				}
			}

			public PendingTarget(RemoteDirectory directory, string targetName)
			{
				this.Directory = directory;
				this.TargetName = targetName;
			}
		}

		public class RemoteFileSetException : Exception
		{
			public RemoteFileSetException(string message)
				: base(message)
			{
			}
		}
	}
}
