/*
 * Runs a subclass's Execute on its own thread, first taking an optional shared mutex so that
 * holders of the same mutex run one at a time, and sends any exception to OnError. Dispose signals
 * cancelEvent, which ends a wait for the mutex. When the work ends, by success, error or
 * cancellation, the thread marks itself complete. The shared lock makes whichever of the thread
 * and SetCompletionCallback comes second invoke the callback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

using MeldeTia.Tools;

abstract class ExclusiveWorker : IDisposable
{
	public ExclusiveWorker(ProjectContext4 buildContext, RemoteFileIndex options, ICommandOutput logger, FileTypeRegistry progress, Mutex buildMutex = null)
	{
		Logger = logger;
		BuildContext = buildContext;
		Options = options;
		WorkerThread = new Thread(BackgroundThread);
		Progress = progress;
		BuildMutex = buildMutex;
	}

	protected readonly ICommandOutput Logger;
	protected readonly ProjectContext4 BuildContext;
	protected readonly RemoteFileIndex Options;
	protected readonly FileTypeRegistry Progress;
	protected readonly ManualResetEvent cancelEvent = new ManualResetEvent(false);
	readonly object m_CompletionLock = new object();

	protected readonly Thread WorkerThread;
	readonly Mutex BuildMutex;
	bool m_IsComplete;
	Action m_Callback;

	public void Dispose()
	{
		cancelEvent.Set();
	}

	public void Start()
	{
		WorkerThread.Start();
	}


	public void SetCompletionCallback(Action callback)
	{
		cancelEvent.Set();
		bool isComplete;
		lock (m_CompletionLock)
		{
			m_Callback = callback;
			isComplete = m_IsComplete;
		}
		if (isComplete)
			callback?.Invoke();
	}


	void BackgroundThread()
	{

		bool mutexAlreadyLocked = false;
		try
		{
			// A short 500 ms attempt comes first; only if it fails is the waiting message logged
			// and the unbounded wait begun.
			if (BuildMutex?.WaitOne(500) == false)
			{
				Logger?.Write("Waiting for the build to complete...", false, null);
				// Index 1 is cancelEvent: cancellation won, so the mutex was never acquired, and
				// the flag stops finally from releasing a mutex this thread does not own.
				if (WaitHandle.WaitAny(new WaitHandle[] { BuildMutex, cancelEvent }) == 1)
				{
					mutexAlreadyLocked = true;
					throw new OperationCanceledException();
				}
			}
			Execute();
		}
		catch (Exception ex)
		{
			OnError(ex);
		}
		finally
		{
			if(!mutexAlreadyLocked)
				BuildMutex?.ReleaseMutex();
			Action callback;
			lock (m_CompletionLock)
			{
				m_IsComplete = true;
				callback = m_Callback;
			}
			callback?.Invoke();
		}
	}

	protected abstract void Execute();
	protected abstract void OnError(Exception ex);

	/// <summary>
	/// Lines are produced lazily, and the reader stays open until enumeration finishes or the
	/// enumerator is disposed.
	/// </summary>
	public static IEnumerable<string> ReadLines(string path)
	{
		using (StreamReader reader = new StreamReader(path))
			while (!reader.EndOfStream)
			{
				string line = reader.ReadLine();
				if (line == null)
					break;
				yield return line;
			}
	}
}
