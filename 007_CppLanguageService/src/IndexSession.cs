/*
 * Shares one symbol index between users by counting leases. Acquire and Clone each create an
 * IndexLease that raises the session's count, and disposing a lease lowers it once; the last
 * release disposes the index. The session itself holds no count. TryRefresh skips re-checking the
 * index when the engine's change count is unchanged and the last successful check is under a
 * second old.
 */
using System;
using System.Threading;

class IndexSession : IDisposable
{
	int _RefCount;
	public readonly FixItAnalysis Source;
	readonly SymbolIndex _Index;
	readonly JalsaVioBackend _Backend;
	static int _LastId;
	public readonly int Id;
	DateTime _LastCheckTime;
	long _LastChangeCount = -1;

	public IndexSession(JalsaVioBackend backend, FixItAnalysis source, SymbolIndex index)
	{
		Source = source;
		_Backend = backend;
		_Index = index;
		// Interlocked keeps Id unique across threads for the life of the process.
		Id = Interlocked.Increment(ref _LastId);
	}

	public bool IsAvailable()
	{
		return _Backend.IsTranslationUnitValid(_Index);
	}

	public void Dispose()
	{
		try
		{
			((IDisposableService)_Index).Dispose();
		}
		catch
		{
		}
	}

	public static IndexLease Acquire(IndexSession session)
	{
		if (session == null)
			return null;
		return new IndexLease(session);
	}

	internal SymbolIndex GetIndex()
	{
		return _Index;
	}

	internal bool TryRefresh(CppLanguageEngine engine, bool requireComplete)
	{
		var index = _Index;
		if (index == null)
			return false;

		long changeCount = engine.ChangeCount;
		// Example: the same ChangeCount 0.4 s after a successful check returns true without
		// touching the index; a new count, or 1 s elapsed, re-runs the checks.
		if (changeCount == _LastChangeCount)
		{
			if ((DateTime.Now - _LastCheckTime).TotalSeconds < 1)
				return true;
		}

		if (!index.u())
			return false;
		if (requireComplete && !index.f())
			return false;

		// The count and time are recorded only when every check passes, so a failure is retried on
		// the next call.
		_LastChangeCount = changeCount;
		_LastCheckTime = DateTime.Now;
		return true;
	}

	public class IndexLease : IDisposable
	{
		IndexSession _Session;

		public IndexSession Session => _Session;

		public IndexLease(IndexSession session)
		{
			_Session = session;
			Interlocked.Increment(ref Session._RefCount);
		}

		public void Dispose()
		{
			// Exchange makes a second Dispose, including the finalizer's, a no-op, so each lease
			// lowers the count exactly once.
			var session = Interlocked.Exchange(ref _Session, null);
			if (session != null && Interlocked.Decrement(ref session._RefCount) == 0)
				session.Dispose();
		}

		~IndexLease()
		{
			Dispose();
		}

		public IndexLease Clone()
		{
			return new IndexLease(_Session);
		}

		public JalsaVioBackend.CompletionCandidate FindSymbol(NodeUpdate node, string name, bool flag, SearchOptions options)
		{
			// Returns null when the lease has been disposed, the index is missing, or the lookup
			// finds nothing.
			var result = _Session?.GetIndex()?.a(node, name, flag, (int)options);
			if (result == null)
				return null;
			return new JalsaVioBackend.CompletionCandidate { Item = node, Parameters = result.e() };
		}
	}
}
