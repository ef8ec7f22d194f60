using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Keeps the folders of a remote project's file system cached and refreshes them periodically,
/// telling the listener when a refresh is done; the code database reads remote include paths
/// through it instead of asking the remote machine each time.
/// </summary>
internal class RemoteFileCache : IDisposable
{
	readonly RemoteFileIndex _FileSystem;
	readonly Timer _Timer;
	readonly object _Lock = new object();
	readonly List<ThreadStart> _Listeners = new List<ThreadStart>();
	readonly Dictionary<string, ProjectGroup2> _Folders = new Dictionary<string, ProjectGroup2>(StringComparer.Ordinal);
	DateTime _LastRefresh = DateTime.MinValue;
	readonly Dictionary<string, DateTime> _FolderTimes = new Dictionary<string, DateTime>(StringComparer.Ordinal);
	readonly List<ThreadStart> _PendingUntilLoaded = new List<ThreadStart>();
	long _UpdateCount;

	/// <summary>Raised (on a worker thread) after the cached folders were read again.</summary>
	event EventHandler CachedDirectoriesUpdated;

	/// <summary>A cached folder and when it was read.</summary>
	public class CachedFolder
	{
		/// <summary>The folder as it was listed.</summary>
		public ProjectGroup2 Folder;
		/// <summary>When it was read.</summary>
		public DateTime ReadTime;
	}

	/// <param name="refreshPeriodSeconds">How often the cached folders are read again; 0 or less turns the periodic refresh off.</param>
	public RemoteFileCache(RemoteFileIndex fileSystem, int refreshPeriodSeconds)
	{
		_FileSystem = fileSystem;
		if (refreshPeriodSeconds > 0)
			_Timer = new Timer(_ => Refresh(), null, TimeSpan.FromSeconds(refreshPeriodSeconds), TimeSpan.FromSeconds(refreshPeriodSeconds));
	}

	/// <summary>The file system the cache reads.</summary>
	public RemoteFileIndex FileSystem => _FileSystem;

	/// <summary>Adds a listener called (on a worker thread) after each refresh.</summary>
	public void AddListener(ThreadStart onRefreshed)
	{
		lock (_Lock)
			_Listeners.Add(onRefreshed);
	}

	/// <summary>The cached folders by URL, read now when the cache is empty.</summary>
	public Dictionary<string, ProjectGroup2> GetFolders(string[] urls)
	{
		lock (_Lock)
		{
			if (_Folders.Count == 0)
				Load(urls);
			return new Dictionary<string, ProjectGroup2>(_Folders);
		}
	}

	void Load(string[] urls)
	{
		var now = DateTime.Now;
		foreach (var folder in _FileSystem.GetFileStats(urls))
		{
			_Folders[folder.Name] = folder;
			_FolderTimes[folder.Name] = now;
		}
		_LastRefresh = now;
		_UpdateCount++;
		var pending = _PendingUntilLoaded.ToArray();
		_PendingUntilLoaded.Clear();
		foreach (var action in pending)
			ThreadPool.QueueUserWorkItem(_ => action());
	}

	/// <summary>
	/// Runs the action once the cache has been read (on a worker thread): now when it already was,
	/// else after the first read.
	/// </summary>
	public void RunWhenLoaded(ThreadStart action)
	{
		lock (_Lock)
		{
			if (_LastRefresh == DateTime.MinValue)
			{
				_PendingUntilLoaded.Add(action);
				return;
			}
		}
		ThreadPool.QueueUserWorkItem(_ => action());
	}

	/// <summary>Adds a handler called after each refresh of the cached folders.</summary>
	public void AddUpdatedHandler(EventHandler handler)
	{
		CachedDirectoriesUpdated += handler;
	}

	/// <summary>The cached folders with the time each was read.</summary>
	public CachedFolder[] GetCachedFolders()
	{
		lock (_Lock)
		{
			var result = new List<CachedFolder>();
			foreach (var folder in _Folders)
				result.Add(new CachedFolder { Folder = folder.Value, ReadTime = _FolderTimes.TryGetValue(folder.Key, out var time) ? time : _LastRefresh });
			return result.ToArray();
		}
	}

	/// <summary>How many times the cache was read.</summary>
	public long GetUpdateCount()
	{
		lock (_Lock)
			return _UpdateCount;
	}

	/// <summary>When the cache was last read.</summary>
	public DateTime GetLastRefreshTime()
	{
		lock (_Lock)
			return _LastRefresh;
	}

	void Refresh()
	{
		ThreadStart[] listeners;
		lock (_Lock)
		{
			var urls = new List<string>(_Folders.Keys).ToArray();
			if (urls.Length == 0)
				return;
			try
			{
				_Folders.Clear();
				Load(urls);
			}
			catch (Exception)
			{
				// A failed refresh keeps the cache empty so that the next read tries again.
				return;
			}
			listeners = _Listeners.ToArray();
		}
		foreach (var listener in listeners)
			listener();
		CachedDirectoriesUpdated?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// The time a remote file is taken to have changed at: the time of the last refresh of the
	/// cache, so that files are read again once the cache was refreshed.
	/// </summary>
	public DateTime GetFileTimestamp(string url)
	{
		lock (_Lock)
			return _LastRefresh;
	}

	/// <summary>The object handed to the engine as the remote file cache.</summary>
	public object GetEngineObject()
	{
		return this;
	}

	public void Dispose()
	{
		_Timer?.Dispose();
	}
}
