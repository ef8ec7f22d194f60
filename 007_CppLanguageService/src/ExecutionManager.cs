using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Security.Permissions;
using System.Threading;
using System.Reflection;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Contexts;
using System.Runtime.Remoting.Messaging;

#region ExecutionManager

internal abstract class ExecutionManager : IDisposable
{
	#region Delegates
	public delegate _Ty ExecutionDelegate<_Ty>();
	#endregion

	/// <summary>
	/// Determines if a communication exception should be handled.
	/// </summary>
	/// <param name="ex">Exception to analyze.</param>
	/// <param name="pid">Remote object ID.</param>
	/// <returns>True if the exception has been handled.</returns>
	public abstract bool ShouldRecover(Exception ex, object pid);

	/// <summary>
	/// Returns the ID of the object executing the code, if any.
	/// </summary>
	/// <returns></returns>
	public abstract object GetProcessId();

	/// <summary>
	/// Executes the specified function.
	/// </summary>
	/// <typeparam name="_Ty">Return type of the executed function.</typeparam>
	/// <param name="function">Function to execute.</param>
	/// <returns></returns>
	public abstract _Ty Execute<_Ty>(ExecutionDelegate<_Ty> function);

	/// <summary>
	/// Releases the execution resources.
	/// </summary>
	public abstract void Dispose();

	#region WorkerThreadExecutionManager
	/// <summary>
	/// Moves execution to the same thread as the worker instance.
	/// </summary>
	public class WorkerThreadExecutionManager : ExecutionManager
	{
		/// <summary>
		/// Thread of the worker.
		/// </summary>
		Thread workerThread;
		/// <summary>
		/// Target of monitor locks.
		/// </summary>
		object syncRoot = new object();
		/// <summary>
		/// True if the thread is scheduled to terminate.
		/// </summary>
		bool terminating;
		/// <summary>
		/// Semaphore to schedule thread execution.
		/// </summary>
		Semaphore startSemaphore = new Semaphore(0, int.MaxValue);
		/// <summary>
		/// Semaphore to wait for the thread execution end.
		/// </summary>
		Semaphore doneSemaphore = new Semaphore(0, int.MaxValue);
		/// <summary>
		/// Current function to execute.
		/// </summary>
		ExecutionDelegate<object> currentFunction;
		/// <summary>
		/// Exception thrown from the target thread, or NULL.
		/// </summary>
		Exception threadException;

		/// <summary>
		/// Constructor.
		/// </summary>
		public WorkerThreadExecutionManager()
		{
			// The worker thread is started here and is never marked as a background thread, so it
			// keeps the process alive until Dispose sets terminating and releases it.
			workerThread = new Thread(ThreadProc);
			workerThread.Start();
		}

		/// <summary>
		/// Thread function.
		/// </summary>
		void ThreadProc()
		{
			while (true)
			{
				// Each Release of startSemaphore runs exactly one iteration, which either stops
				// the loop or runs currentFunction and then releases doneSemaphore once.
				startSemaphore.WaitOne();
				try
				{
					// Checked inside the try so a terminate request leaves the loop without
					// releasing doneSemaphore, because Dispose waits on Join and not on the
					// semaphore.
					if (terminating)
						break;
					threadException = null;
					currentFunction();
				}
				catch (Exception ex)
				{
					// The exception is stored rather than rethrown, so one failing function does
					// not end the loop. The caller rethrows it wrapped.
					threadException = ex;
				}
				doneSemaphore.Release();
			}
		}

		/// <summary>
		/// Determines if a communication exception should be handled.
		/// </summary>
		/// <param name="ex">Exception to analyze.</param>
		/// <param name="pid">Remote object ID.</param>
		/// <returns>Always 'no'.</returns>
		public override bool ShouldRecover(Exception ex, object pid)
		{
			return false;
		}

		/// <summary>
		/// Executes the specified function in the worker thread
		/// </summary>
		/// <typeparam name="_Ty">Return type of the executed function.</typeparam>
		/// <param name="function">Function to execute.</param>
		/// <returns></returns>
		public override _Ty Execute<_Ty>(ExecutionDelegate<_Ty> function)
		{
			// A call made on the worker thread itself runs inline. Otherwise it would wait on
			// doneSemaphore, which only this same thread can release.
			if (Thread.CurrentThread.ManagedThreadId == workerThread.ManagedThreadId)
				return function();

			// The lock ensures only one caller at a time owns currentFunction, threadException and
			// ret.
			lock (syncRoot)
			{
				_Ty ret = default(_Ty);
				if (terminating)
					throw new ObjectDisposedException(GetType().Name);

				// The result is captured through ret, so the delegate can be held as
				// ExecutionDelegate<object> whatever _Ty is.
				currentFunction = delegate
				{
					return ret = function();
				};

				threadException = null;
				// The caller polls every 300 ms until the worker signals done. A function that
				// never returns blocks this caller for good.
				startSemaphore.Release();
				while (!doneSemaphore.WaitOne(300)) ;
				// Wrapped in TargetInvocationException. RemoteObjectHolder.UnwindException removes
				// this wrapper to reach the original exception.
				if (threadException != null)
					throw new System.Reflection.TargetInvocationException(threadException);
				return ret;
			}
		}

		/// <summary>
		/// Stop the execution thread.
		/// </summary>
		public override void Dispose()
		{
			lock (syncRoot)
			{
				// This is set under the same lock as Execute, so no new call can be queued after
				// it. A call already running finishes before Dispose takes the lock.
				terminating = true;
				startSemaphore.Release();
			}
			// Join waits for the worker thread to exit. If the worker is blocked in a function,
			// Dispose blocks too.
			workerThread.Join();	// Ensures the thread really dies before we allow application to unload the DLL
		}

		/// <summary>
		/// Returns object associated with the thread, if any.
		/// </summary>
		/// <returns></returns>
		public override object GetProcessId()
		{
			return null;
		}
	}
	#endregion

	#region ProcessExecutionManager
	/// <summary>
	/// Executes worker code in a separate process.
	/// </summary>
	public class ProcessExecutionManager : ExecutionManager
	{
		/// <summary>
		/// The process which runs the worker code.
		/// </summary>
		Process process;
		/// <summary>
		/// Job object controlling the worker process.
		/// </summary>
		ProcessJob job;

		/// <summary>
		/// Provides a mechanism for deciding whether communication exceptions
		/// should be thrown further, or treated as normal return values
		/// </summary>
		public delegate bool ThreadOwnershipCheck(Thread thread);

		/// <summary>
		/// Callback fired to notify client code that the communication exception has been handled.
		/// </summary>
		/// <param name="expt">Exception which has been passed from Execute</param>
		/// <param name="launchNew">True to indicate that a remote processs associated with this object has terminated and should be relaunched.</param>
		public delegate void ExceptionHandler(Exception expt, bool launchNew);

		/// <summary>
		/// Callback invoked when a communication exception is analyzed.
		/// </summary>
		public event ExceptionHandler ExceptionRaised;

		/// <summary>
		/// Determines if a communication exception should be handled by terminating the worker process.
		/// </summary>
		/// <param name="ex">Exception to analyze.</param>
		/// <param name="pid">ID of the terminated remote process.</param>
		/// <returns>True if the remote process exited.</returns>
		public override bool ShouldRecover(Exception ex, object pid)
		{
			Process p = process;
			// A call is treated as recoverable when the process has exited, when pid is not an
			// int, or when pid no longer matches the current process Id. For example, pid 1200
			// against a relaunched process 1350 gives true.
			bool destroy = (p != null && p.HasExited) || !(pid is int) || (int)pid != p.Id;
			if (ExceptionRaised != null)
				ExceptionRaised(ex, destroy);
			return destroy;
		}

		/// <summary>
		/// Callback function invoked to determine if a function invocation should be redirected
		/// to the worker thread.
		/// </summary>
		public event ThreadOwnershipCheck OwnershipChanged;

		/// <summary>
		/// Executes the specified function in the worker process .
		/// </summary>
		/// <typeparam name="_Ty">Return type of the executed function.</typeparam>
		/// <param name="function">Function to execute.</param>
		/// <returns></returns>
		public override _Ty Execute<_Ty>(ExecutionDelegate<_Ty> function)
		{
			// If a subscriber claims the current thread, the call is routed through the dedicated
			// worker thread. Otherwise it runs directly on the calling thread.
			if (OwnershipChanged != null && OwnershipChanged(Thread.CurrentThread))
				return worker.Execute<_Ty>(function);
			return function();
		}

		/// <summary>
		/// Constructor.
		/// </summary>
		public ProcessExecutionManager()
		{
		}

		/// <summary>
		/// Kills the worker process.
		/// </summary>
		public override void Dispose()
		{
			// The field is copied into a local first, so a concurrent swap in GetRemoteObject
			// cannot turn it null between the check and Dispose.
			ProcessJob nc = job;
			if (nc != null)
				nc.Dispose();
			if (worker != null)
			{
				worker.Dispose();
				worker = null;
			}
		}

		/// <summary>
		/// Starts a remote process which runs the code.
		/// </summary>
		/// <typeparam name="_Ty">Factory object type</typeparam>
		/// <param name="p">Remote process object.</param>
		/// <param name="uri">Connection strings for the remote object.</param>
		/// <returns></returns>
		internal _Ty GetRemoteObject<_Ty>(Process p, string uri)
		{
			process = p;
			// The new job is swapped in atomically before the old one is disposed, so job always
			// refers to a live job for the newest process.
			ProcessJob a = Interlocked.Exchange(ref job, new ProcessJob(true, new Process[] { p }));
			if (a != null)
				a.Dispose();
			// This returns a proxy for the object at uri. Whether the connection works is only
			// found out on the first call made through it.
			return (_Ty)Activator.GetObject(typeof(_Ty), uri);
		}

		/// <summary>
		/// Returns the remote process ID.
		/// </summary>
		/// <returns></returns>
		public override object GetProcessId()
		{
			Process p = process;
			return p != null ? (object)p.Id : null;
		}

		/// <summary>
		/// Every process manager owns its own worker thread from construction onward, even if
		/// OwnershipChanged never routes a call to it.
		/// </summary>
		WorkerThreadExecutionManager worker = new WorkerThreadExecutionManager();
	}
	#endregion
}

#endregion
