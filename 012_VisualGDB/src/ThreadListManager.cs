/*
 * Keeps the debugger's thread objects keyed by GDB thread id, each bound to the GdbDebugProgram it
 * belongs to. A map from client names to programs picks the program for each thread, and a default
 * program covers unnamed or unmapped threads. Thread state events create threads, and each new
 * thread is announced to the engine with a ThreadCreateEvent. A full refresh reconciles the map
 * with the session's thread list, adding new ids and removing ids no longer reported. One lock
 * object guards both dictionaries and the default program.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using VisualGDBExtensibility;
using MeldeTia.Tools;

internal class ThreadListManager
{
	private object _lock = new object();
	private Dictionary<int, DebugThread> _debuggerThreads = new Dictionary<int, DebugThread>();
	private readonly DebugSession _helperObjects;
	private readonly VisualGDB.GDBDebugEngine _debugger;
	private Dictionary<string, GdbDebugProgram> _debuggerClientToDebuggerModel = new Dictionary<string, GdbDebugProgram>();
	private GdbDebugProgram _defaultModel;

	public GdbDebugProgram DefaultContext { get { return _defaultModel; } }

	public ThreadListManager(VisualGDB.GDBDebugEngine debugger, DebugSession helperObjects, GdbDebugProgram defaultModel)
	{
		_defaultModel = defaultModel;
		_helperObjects = helperObjects;
		_debugger = debugger;

		// Subscribes to session thread events and registers thread 1 at once, which happens only
		// if a default program was given; UnsubscribeEvents removes the subscription.
		helperObjects.AddThreadStateHandler(OnStateChanged);
		GetOrCreateThread(1, true);
	}

	private void OnStateChanged(object sender, ThreadStateChangedEventArgs ev)
	{
		switch (ev.ChangeType)
		{
			case ThreadChangeType.Created:
				OnCreated(ev.ThreadID, ev.ThreadIDName);
				break;
			// Stopped events go through the same path, so a thread first seen when it stops is
			// still registered.
			case ThreadChangeType.Stopped:
				OnCreated(ev.ThreadID, ev.ThreadIDName);
				break;
		}
	}

	void OnCreated(int ev, string name)
	{
		DebugThread thread;
		lock(_lock)
		{
			GdbDebugProgram model;
			// The program comes from the name mapping, else the default. An existing thread
			// already bound to that program is kept, one bound to another program is replaced, and
			// nothing is created once no program is available.
			if (name == null || !_debuggerClientToDebuggerModel.TryGetValue(name, out model))
				model = _defaultModel;
			if (_debuggerThreads.TryGetValue(ev, out thread) && thread.DebuggerModel == model)
				return;
			if (model == null)
				return;
			_debuggerThreads[ev] = thread = new DebugThread(_debugger, ev, model);
		}
		// The creation event is sent after the lock is released.
		if (thread != null)
			OnCreated(thread);
	}

	void OnCreated(DebugThread thread)
	{
		// Hooking NeedThreadInfoRefresh lets any thread trigger a full refresh of all threads.
		thread.NeedThreadInfoRefresh += OnNeedThreadInfoRefresh;
		_debugger.Send(new ThreadCreateEvent(thread), false);
	}

	private void OnNeedThreadInfoRefresh(DebugThread obj)
	{
		Diagnostics2.Logger.LogLine("Advanced thread info requested");
		RefreshAllThreads();
	}

	public void AddContextMapping(string name, GdbDebugProgram model)
	{
		lock (_lock)
		{
			if (name != null)
				_debuggerClientToDebuggerModel[name] = model;
		}
	}

	public void RemoveContextMapping(string name)
	{
		lock (_lock)
		{
			if (name != null)
				_debuggerClientToDebuggerModel.Remove(name);
		}
	}

	/// <summary>
	/// Looks up a thread; with alwaysCreate set, a missing id is created on the default program and
	/// announced. Unlike the event path, the announcement here happens while the lock is held.
	/// </summary>
	public DebugThread GetOrCreateThread(int id, bool alwaysCreate)
	{
		lock(_lock)
		{
			bool create = false;
			DebugThread result;
			if (!_debuggerThreads.TryGetValue(id, out result))
			{
				if (alwaysCreate && _defaultModel != null)
				{
					_debuggerThreads[id] = result = new DebugThread(_debugger, id, _defaultModel);
					create = true;
				}
			}
			if (result != null && create)
				OnCreated(result);
			return result;
		}
	}

	/// <summary>
	/// Hands back every mapped program plus the default, then clears the mapping and the default,
	/// so later thread events create nothing.
	/// </summary>
	public List<GdbDebugProgram> TakeAllContexts()
	{
		lock (_lock)
		{
			List<GdbDebugProgram> result = new List<GdbDebugProgram>();
			foreach (var thr in _debuggerClientToDebuggerModel.Values)
				result.Add(thr);
			if (_defaultModel != null && !result.Contains(_defaultModel))
				result.Add(_defaultModel);
			_defaultModel = null;
			_debuggerClientToDebuggerModel.Clear();
			return result;
		}
	}

	public void RemoveContext(GdbDebugProgram model, out bool modelRemoved)
	{
		lock (_lock)
		{
			foreach (var el in _debuggerClientToDebuggerModel)
			{
				if (el.Value == model)
				{
					_debuggerClientToDebuggerModel.Remove(el.Key);
					break;
				}
			}
			if (_defaultModel == model)
				_defaultModel = null;
			// True once neither a default program nor any mapping remains.
			modelRemoved = _defaultModel == null && _debuggerClientToDebuggerModel.Count == 0;
		}
	}

	public void UnsubscribeEvents()
	{
		_helperObjects.RemoveThreadStateHandler(OnStateChanged);
	}

	public IEnumerable<DebugThread> GetThreadsForContext(GdbDebugProgram model)
	{
		Diagnostics2.Trace.LogLine($"Full thread list requested ({_debugger.ToolWindowVisible})");

		// A full refresh is done only while the thread tool window is visible; otherwise the known
		// threads are returned as they are.
		if (_debugger.ToolWindowVisible)
			RefreshAllThreads();

		List<DebugThread> result = new List<DebugThread>();

		lock (_lock)
		{
			foreach (var thr in _debuggerThreads)
			{
				if (thr.Value.DebuggerModel == model)
					result.Add(thr.Value);
			}
		}

		return result;
	}

	void RefreshAllThreads()
	{
		Diagnostics2.Logger.LogLine("Querying all threads from GDB session...");

		var ths = _helperObjects.ListThreads()?.ToArray();

		Diagnostics2.Logger.LogLine($"Got {ths?.Length} threads.");
		// An empty or failed listing changes nothing, so no threads are removed when the query
		// fails.
		if (ths == null || ths.Length == 0)
			return;

		var current = new Dictionary<int, DebugThread>();

		// GetOrCreateThread is called inside this lock, which C# allows because a lock is
		// reentrant for the thread holding it. Listed ids are set to null in the snapshot, so
		// entries still non-null afterwards were not reported; they are removed and scheduled for
		// update.
		lock (_lock)
		{
			foreach (var kv in _debuggerThreads)
				current[kv.Key] = kv.Value;


			foreach (var th in ths)
			{
				current[th.Id] = null;

				var thr = GetOrCreateThread(th.Id, true);
				if (thr != null)
				{
					thr.ExtractedThreadInfo = th;
				}
			}

			foreach(var kv in current)
			{
				if(kv.Value != null)
				{
					_debuggerThreads.Remove(kv.Key);
					_debugger.ScheduleThreadUpdate(kv.Value);
				}
			}
		}
	}
}
