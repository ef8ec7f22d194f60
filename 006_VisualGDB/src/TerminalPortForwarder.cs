using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

/// <summary>
/// Runs the work a terminal hands off its receive thread (bells, keyboard input to send, screen
/// redraws) on one background thread, in the order it was posted. Redraw requests are merged:
/// while one is waiting, further ones are dropped.
/// </summary>
public class TerminalPortForwarder : Component
{
	readonly object _Lock = new object();
	readonly Queue<ThreadStart> _Queue = new Queue<ThreadStart>();
	Thread _Worker;
	bool _RedrawPending;
	bool _Disposed;

	public TerminalPortForwarder()
	{
	}

	public TerminalPortForwarder(IContainer container)
	{
		container?.Add(this);
	}

	public void Post(ThreadStart action)
	{
		Enqueue(action);
	}

	public void PostInput(ThreadStart action)
	{
		Enqueue(action);
	}

	public void PostRedraw(ThreadStart action)
	{
		lock (_Lock)
		{
			if (_RedrawPending)
				return;
			_RedrawPending = true;
		}
		Enqueue(() =>
		{
			lock (_Lock)
				_RedrawPending = false;
			action();
		});
	}

	void Enqueue(ThreadStart action)
	{
		if (action == null)
			return;
		lock (_Lock)
		{
			if (_Disposed)
				return;
			_Queue.Enqueue(action);
			if (_Worker == null)
			{
				_Worker = new Thread(Run) { IsBackground = true, Name = "Terminal dispatcher" };
				_Worker.Start();
			}
			else
				Monitor.Pulse(_Lock);
		}
	}

	void Run()
	{
		while (true)
		{
			ThreadStart action;
			lock (_Lock)
			{
				while (_Queue.Count == 0 && !_Disposed)
					Monitor.Wait(_Lock);
				if (_Disposed)
					return;
				action = _Queue.Dequeue();
			}

			try
			{
				action();
			}
			catch (Exception ex)
			{
				Logger.Default.LogException(ex, "terminal dispatcher action failed");
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		lock (_Lock)
		{
			_Disposed = true;
			_Queue.Clear();
			Monitor.PulseAll(_Lock);
		}
		base.Dispose(disposing);
	}
}
