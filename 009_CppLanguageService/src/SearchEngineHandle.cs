/*
 * Wraps a parsed translation unit for searching and shares it through reference-counted
 * HandleReference objects. Each reference increments the count, and disposing the last one
 * disposes the unit. A finalizer releases references that were never disposed. TryRefresh checks
 * whether the unit is still current, can update it, and coalesces repeated checks.
 */
using CppEngine;
using CppLanguageService;
using MeldeTia.Tools;
using System;
using System.Threading;
using VisualGDB;

internal class SearchEngineHandle : IDisposable
{
	public readonly SourceInsights Context;
	private int _Refs;
	private ParsedTranslationUnit _RDB;
	private readonly ProjectJalsaVioBackend _Parent;
	private static int _OwnerCounter;
	public readonly int Id;
	private DateTime _RDBTestTime;
	private long _RDBModificationSerial = -1;
	public SearchEngineHandle(ProjectJalsaVioBackend parent, SourceInsights table, ParsedTranslationUnit rDB)
	{
		Context = table;
		_Parent = parent;
		_RDB = rDB;
		// Ids come from a process-wide counter that starts at 1.
		Id = Interlocked.Increment(ref _OwnerCounter);
	}

	public bool IsIndexed() { return _Parent.IsTuValid(_RDB); }
	public void Dispose()
	{
		// Exceptions from disposing the unit are swallowed.
		try { _RDB.Dispose(); }
		catch
		{
		}
	}

	public static HandleReference CreateReference(SearchEngineHandle source)
	{
		if (source == null)
			return null;

		return new HandleReference(source);
	}

	internal ParsedTranslationUnit GetEngine()
	{
		return _RDB;
	}

	internal bool TryRefresh(CppLanguageServiceObject ppe, bool allowUpdates)
	{
		var rdb = _RDB;
		if (rdb == null)
			return false;

		var t = ppe.FileModificationCounter;
		// Skips the check when the file modification counter is unchanged and the last successful
		// check was under a second ago. A failed check records no time, so it is repeated on the
		// next call.
		if (t == _RDBModificationSerial && (DateTime.Now - _RDBTestTime).TotalSeconds < 1.0)
			//Coalesces frequent checks
			return true;

		if (!rdb.IsCurrent())
			return false;

		if (allowUpdates && !rdb.Update())
			return false;

		_RDBModificationSerial = t;
		_RDBTestTime = DateTime.Now;
		return true;
	}


	public class HandleReference : IDisposable
	{
		private SearchEngineHandle _Owner;
		public SearchEngineHandle Handle => _Owner;
		public HandleReference(SearchEngineHandle owner)
		{
			_Owner = owner;
			Interlocked.Increment(ref owner._Refs);
		}
		public void Dispose()
		{
			// Exchange makes each reference decrement at most once, even if both Dispose and the
			// finalizer run.
			var o = Interlocked.Exchange(ref _Owner, null);
			if(o != null && Interlocked.Decrement(ref o._Refs) == 0)
			{
				o.Dispose();
			}
		}
		~HandleReference() { Dispose(); }
		public HandleReference Duplicate() { return new HandleReference(_Owner); }

		public ProjectJalsaVioBackend.ResolvedSymbol FindSymbol(SymbolLookup ProjectFile, string RelativeOriginalPath, bool IgnoreCase, ExpressionMode ResolutionMode)
		{
			// Returns null when the reference was disposed or nothing is found.
			var file = _Owner?.GetEngine()?.FindOccurrences(ProjectFile, RelativeOriginalPath, IgnoreCase, (int)ResolutionMode);
			if (file == null)
				return null;

			return new ProjectJalsaVioBackend.ResolvedSymbol(ProjectFile, file.Hash) { Overloads = file.Occurrences };
		}
	}
}
