/*
 * Keeps one file object per location for a project, creating it through the supplied factory on
 * the first request and handing back the cached object on later requests. String paths are
 * resolved through the project and turned into a location key, which indexes a dictionary that
 * only the creating thread may touch. Disposing the cache disposes every non-null cached file.
 */
using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Caches editable files by their location. Must only be used from the thread that created it.
/// </summary>
internal class EditableFileCache<_FileType, _Statement, _NewStatementArgs> : IDisposable, StatementFactory<_Statement, _NewStatementArgs>
	where _FileType : IStatementContainer<_Statement, _NewStatementArgs>
	where _Statement : StatementBase
{
	readonly ProjectBase _Project;
	readonly Thread _OwnerThread;
	readonly Func<IDeviceCatalog, SourcedPath, _FileType> _CreateFile;
	Dictionary<SourcedPath, _FileType> _Files = new Dictionary<SourcedPath, _FileType>();

	public EditableFileCache(ProjectBase project, Func<IDeviceCatalog, SourcedPath, _FileType> createFile)
	{
		_Project = project;
		// Captured here so LoadFile can reject calls from any other thread, since the dictionary
		// has no locking.
		_OwnerThread = Thread.CurrentThread;
		_CreateFile = createFile;
	}

	public _FileType GetFile(string path)
	{
		return LoadFile(_Project.GetFilePath(path));
	}

	public _FileType LoadFile(FilePath path)
	{
		if (Thread.CurrentThread != _OwnerThread)
			throw new Exception("Editable file cache should only be used from the GUI thread");

		SourcedPath key = path.ToLocation();
		_FileType file;
		// A null entry is treated as missing and is replaced by a newly created file.
		if (_Files.TryGetValue(key, out file) && file != null)
		{
			// A cached file is reopened rather than recreated, so callers keep getting the same
			// object for the same key.
			file.Open();
			return file;
		}

		_FileType newFile;
		_Files[key] = newFile = _CreateFile(_Project.FileLoader, key);
		return newFile;
	}

	public void Dispose()
	{
		foreach (var file in _Files.Values)
		{
			if (file != null)
				file.Dispose();
		}
	}

	/// <summary>
	/// Lets the cache act as the statement factory: asking for a container for a path just returns
	/// the cached file for it.
	/// </summary>
	IStatementContainer<_Statement, _NewStatementArgs> StatementFactory<_Statement, _NewStatementArgs>.CreateStatement(string path)
	{
		return GetFile(path);
	}
}
