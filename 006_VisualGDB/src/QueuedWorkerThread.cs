using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// A background thread that runs queued actions one after another, in the order they were
/// appended. Disposing queues a null action, which ends the thread once the earlier ones ran.
/// Derived classes may replace ThreadBody to wrap each action.
/// </summary>
public class QueuedWorkerThread : IDisposable
{
	protected readonly object queueLock = new object();
	protected readonly Queue<ThreadStart> queue = new Queue<ThreadStart>();
	protected readonly AutoResetEvent _event = new AutoResetEvent(false);
	readonly Thread _Thread;
	bool _Disposed;

	public QueuedWorkerThread()
	{
		_Thread = new Thread(ThreadBody) { IsBackground = true, Name = GetType().Name };
		_Thread.Start();
	}

	/// <summary>Queues an action; it runs after all actions queued before it.</summary>
	public void Append(ThreadStart action)
	{
		if (action == null)
			throw new ArgumentNullException(nameof(action));
		lock (queueLock)
		{
			if (_Disposed)
				throw new ObjectDisposedException(GetType().Name);
			queue.Enqueue(action);
		}
		_event.Set();
	}

	/// <summary>
	/// Runs the queued actions until the null one; an action that throws does not stop the
	/// thread. The event may wake the thread for several queued actions, so the queue is drained
	/// each time.
	/// </summary>
	protected virtual void ThreadBody()
	{
		while (true)
		{
			_event.WaitOne();
			while (true)
			{
				ThreadStart action;
				lock (queueLock)
				{
					if (queue.Count == 0)
						break;
					action = queue.Dequeue();
				}
				if (action == null)
					return;
				try
				{
					action();
				}
				catch
				{
				}
			}
		}
	}

	public void Dispose()
	{
		lock (queueLock)
		{
			if (_Disposed)
				return;
			_Disposed = true;
			queue.Enqueue(null);
		}
		_event.Set();
	}
}
