using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Finds, in the background, the translation unit a file is to be parsed in (for a header, a
/// source file that includes it). It reports how far it got, can be cancelled, and hands out the
/// handle once it is done.
/// </summary>
public class LookupWorker : MarshalByRefObject, ILookupTask
{
	public enum LookupStage
	{
		Initializing,
		/// <summary>Reading the tree of included files (CurrentFile is the file being read).</summary>
		CachingDirectory,
		/// <summary>Counting the source files that may include the file.</summary>
		TotalCount,
		/// <summary>Checking candidates one by one (Completed of Total done).</summary>
		Progress,
		Finished,
	}

	[Serializable]
	public struct Status
	{
		public LookupStage CurrentState;
		public string CurrentFile;
		public int Completed;
		public int Total;
	}

	readonly Func<LookupWorker, KeyValuePair<DocumentHandle, bool>> _Lookup;
	readonly ManualResetEvent _Done = new ManualResetEvent(false);
	readonly object _Lock = new object();
	readonly Thread _Thread;
	Status _Status;
	DocumentHandle _Result;
	bool _WithoutMasterTU;
	Exception _Error;
	volatile bool _CancelRequested;

	/// <summary>
	/// Starts the lookup at once. The function returns the unit and whether the file had to be
	/// parsed without an including source file; it reports progress through ReportProgress and
	/// should stop early once IsCancellationRequested is set.
	/// </summary>
	public LookupWorker(Func<LookupWorker, KeyValuePair<DocumentHandle, bool>> lookup)
	{
		_Lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
		_Thread = new Thread(Run) { IsBackground = true, Name = "Translation unit lookup" };
		_Thread.Start();
	}

	void Run()
	{
		try
		{
			var result = _Lookup(this);
			lock (_Lock)
			{
				_Result = result.Key;
				_WithoutMasterTU = result.Value;
			}
		}
		catch (Exception ex)
		{
			lock (_Lock)
				_Error = ex;
		}
		finally
		{
			lock (_Lock)
				_Status.CurrentState = LookupStage.Finished;
			_Done.Set();
		}
	}

	public bool IsCancellationRequested => _CancelRequested;

	public void ReportProgress(LookupStage stage, string currentFile, int completed, int total)
	{
		lock (_Lock)
			_Status = new Status { CurrentState = stage, CurrentFile = currentFile, Completed = completed, Total = total };
	}

	public Status GetStatus()
	{
		lock (_Lock)
			return _Status;
	}

	/// <summary>True while the lookup is still running.</summary>
	public bool IsRunning => !_Done.WaitOne(0);

	/// <summary>
	/// Waits up to timeoutMs for the lookup; returns false while it is still running. A failed
	/// lookup gives an invalid handle.
	/// </summary>
	public bool TryGetResult(int timeoutMs, out DocumentHandle handle, out bool withoutMasterTU)
	{
		if (!_Done.WaitOne(timeoutMs))
		{
			handle = default(DocumentHandle);
			withoutMasterTU = false;
			return false;
		}
		lock (_Lock)
		{
			handle = _Error == null ? _Result : default(DocumentHandle);
			withoutMasterTU = _WithoutMasterTU;
		}
		return true;
	}

	/// <summary>The exception the lookup ended with, or null.</summary>
	public Exception Error
	{
		get
		{
			lock (_Lock)
				return _Error;
		}
	}

	/// <summary>Asks the lookup to stop and waits up to timeoutMs for it.</summary>
	public bool Cancel(int timeoutMs)
	{
		_CancelRequested = true;
		return _Done.WaitOne(timeoutMs);
	}

	/// <summary>Stops the lookup for good; its result, if any, is no longer wanted.</summary>
	public void Abort(int timeoutMs)
	{
		Cancel(timeoutMs);
	}

	public void Dispose()
	{
		_CancelRequested = true;
	}

	public override object InitializeLifetimeService()
	{
		// Lives as long as the engine keeps it.
		return null;
	}
}
