/*
 * Holds the statements parsed from one file and keeps them aligned with either a content snapshot
 * or the live file state supplied by the owner. Open uses the snapshot stage, or the file state's
 * validity and version, to choose a refresh. A full reparse pauses and discards the old
 * statements. An outdated version only asks each statement to reread its own range. Begin opens a
 * nested batch that queues statements marking themselves dirty, and closing the outermost batch
 * flushes each queued statement through Start. Statements are also indexed by their starting line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MeldeTia.Tools;

/// <summary>
/// Keeps the parsed statements of a single file in sync with its contents.
/// </summary>
internal abstract class StatementSet<_StatementType, _NewStatementArgs> : IFileHandle, IScopedSession, IDisposable
	where _StatementType : IDeviceRunner
{
	FileState _FileState;
	ContentSnapshot _Snapshot;
	protected readonly FileStateProvider owner;
	protected readonly SourcedPath fileKey;
	int _Version;
	/// <summary>
	/// Nesting depth of open batches. Edits are queued only while it is above zero.
	/// </summary>
	int _BatchDepth;

	protected abstract _StatementType CreateStatement(FileState file, _NewStatementArgs args, int line, out int lineCount);

	protected abstract IEnumerable<_StatementType> ParseStatements(string[] lines);

	public IEnumerable<_StatementType> Statements => _Statements;

	List<_StatementType> _Statements = new List<_StatementType>();
	Dictionary<int, _StatementType> _StatementsByLine = new Dictionary<int, _StatementType>();
	HashSet<IDeviceRunner> _DirtyStatements = new HashSet<IDeviceRunner>();

	public StatementSet(FileStateProvider owner, SourcedPath fileKey)
	{
		this.owner = owner;
		this.fileKey = fileKey;
		// Content is loaded and parsed right away, so a file whose content cannot be obtained
		// throws from the constructor.
		Open();
	}

	public string SessionName => fileKey.Path;

	public _StatementType GetStatementAtLine(int line)
	{
		return _StatementsByLine.GetOrDefault(line);
	}

	public bool TryMarkDirty(IDeviceRunner statement)
	{
		if (_BatchDepth > 0)
		{
			_DirtyStatements.Add(statement);
			return true;
		}
		return false;
	}

	public IDisposable Begin()
	{
		Interlocked.Increment(ref _BatchDepth);
		return new ActionDisposable(EndBatch);
	}

	public void Open()
	{
		if (_Snapshot != null)
		{
			switch (_Snapshot.Stage)
			{
				// While the snapshot is still being produced, the current statements are kept.
				case ProgressStage.InProgress:
					return;
				// A failed snapshot forces a full reparse from fresh content.
				case ProgressStage.Failed:
					Refresh(RefreshMode.Current);
					return;
				// A completed snapshot is compared with the live file to choose between a cheap
				// refresh and a full one.
				case ProgressStage.Completed:
					Refresh(RefreshMode.Changed);
					return;
				default:
					return;
			}
		}

		if (_FileState != null)
		{
			if (!_FileState.IsValid)
			{
				Refresh(RefreshMode.Unavailable);
				return;
			}
			// The file changed since the last parse or reread, so the statements reread their
			// ranges.
			if (_FileState.Version != _Version)
			{
				Refresh(RefreshMode.Outdated);
				return;
			}
		}
		else
			Refresh(RefreshMode.Current);
	}

	void Refresh(RefreshMode mode)
	{
		if (mode == RefreshMode.Changed)
		{
			string[] snapshotLines = _Snapshot?.Lines;
			_Snapshot = null;
			_FileState = owner.GetFileState(fileKey, false);
			string[] fileLines = _FileState?.Lines;
			// Identical line arrays mean the statement ranges still line up, so rereading is
			// enough. For example, two equal 3-line arrays pick Outdated, while any difference in
			// length or text picks a full reparse.
			if (snapshotLines != null && fileLines != null && snapshotLines.Length == fileLines.Length && snapshotLines.SequenceEqual(fileLines))
				mode = RefreshMode.Outdated;
			else
				mode = RefreshMode.Current;
		}

		// Outdated with a valid file state only has each statement reread and reparse its own
		// range, then records the version. Any other case falls through to a full reparse.
		if (mode == RefreshMode.Outdated && (_FileState?.IsValid ?? false))
		{
			int version = _FileState.Version;
			foreach (var statement in _Statements)
			{
				if (statement != null)
					statement.Stop();
			}
			_Version = version;
			return;
		}

		_FileState = null;
		_Snapshot = owner.GetSnapshot(fileKey);
		// The snapshot is preferred, and the live file state is fetched only when there is no
		// snapshot. The version is 0 without a file state.
		if (_Snapshot == null)
			_FileState = owner.GetFileState(fileKey, false);
		_Version = _FileState?.Version ?? 0;

		// Old statements are paused first, marking them as an earlier generation before they leave
		// the list.
		foreach (var statement in _Statements)
			statement.Pause();
		_Statements.Clear();
		_StatementsByLine.Clear();

		string[] lines = _Snapshot?.Lines;
		if (lines == null)
		{
			lines = _FileState?.Lines;
			if (lines == null)
				throw new Exception(string.Format("Failed to get original content of {0}", fileKey));
		}

		foreach (var statement in ParseStatements(lines))
		{
			_Statements.Add(statement);
			// A later statement starting on the same line replaces the earlier one in the line
			// index, though both stay in the list.
			_StatementsByLine[statement.Source.Start.Line] = statement;
		}
	}

	public override string ToString()
	{
		return fileKey.ToString();
	}

	public FileState GetCurrentFile()
	{
		// An invalid or missing file state is replaced by a fresh one and the snapshot is dropped,
		// so edits apply to the live content.
		if (_FileState?.IsValid != true)
		{
			_FileState = owner.GetFileState(fileKey, false);
			_Snapshot = null;
		}
		return _FileState;
	}

	void EndBatch()
	{
		// Only the end of the outermost batch flushes. For example, after two nested Begin calls,
		// both must be disposed before the queued statements are started.
		if (Interlocked.Decrement(ref _BatchDepth) == 0)
		{
			foreach (var statement in _DirtyStatements)
				statement.Start();
			_DirtyStatements.Clear();
		}
	}

	public bool IsDirty(IDeviceRunner statement)
	{
		return statement != null && _DirtyStatements.Contains(statement);
	}

	public bool OwnsRange(ConfigEditorOptions range)
	{
		// A range counts as owned only if it was created from the exact file state object held now
		// and that state is still valid.
		if (range == null || _FileState?.IsValid != true || !ReferenceEquals(range.File, _FileState))
			return false;
		return true;
	}

	public virtual void Dispose()
	{
	}

	protected enum RefreshMode
	{
		Current,
		Changed,
		Unavailable,
		Outdated,
	}
}
