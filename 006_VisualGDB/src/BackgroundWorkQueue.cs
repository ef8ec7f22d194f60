/*
 * Runs actions in the background, and runs actions that share a non-null label one at a time, in
 * the order they were enqueued. The first call for a label adds an empty queue for it and starts a
 * worker. Later calls for that label only append to the queue, and the worker drains it before
 * removing the label. With a null label each action gets its own worker and no ordering.
 * Exceptions go to the caller's callback or to the logger.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Threading;
using MeldeTia.Tools;


internal class BackgroundWorkQueue
{
    /// <summary>
    /// Label to queue of actions waiting behind the active worker for that label. It is guarded by
    /// locking the dictionary itself, and an entry exists exactly while a worker for that label
    /// runs.
    /// </summary>
    private static Dictionary<object, KeyedQueue> _QueuesPerObject = new Dictionary<object, KeyedQueue>();

    class KeyedQueue
    {
        public readonly Queue<Action> pending = new Queue<Action>();
    }
    public static void Enqueue(Action method, Action<Exception> exceptionCallback, object label)
    {                       
        if (label != null)
        {
            lock(_QueuesPerObject)
            {
                KeyedQueue queue;
                // An existing entry means a worker is already running, so the action is only
                // appended. That worker later runs it with its own exceptionCallback, because only
                // the action is stored.
                if(_QueuesPerObject.TryGetValue(label, out queue))
                {
                    queue.pending.Enqueue(method);
                    return;
                }
                else
                    _QueuesPerObject[label] = new KeyedQueue();
            }
            
        }

        ThreadStart ts = delegate
        {
            var action = method;
            for(;;)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    if (exceptionCallback != null)
                    {
                        try
                        {
                            exceptionCallback(ex);
                        }
                        catch
                        {
                        }
                    }
                    else
                        Logger.Logger6.ReportException(ex, "unhandled exception in background thread");
                }

                if (label == null)
                    break;
                // Checking and removing the entry under the same lock that Enqueue takes means a
                // concurrent Enqueue either lands in the queue before removal or finds no entry
                // and starts a new worker.
                lock (_QueuesPerObject)
                {
                    var queue = _QueuesPerObject.GetOrDefault(label);
                    if (queue == null)
                        break;

                    if (queue.pending.Count > 0)
                    {
                        action = queue.pending.Dequeue();
                        continue;
                    }
                    else
                        _QueuesPerObject.Remove(label);
                    break;
                }
            }
        };

        try
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback(delegate { ts(); }));             
        }
        catch
        {
            // If the thread pool refuses the work item, a dedicated thread runs the same delegate
            // instead.
            new Thread(ts).Start();
        }
    }
}
