/*
 * Runs delegates one at a time on a single dedicated thread and hands each result or exception
 * back to the caller that queued it. Execute adds a work item under _lock, releases the semaphore
 * once per item, then blocks on that item's event. The worker thread waits on the semaphore, takes
 * one item, runs it and signals the event. A null item queued by Stop or Dispose ends the loop and
 * raises Stopped.
 */
using System;
using System.Collections.Generic;
using System.Threading;

internal class SerialWorker:IDisposable {
	private Thread _thread;
	public event ThreadStart Stopped;
	private static SerialWorker _instance;
	private Queue<WorkItem> _queue=new Queue<WorkItem>();
	private object _lock=new object();
	private Semaphore _signal=new Semaphore(0, int.MaxValue);
	private static object _instanceLock=new object();

	public SerialWorker() {
		_thread=new Thread(ProcessQueue);
		_thread.Start();
	}

	[STAThread]
	private void ProcessQueue() {
		while(true) {
			_signal.WaitOne();
			WorkItem item;
			lock(_lock)
				item=_queue.Dequeue();
			if(item==null)
				break;
			try {
				if(item.Cancelled)
					item.Error=new OperationCanceledException();
				else
					item.Callback();
			} catch(Exception ex) {
				item.Error=ex;
			}
			// Set is guarded because a caller that timed out has already closed this event by
			// disposing the item.
			try {
				item.Completed.Set();
			} catch {
			}
		}
		try {
			if(Stopped!=null)
				Stopped();
		} catch {
		}
	}

	public ResultType Execute<ResultType>(WorkFunction<ResultType> function, int timeout=-1) {
		if(function==null) throw new InvalidOperationException();
		ResultType result=default(ResultType);
		using(var item=new WorkItem { Callback=()=> { result=function(); } }) {
			lock(_lock)
				_queue.Enqueue(item);
			_signal.Release();
			if(!item.Completed.WaitOne(timeout, false)) {
				item.Cancelled=true;
				throw new OperationCanceledException();
			}
			if(item.Error!=null) throw item.Error;
			return result;
		}
	}

	public void Stop() {
		lock(_lock)
			_queue.Enqueue(null);
		_signal.Release();
	}

	public void Abort() {
		_thread.Abort();
	}

	public void Dispose() {
		Stop();
	}

	public static SerialWorker GetInstance(out ThreadStart disposer) {
		disposer=null;
		// The unlocked check is a fast path, and only the call that creates the instance gets a
		// non-null disposer.
		if(_instance!=null) return _instance;
		lock(_instanceLock) {
			if(_instance==null) {
				_instance=new SerialWorker();
				disposer=_instance.Dispose;
			}
			return _instance;
		}
	}

	private class WorkItem:IDisposable {
		public ThreadStart Callback;
		public bool Cancelled;
		public Exception Error;
		public void Dispose() {
			Completed.Close();
		}
		public ManualResetEvent Completed=new ManualResetEvent(false);
	}

	public delegate ResultType WorkFunction<ResultType>();
}
