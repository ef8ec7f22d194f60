/*
 * Runs operations on remote objects through execution managers, which choose the thread a delegate
 * runs on and decide whether a failure calls for recreating the object. The worker-thread manager
 * passes one delegate at a time to a dedicated thread through two semaphores and rethrows any
 * failure wrapped. The process manager sends calls to such a worker when its thread filter accepts
 * the calling thread, and judges retries by the hosting process's state and id. RemoteObjectHolder
 * creates its instance through a manager, records the manager's context id at creation, and
 * retries a failed operation once after discarding the instance.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Threading;

public class RemoteObjectUnusableException : Exception
{
	public RemoteObjectUnusableException() : base("Remote object is unusable") { }
}

/// <summary>
/// Base class for operations executed on a worker thread or on behalf of a remote process.
/// </summary>
internal abstract class ExecutionManager : IDisposable
{
	public abstract bool ShouldRetry(Exception e, object service_keep_alive_params);
	public abstract object GetContextId();
	public abstract _Ty Execute<_Ty>(ExecutionDelegate<_Ty> createInstance);

	public abstract void Dispose();

	#region Implementation of the abstract base class
	protected ExecutionManager() {}

	/// <summary>
	/// This implementation calls the delegates on a dedicated worker thread
	/// </summary>
	public class WorkerThreadExecutionManager : ExecutionManager
	{
		public WorkerThreadExecutionManager()
		{
			m_WorkingThread = new Thread(thread_proc);
			m_WorkingThread.Start();
		}

		void thread_proc()
		{
			for(; ;)
			{
				// Each Release of m_StartWorking wakes the loop for one job; Dispose also releases
				// it after setting m_IsTerminating, so the loop exits instead of running a
				// delegate.
				m_StartWorking.WaitOne();
				try
				{
					if(m_IsTerminating) 
						break;
					m_LastException = null;
					m_PleaseWork();// Execute something by user delegate
				}
				catch(Exception e){m_LastException = e;}
				// Released even when the delegate threw, so the waiting caller in Execute always
				// wakes and can then read m_LastException.
				m_WorkIsCompleted.Release();
			}
		}

		public override bool ShouldRetry(Exception e, object service_keep_alive_params)
		{
			return false;
		}

		public override _Ty Execute<_Ty>(ExecutionDelegate<_Ty> createInstance)
		{
			_Ty ret = default(_Ty);
			// The wrapper stores the typed result in the captured local ret, because the worker
			// thread only runs ExecutionDelegate<object>.
			ExecutionDelegate<object> deleg=delegate{return ret = createInstance();};
			
			// A call made on the worker thread itself runs inline, because queueing it would wait
			// for a job that only this same thread could run.
			if(Thread.CurrentThread.ManagedThreadId == m_WorkingThread.ManagedThreadId)
				return createInstance();
			// The lock lets only one caller at a time set m_PleaseWork and wait for it, so jobs
			// never overwrite each other.
			lock(m_WorkSynchro)
			{
				if(m_IsTerminating)
					throw new ObjectDisposedException("WorkerThreadExecutionManager");
				ret = default(_Ty);
				m_PleaseWork = deleg;
				m_LastException = null;
				m_StartWorking.Release();
				
				// Waits in 300 ms slices until the worker signals completion; there is no overall
				// timeout.
				do{}while(!m_WorkIsCompleted.WaitOne(300));
				if(m_LastException != null)
					throw new TargetInvocationException(m_LastException);
				return ret;
			}
		}																							   

		public override void Dispose()
		{
			// Uses the same lock as Execute, so termination is signalled only between jobs; Join
			// then waits for the loop to exit.
			lock(m_WorkSynchro)
			{
				m_IsTerminating = true;
				m_StartWorking.Release();
			}
			m_WorkingThread.Join();			
		}

		public override object GetContextId()
		{
			return null;
		}

		Thread m_WorkingThread;
		bool   m_IsTerminating = false;
		ExecutionDelegate<object> m_PleaseWork;
		Exception m_LastException;
		Object m_WorkSynchro = new Object();
		Semaphore m_StartWorking = new Semaphore(0, int.MaxValue);
		Semaphore m_WorkIsCompleted = new Semaphore(0, int.MaxValue);
	}

	/// <summary>
	/// This implementation is bound to a spawned process whose remote objects are used.
	/// Delegates are run on a worker thread when the thread filter accepts the calling thread.
	/// </summary>
	public class ProcessExecutionManager : ExecutionManager
	{
		public delegate bool ThreadFilter(System.Threading.Thread t);
		public delegate void ExceptionHandler(Exception e, bool restartNeeded);

		Process m_RemotedProc;
		JobObject m_RemotedProcJunction;

		public event ExceptionHandler ErrorHandled;
		public event ThreadFilter ThreadFilterChanged;

		public override bool ShouldRetry(Exception e, object service_keep_alive_params)
		{
			// A retry is needed when the hosting process has exited, or when the context id saved
			// at instance creation is not an int equal to the current process id. For example, an
			// object made in process 1200 no longer matches once the manager is attached to
			// process 1300.
			bool restart_needed = m_RemotedProc != null && m_RemotedProc.HasExited;
			if (!restart_needed)
			{
				if (!(service_keep_alive_params is int) || (int)service_keep_alive_params != m_RemotedProc.Id)
					restart_needed = true;
			}
			// Listeners are told about every failure handled here, together with the restart
			// decision.
			if (ErrorHandled != null) 
				ErrorHandled(e, restart_needed);
			return restart_needed;
		}

		/// <summary>
		/// Binds the process and connects to its remote object
		/// </summary>
		/// <param name="proc">Process that hosts the remote object</param>
		/// <param name="uri">Remote .Net Remoting address</param>
		internal _Ty AttachRemote<_Ty>(Process proc, string uri)
		{
			m_RemotedProc = proc;
			// The new job object is swapped in atomically, and the previous one is disposed
			// afterwards.
			JobObject old = Interlocked.Exchange(ref m_RemotedProcJunction, new JobObject(true, new Process[] { proc }));
			if (old != null) old.Dispose();
			// Activator.GetObject only builds a remoting proxy for the uri; the remote process is
			// first contacted when a member is called.
			return (_Ty)Activator.GetObject(typeof(_Ty), uri);
		}

		public override _Ty Execute<_Ty>(ExecutionDelegate<_Ty> createInstance)
		{
			// Threads the filter accepts run the delegate on the watchdog worker thread; other
			// threads, and all threads when no handler is attached, run it inline.
			if (ThreadFilterChanged != null && ThreadFilterChanged(Thread.CurrentThread))
			{
				return m_WatchdogProc.Execute(createInstance);
			}
			return createInstance();
		}

		public override void Dispose()
		{				
			JobObject j = m_RemotedProcJunction;
			if (j != null) j.Dispose();
			if (m_WatchdogProc != null)
			{
				m_WatchdogProc.Dispose();
				m_WatchdogProc = null;
			}
		}

		public override object GetContextId()
		{
			Process p = m_RemotedProc;
			return p == null ? null : (object)p.Id;
		}

		WorkerThreadExecutionManager m_WatchdogProc = new WorkerThreadExecutionManager();
	}
	#endregion

	public delegate _Ty ExecutionDelegate<_Ty>();
} // End of class

internal class RemoteObjectHolder<_Ty> where _Ty : class, IDisposable
{
	public readonly ExecutionManager executionManager;
	
	public RemoteObjectHolder(ExecutionManager executor, ExecutionManager.ExecutionDelegate<_Ty> createFunc, bool isImmediate = true)
	{
		executionManager = executor;
		m_FactoryMethod = createFunc;
		if (isImmediate)
			EnsureInstantiated();
	}

	void EnsureInstantiated()
	{
		lock (m_SyncRoot)
		{
			if (m_Instance == null)
			{
				// invoker also assigns m_Instance on the executing thread. The context id saved
				// next is later passed to ShouldRetry to detect that the process has changed.
				m_Instance = executionManager.Execute<_Ty>(invoker);
				m_ExecutorParams = executionManager.GetContextId();
			}
		}
	}

	/// <summary>
	/// Is the remote object created?
	/// </summary>
	public bool IsCreated()
	{
		lock (m_SyncRoot)
		{
			return m_Instance != null;
		}
	}

	public void Execute(ObjectAction<_Ty> deleg, FeatureState invocation = FeatureState.Default2)
	{
		ExecuteWithRetry<int>(
			delegate(_Ty wrapper) { deleg(wrapper); return 0; },
			invocation);
	}

	static Exception DoUnwrapException(Exception ex)
	{
		// Peels nested TargetInvocationException layers, such as the one added by the
		// worker-thread manager, down to the innermost cause; an exception with no inner exception
		// is returned as is.
		for (TargetInvocationException tie; (tie = ex as TargetInvocationException) != null && tie.InnerException != null; ex = tie.InnerException) {}
		return ex;
	}

	public delegate _ReturnTy ObjectOperation<_ReturnTy, _Arg1>(_Arg1 arg);

	public _ReturnTy ExecuteWithRetry<_ReturnTy>(ObjectOperation<_ReturnTy, _Ty> deleg, FeatureState invocation = FeatureState.Default2)
	{
		// CachedOnly never creates the instance and never retries: it runs on the existing
		// instance and returns the default value when there is none or the operation throws.
		if (invocation == FeatureState.CachedOnly)
		{
			try
			{
				var instance = m_Instance;
				if (instance != null)
					return deleg(instance);
			}
			catch { }
			return default(_ReturnTy);
		}
		// Make up to two attempts of the operation
		for(int wasTried = 0; ; ++wasTried)
		{
			try
			{
				lock (m_SyncRoot)
				{
					EnsureInstantiated();
				}
				// The delegate reads m_Instance when it runs on the manager's chosen thread, not
				// at the moment of this call.
				return executionManager.Execute<_ReturnTy>(delegate { return deleg(this.m_Instance); });
			}
			catch (Exception e)
			{
				// If the remote object is unusable or the execution manager asks for a retry,
				// drop the instance so that a new one is created on the next try.
				if (wasTried == 0 && ((DoUnwrapException(e) is RemoteObjectUnusableException) || executionManager.ShouldRetry(e, m_ExecutorParams)))
				{
					lock (m_SyncRoot)
					{
						m_Instance = null;
					}
					continue;
				}
				// Reached on the second failure, or on a first failure that is neither unusable
				// nor judged retryable. ShouldRetry is not consulted when the unwrapped cause is
				// already RemoteObjectUnusableException.
				throw;
			}
		}
	}

	public void Release()
	{
		lock (m_SyncRoot)
		{
			if (m_Instance != null)
			{
				// Disposes the remote object through the manager. If that throws, the exception
				// leaves before the reference is cleared; TryRelease swallows it.
				ExecuteWithRetry<int>(delegate(_Ty disposable) { disposable.Dispose(); return 0; }, FeatureState.Default2);
			}
			m_Instance = null;
		}
	}
	public void TryRelease()
	{
		try
		{
			Release();
		}
		catch
		{
		}
	}

	readonly ExecutionManager.ExecutionDelegate<_Ty> m_FactoryMethod;
	_Ty m_Instance;
	object m_SyncRoot = new Object();
	object m_ExecutorParams;

	_Ty invoker() { return m_Instance = m_FactoryMethod(); }
}
