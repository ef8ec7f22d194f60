using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Runs queued actions one after another on a background thread of its own, in the order they
/// were queued. Queuing null ends the thread once the actions before it have run.
/// </summary>
public class QueuedWorkerThread : IDisposable
{
	/// <summary>
	/// Released once per queued action, so the thread wakes once for each.
	/// </summary>
	protected readonly Semaphore _event = new Semaphore(0, int.MaxValue);
	protected readonly object queueLock = new object();
	protected readonly Queue<ThreadStart> queue = new Queue<ThreadStart>();
	Thread _Thread;

	public void Enqueue(ThreadStart action)
	{
		lock (queueLock)
		{
			queue.Enqueue(action);
			// The thread is started with the first action, after the derived object is set up.
			if (_Thread == null && action != null)
			{
				_Thread = new Thread(ThreadBody) { IsBackground = true, Name = GetType().Name };
				_Thread.Start();
			}
		}
		_event.Release();
	}

	/// <summary>
	/// Takes the actions off the queue and runs them; an action that throws does not stop the
	/// thread.
	/// </summary>
	protected virtual void ThreadBody()
	{
		while (true)
		{
			_event.WaitOne();
			ThreadStart action;
			lock (queueLock)
				action = queue.Dequeue();
			if (action == null)
				break;
			try
			{
				action();
			}
			catch (Exception)
			{
			}
		}
	}

	public void Dispose()
	{
		Enqueue(null);
	}
}
