using System;
using System.Security;
using System.Security.Permissions;

#region RemoteObjectHolder
/// <summary>
/// Controls an object instantiated within a separate process.
/// The object is terminated and re-created if it throws a communication exception.
/// </summary>
/// <typeparam name="_Ty"></typeparam>
internal class RemoteObjectHolder<_Ty> where _Ty : class, IDisposable
{
    /// <summary>
    /// Callback to return object instance.
    /// </summary>
    public delegate T1 ResultFunc<T1, _Arg1>(_Arg1 obj);

    /// <summary>
    /// The exception execution strategy manager.
    /// </summary>
    public readonly ExecutionManager manager;

    /// <summary>
    /// Actual object instance.
    /// </summary>
    _Ty instance;

    /// <summary>
    /// Function used to create new instances of the object within the remote process.
    /// </summary>
    readonly ExecutionManager.ExecutionDelegate<_Ty> constructor;

    /// <summary>
    /// Reference to the remote process (or thread) ID.
    /// </summary>
    object processId;

    /// <summary>
    /// Target of lock.
    /// </summary>
    object syncRoot = new object();

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="workerExecManager">Worker execution manager to use.</param>
    /// <param name="constructor">Object constructor called in a remote process.</param>
    /// <param name="createImmediately">True to create the object immediately.</param>
    public RemoteObjectHolder(ExecutionManager workerExecManager, ExecutionManager.ExecutionDelegate<_Ty> constructor, bool createImmediately = true)
    {
        manager = workerExecManager;
        this.constructor = constructor;
        if (createImmediately)
            EnsureCreated();
    }

    /// <summary>
    /// Creates object in the remote process, if it doesn't exist.
    /// </summary>
    void EnsureCreated()
    {
        lock (syncRoot)
        {
            // Creates the object at most once until a failure or Release resets instance to null.
            if (instance == null)
            {
                instance = manager.Execute<_Ty>(CreateInstance);
                // The process id is recorded together with the instance, so ShouldRecover can
                // later tell whether a failing call used a process that has since been replaced.
                processId = manager.GetProcessId();
            }
        }
    }

    /// <summary>
    /// Returns true if the object has been created.
    /// </summary>
    public bool IsCreated()
    {
        lock (syncRoot)
            return instance != null;
    }

    /// <summary>
    /// Executes a function that does not return a value in the remote process
    /// </summary>
    /// <param name="function">Function to execute remotely</param>
    /// <param name="retryMode">Recovery mode for the function execution</param>
    public void ExecuteAction(Callback<_Ty> function, CallOptions retryMode = CallOptions.Default2)
    {
        ExecuteWithRetry<int>(delegate(_Ty obj) { function(obj); return 0; }, retryMode);
    }

    /// <summary>
    /// Unwinds nested reflection exceptions.
    /// </summary>
    /// <param name="perror">Exception to unwind</param>
    /// <returns>Unwinded exception</returns>
    static Exception UnwindException(Exception perror)
    {
        // Strips every TargetInvocationException layer that has an inner exception. For example,
        // TIE(TIE(IOException)) becomes IOException.
        for (; ; )
        {
            System.Reflection.TargetInvocationException ti = perror as System.Reflection.TargetInvocationException;
            if (ti == null || ti.InnerException == null)
                break;
            perror = ti.InnerException;
        }

        return perror;
    }

    /// <summary>
    /// Invokes the worker thread with a simple retry logic.
    /// </summary>
    /// <typeparam name="_ReturnTy"></typeparam>
    /// <param name="function">Function to invoke</param>
    /// <param name="retry">Recovery mode in case of an remote interaction problem.</param>
    /// <returns></returns>
    public _ReturnTy ExecuteWithRetry<_ReturnTy>(ResultFunc<_ReturnTy, _Ty> function, CallOptions retry = CallOptions.Default2)
    {
        // CachedOnly never creates the object and never retries. It uses the current instance
        // outside the lock, swallows all exceptions and returns default when there is no instance
        // or the call fails.
        if (retry == CallOptions.CachedOnly)
        {
            try
            {
                _Ty obj = instance;
                if (obj != null)
                    return function(obj);
            }
            catch
            {
            }
            return default(_ReturnTy);
        }

        // The loop runs at most twice. Only the first failure may trigger recreation, and a second
        // failure is rethrown.
        for (int i = 0; ; i++)
        {
            try
            {
                lock (syncRoot)
                    EnsureCreated();
                // The instance field is read inside the delegate at execution time, so the call
                // uses whatever object is current at that moment.
                return manager.Execute(delegate
                {
                    return function(instance);
                });
            }
            catch (Exception expt)
            {
                if (i == 0)
                {
                    Exception r = UnwindException(expt);
                    // The original (wrapped) exception goes to ShouldRecover, while the unwound
                    // one is only used for the RemoteObjectUnusableException check.
                    if (r is RemoteObjectUnusableException || manager.ShouldRecover(expt, processId))
                    {
                        lock (syncRoot)
                            instance = null;

                        continue;
                    }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Closes the instance within a remote process.
    /// </summary>
    public void Release()
    {
        lock (syncRoot)
        {
            // The call goes through ExecuteWithRetry with the default mode, so a broken instance
            // may first be recreated and then disposed.
            if (instance != null)
                ExecuteWithRetry<int>(delegate(_Ty obj) { obj.Dispose(); return 0; });
            instance = null;
        }
    }


    /// <summary>
    /// Ignoring-exception convenience wrapper for Release()
    /// </summary>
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

    /// <summary>
    /// Function to call the constructor. Runs in the inner worker thread.
    /// </summary>
    /// <returns></returns>
    _Ty CreateInstance()
    {
        // The result is assigned to instance as well as returned, so the field is already set
        // while the call is still inside manager.Execute.
        return instance = constructor();
    }
}
#endregion
