/*
 * Serves a client's file-listing and file-content requests over a named pipe, using a
 * FileSystemProvider as the source. Directory listings are kept in a cache dictionary keyed by
 * directory name. A background thread refreshes every cached directory each cycle and then runs
 * callbacks queued through PostAction. Pipe sessions copy cache entries into their own dictionary
 * and later send only the groups whose entry has since gained a Replacement. The provider's change
 * notifications also patch the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using MeldeTia.Tools;

public struct FileStat
{
	public string Name;
	public ulong Size;
	public ulong LastWriteTime;
	public ulong CreationTime;
	public ulong LastAccessTime;
	/// <summary>
	/// Sentinel Size value that IsSizeUnknown tests for.
	/// </summary>
	public const ulong UnknownSize = 0xFFFFFFFFFFFFFFFEuL;

	public bool IsSizeUnknown { get { return Size == UnknownSize; } }

	public override string ToString()
	{
		return Name;
	}
}

public class EntryChangedEventArgs : EventArgs
{
	public string Path;
	public FileStat Info;
}

public partial class PipeFileServer : IDisposable
{
	NamedPipeServer _DataPipe;
	public readonly FileSystemProvider Source;
	readonly string _PipeName;
	Thread _Thread;
	bool _Terminate;
	DateTime _LastCycleTime;
	int _CycleCount;
	bool _CallbacksPumped;
	readonly int _SemaphoreWaitTimeoutMs;

	public string PipeName
	{
		get { return _PipeName; }
	}

	public event ThreadStart CycleCompleted;

	/// <summary>
	/// Counts wake-ups for the background thread; PostAction, Dispose and each new pipe handshake
	/// release it.
	/// </summary>
	readonly Semaphore _Semaphore = new Semaphore(0, int.MaxValue);
	readonly Queue<ThreadStart> _PendingCallbacksOnRfsThread = new Queue<ThreadStart>();
	/// <summary>
	/// Maps a group (directory) name to its current CacheEntry; every read and write of it takes a
	/// lock on the dictionary itself.
	/// </summary>
	readonly Dictionary<string, CacheEntry> _FileInfoAndHashMap = new Dictionary<string, CacheEntry>();

	public PipeFileServer(FileSystemProvider source, int semaphoreWaitTimeoutMs)
	{
		_SemaphoreWaitTimeoutMs = semaphoreWaitTimeoutMs;
		var host = source as INamedItem;
		// A host with a DisplayName supplies the pipe name and no NamedPipeServer is created;
		// otherwise a GUID-named server is opened and PipeName becomes its full \\.\pipe\ path.
		if (host != null && host.DisplayName != null)
			_PipeName = host.DisplayName;
		else
		{
			var uidPipe = Guid.NewGuid();
			var uid = uidPipe.ToString();
			_DataPipe = new NamedPipeServer(uid, Host_PipePacketReceived, false);
			_PipeName = "\\\\.\\pipe\\" + uid;
		}

		Source = source;
		Source.StatReceived += OnEntryChanged;
		Source.ThreadStartRequested += PostAction;
		// Starts last, so the provider's events are already wired before the first cycle runs.
		_Thread = new Thread(ThreadEntryPoint);
		_Thread.Start();
	}

	public DateTime LastCycleTime
	{
		get { return _LastCycleTime; }
		private set { _LastCycleTime = value; }
	}

	public int CycleCount
	{
		get { return _CycleCount; }
		private set { _CycleCount = value; }
	}

	public event EventHandler FilesChanged;

	void ThreadEntryPoint()
	{
		for (;;)
		{
			// The timeout lets a refresh cycle run periodically even when nothing releases the
			// semaphore; _Terminate is checked only after waking.
			_Semaphore.WaitOne(_SemaphoreWaitTimeoutMs);
			if (_Terminate)
				return;

			string[] pathSnapshot;
			try
			{
				lock (_FileInfoAndHashMap)
					pathSnapshot = _FileInfoAndHashMap.Keys.ToArray();

				// Re-queries every cached path (refreshAll), not just new ones; any exception
				// skips the refresh for this cycle but callbacks still run.
				Update(pathSnapshot, true);
			}
			catch
			{
			}

			ThreadStart[] callbacksSnapshot;
			// The queue is swapped out under the lock and the callbacks run outside it, so a
			// callback can post further actions without deadlocking; those run next cycle.
			lock (_PendingCallbacksOnRfsThread)
			{
				_CallbacksPumped = true;
				callbacksSnapshot = _PendingCallbacksOnRfsThread.ToArray();
				_PendingCallbacksOnRfsThread.Clear();
			}

			foreach (var cb in callbacksSnapshot)
			{
				try
				{
					cb();
				}
				catch
				{
				}
			}

			CycleCompleted?.Invoke();
			LastCycleTime = DateTime.Now;
			CycleCount++;
		}
	}

	public void PostAction(ThreadStart cb)
	{
		if (cb != null)
		{
			lock (_PendingCallbacksOnRfsThread)
				_PendingCallbacksOnRfsThread.Enqueue(cb);
		}
		// Releases even when cb is null, which just wakes the thread for an early refresh.
		_Semaphore.Release();
	}

	public void Dispose()
	{
		_Terminate = true;
		_Semaphore.Release();
		_DataPipe?.Dispose();
	}

	public event Action<string, Exception> FileReadFailed;
	public event Action<Exception> ProtocolFailed;

	static void WriteFilesToClient(DataChannel pipe, ProjectGroup2[] groups, bool writeState = false)
	{
		List<byte> outputData = new List<byte>();
		if (!writeState)
			outputData.Add(1);
		// Index where the 4-byte length is inserted: after the leading 1 when writeState is false,
		// at 0 otherwise. Example: one group "a" with null Items and writeState false gives
		// 1,'a',0,0,0,0,0; the length 6 is inserted at index 1.
		int prefixLength = outputData.Count;
		foreach (ProjectGroup2 info in groups.EnsureNotNull())
		{
			outputData.AddRange(Encoding.UTF8.GetBytes(info.Name));
			outputData.Add(0);
			if (info.Items == null)
				outputData.AddRange(new byte[4]);
			else
			{
				outputData.AddRange(BitConverter.GetBytes(info.Items.Length));
				foreach (var stat in info.Items)
				{
					outputData.AddRange(Encoding.UTF8.GetBytes(stat.Name));
					outputData.Add(0);
					outputData.AddRange(BitConverter.GetBytes(stat.Size));
					outputData.AddRange(BitConverter.GetBytes(stat.LastWriteTime));
					outputData.AddRange(BitConverter.GetBytes(stat.CreationTime));
					outputData.AddRange(BitConverter.GetBytes(stat.LastAccessTime));
				}
			}
		}
		outputData.InsertRange(prefixLength, BitConverter.GetBytes(outputData.Count - prefixLength));
		if (pipe.Write(outputData.ToArray(), outputData.Count) != outputData.Count)
			throw new IOException();
	}

	public CacheEntry[] FileEntries
	{
		get
		{
			lock (_FileInfoAndHashMap)
				return _FileInfoAndHashMap.Values.ToArray();
		}
	}

	/// <summary>
	/// Without refreshAll only paths absent from the cache are queried. Returns one entry per
	/// requested path, in order; uncached ones get an empty placeholder that is not stored.
	/// </summary>
	CacheEntry[] Update(string[] filePaths, bool refreshAll = false)
	{
		string[] queryFilePaths;
		if (refreshAll)
			queryFilePaths = filePaths;
		else
		{
			lock (_FileInfoAndHashMap)
				queryFilePaths = filePaths.Except(_FileInfoAndHashMap.Keys).ToArray();
		}
		if (queryFilePaths.Length != 0)
		{
			ProjectGroup2[] found = Source.GetFileStats(queryFilePaths);
			lock (_FileInfoAndHashMap)
			{
				foreach (var group in found)
				{
					var entry = new CacheEntry { Group = group };
					CacheEntry previous;
					if (_FileInfoAndHashMap.TryGetValue(group.Name, out previous))
						previous.Replacement = entry;
					_FileInfoAndHashMap[group.Name] = entry;
				}
			}
			FilesChanged?.Invoke(this, EventArgs.Empty);
		}
		lock (_FileInfoAndHashMap)
			return filePaths.Select(GetOrAddEntry).ToArray();
	}

	public DateTime GetFileTime(string path)
	{
		string directory = PathHelper.GetDirectoryName(path);
		string name = PathHelper.GetFileName(path);
		// First throws InvalidOperationException if the directory group or the file name is not
		// found; LastWriteTime is treated as a Windows file time.
		var entry = Update(new string[] { directory }).First(e => e.Group.Name == directory);
		return DateTime.FromFileTime((long)entry.Group.Items.First(s => s.Name == name).LastWriteTime);
	}

	void OnEntryChanged(object sender, EntryChangedEventArgs e)
	{
		lock (_FileInfoAndHashMap)
		{
			CacheEntry entry;
			// Only directories already in the cache are patched; a group with null Items is left
			// unchanged.
			if (_FileInfoAndHashMap.TryGetValue(e.Path, out entry))
			{
				CacheEntry updated = entry.Latest.Clone();
				if (updated.Group.Items != null)
				{
					for (int i = 0; i < updated.Group.Items.Length; i++)
					{
						if (updated.Group.Items[i].Name == e.Info.Name)
						{
							// A matching name replaces the existing stat; otherwise the stat is
							// appended.
							updated.Group.Items[i] = e.Info;
							entry.Replacement = updated;
							_FileInfoAndHashMap[e.Path] = updated;
							return;
						}
					}
					updated.Group.Items = updated.Group.Items.AppendSlow(e.Info).ToArray();
					entry.Replacement = updated;
					_FileInfoAndHashMap[e.Path] = updated;
				}
			}
		}
	}

	/// <summary>
	/// Refreshes requestedPaths into the session's map, then picks entries that were replaced or
	/// explicitly requested and follows each to its Latest. Missing ones are dropped. The rest are
	/// stored back, so the next call only reports them again after a new Replacement.
	/// </summary>
	ProjectGroup2[] CollectChangedGroups(Dictionary<string, CacheEntry> files, string[] requestedPaths)
	{
		foreach (var entry in Update(requestedPaths))
			files[entry.Group.Name] = entry;

		CacheEntry[] changed = files.Values
			.Where(e => e.Replacement != null || requestedPaths.Contains(e.Group.Name))
			.Select(e => e.Latest)
			.Where(e => !e.Missing)
			.ToArray();
		foreach (var entry in changed)
			files[entry.Group.Name] = entry;
		return changed.Select(e => e.Group).ToArray();
	}

	void Host_PipePacketReceived(DataChannel pipe)
	{
		try
		{
			Dictionary<string, CacheEntry> suspended = new Dictionary<string, CacheEntry>();
			byte[] sizeBuf = new byte[32];
			var inp = new ChannelReader(pipe);
			// Handshake: a 0 byte, then two Int32 values, protocol version (must be 2) and the
			// length of a block of directory names.
			if (inp.Read(sizeBuf, 0, 1, true) != 1)
				throw new IOException();
			if (sizeBuf[0] != 0)
				throw new Exception("Unexpected RFS pipe initialization command");
			if (inp.Read(sizeBuf, 0, 8, true) != 8)
				throw new IOException();
			if (BitConverter.ToInt32(sizeBuf, 0) != 2)
				throw new Exception("Unexpected RFS protocol version");
			int fileListDataLen = BitConverter.ToInt32(sizeBuf, 4);
			byte[] fileListData = new byte[fileListDataLen];
			if (inp.Read(fileListData, 0, fileListDataLen, true) != fileListDataLen)
				throw new IOException();

			lock (_FileInfoAndHashMap)
			{
				for (int i = 0; i < fileListDataLen;)
				{
					var fileName = RawBlockReader.ReadString(fileListData, ref i);
					CacheEntry prev;
					// Unknown names get a Missing placeholder so the next background refresh,
					// triggered just below, queries them.
					if (!_FileInfoAndHashMap.TryGetValue(fileName, out prev))
					{
						prev = new CacheEntry { Timestamp = DateTime.MinValue };
						prev.Group = new ProjectGroup2 { Items = new FileStat[0], Name = fileName };
						prev.Missing = true;
						_FileInfoAndHashMap[fileName] = prev;
					}
					suspended[fileName] = prev;
				}
			}
			_Semaphore.Release();

			var reply = CollectChangedGroups(suspended, new string[0]);
			byte[] replyHeader = Encoding.UTF8.GetBytes(Source.DefaultWorkingFolder);
			// Reply header: byte 5, the Int32 byte length of DefaultWorkingFolder in UTF-8, then
			// that text, followed by a length-prefixed state block.
			replyHeader = BitConverter.GetBytes(replyHeader.Length)
				.Concat(replyHeader)
				.PrependSlow((byte)5)
				.ToArray();
			if (pipe.Write(replyHeader, replyHeader.Length) != replyHeader.Length)
				throw new IOException();

			WriteFilesToClient(pipe, reply, true);
			for (;;)
			{
				if (inp.Read(sizeBuf, 0, 1, true) != 1)
					throw new IOException();
				// Command 3 replies with the changed groups (all changes for an empty path,
				// otherwise also that path); command 2 sends file contents. 'U' ends the session
				// and any other byte is ignored.
				if (sizeBuf[0] == 3 || sizeBuf[0] == 2)
				{
					bool writeState = sizeBuf[0] == 3;
					if (inp.Read(sizeBuf, 0, 4, true) != 4)
						throw new IOException();
					var len = BitConverter.ToInt32(sizeBuf, 0);
					byte[] queryBuf = new byte[len];
					if (inp.Read(queryBuf, 0, len, true) != len)
						throw new IOException();
					string filePath = Encoding.UTF8.GetString(queryBuf);
					if (writeState)
					{
						ProjectGroup2[] changed;
						if (string.IsNullOrEmpty(filePath))
							changed = CollectChangedGroups(suspended, new string[0]);
						else
							changed = CollectChangedGroups(suspended, new string[] { filePath });
						WriteFilesToClient(pipe, changed, false);
						continue;
					}

					// 25-byte header: byte 4, the path length at 1, an Int32 at 5 that is 0 or -1
					// on read failure, the content length at 9 and LastModified at 17; the path
					// bytes and then the contents follow.
					byte[] fileData = new byte[25];
					fileData[0] = 4;
					BitConverter.GetBytes(queryBuf.Length).CopyTo(fileData, 1);
					byte[] content = null;
					try
					{
						FileContentResult referencedFile = Source.OpenFile(filePath);
						BitConverter.GetBytes((ulong)referencedFile.Contents.Length).CopyTo(fileData, 9);
						BitConverter.GetBytes(referencedFile.LastModified).CopyTo(fileData, 17);
						content = referencedFile.Contents;
					}
					catch (Exception ex)
					{
						FileReadFailed?.Invoke(filePath, ex);
						BitConverter.GetBytes(-1).CopyTo(fileData, 5);
					}
					fileData = fileData.Concat(queryBuf).ToArray();
					if (pipe.Write(fileData, fileData.Length) != fileData.Length)
						throw new IOException();
					if (content != null && pipe.Write(content, content.Length) != content.Length)
						throw new IOException();
					continue;
				}
				if (sizeBuf[0] == 'U')
					break;
			}
		}
		catch (Exception ex)
		{
			ProtocolFailed?.Invoke(ex);
		}
	}

	/// <summary>
	/// Before the background thread's first pump the action is queued for it; after that it runs at
	/// once on the caller's thread.
	/// </summary>
	public void RunOrQueue(ThreadStart action)
	{
		lock (_PendingCallbacksOnRfsThread)
		{
			if (!_CallbacksPumped)
			{
				_PendingCallbacksOnRfsThread.Enqueue(action);
				return;
			}
		}
		action();
	}

	CacheEntry GetOrAddEntry(string path)
	{
		// Returns the cached entry or a fresh empty one; the new one is not added to the
		// dictionary.
		var info = _FileInfoAndHashMap.GetOrDefault(path);
		if (info == null)
		{
			info = new CacheEntry();
			info.Group = new ProjectGroup2 { Name = path, Items = new FileStat[0] };
		}
		return info;
	}
}
