/*
 * Catches kernel modules during initialisation with a breakpoint on set_section_ro_nx and loads
 * their symbols. TrackModule records a module under its module_init address and enables the
 * breakpoint. When the target stops there, a new thread reads base in the stopped frame, takes the
 * matching pending module, loads and relocates its symbols, then writes zero to text_size, ro_size
 * and total_size. UntrackModule disables the breakpoint once nothing is pending. _PendingModules
 * is shared with that thread, so every access is locked.
 */
using System;
using System.Collections.Generic;
using System.Threading;

class SectionRoNxGuard : IDisposable
{
	readonly DebuggerSession.BreakpointManager.Breakpoint2 _Breakpoint;
	readonly IDebugSession _Session;
	List<TrackedModule> _PendingModules = new List<TrackedModule>();

	private SectionRoNxGuard(IDebugSession session, DebuggerSession.BreakpointManager.Breakpoint2 breakpoint)
	{
		_Breakpoint = breakpoint;
		_Session = session;
		session.AfterStop += OnAfterStop;
	}

	/// <summary>
	/// Stops whose origin has no thread-id are ignored. Matching stops are handled on a new thread
	/// with a frame CommandScope, which ProcessModuleInit disposes.
	/// </summary>
	void OnAfterStop(GdbSession session, StopEvent e)
	{
		if (e.Origin?.GetResult("thread-id") == null)
			return;
		if (e.Index == _Breakpoint.Number)
			new Thread(ThreadProc).Start(e.Frame.Begin(true));
	}

	void ProcessModuleInit(CommandScope scope)
	{
		using (scope)
		{
			ulong baseAddress;
			if (GDBController.GDBWorkaroundDatabase.ParseAddr(_Session.EvaluateExpression("(void *)base", -1, -1, true), out baseAddress))
			{
				KernelModuleInfo module = null;
				lock (_PendingModules)
				{
					for (int i = 0; i < _PendingModules.Count; i++)
					{
						if (_PendingModules[i].BaseAddress == baseAddress)
						{
							module = _PendingModules[i].Module;
							_PendingModules.RemoveAt(i);
							break;
						}
					}
				}

				if (module != null)
				{
					_Session.LoadModuleSymbols(module, false, true, null);
					_Session.RelocateModuleSections(scope, module);
					_Session.ExecuteCliCommand("set variable text_size = 0");
					_Session.ExecuteCliCommand("set variable ro_size = 0");
					_Session.ExecuteCliCommand("set variable total_size = 0");
				}
			}
		}
	}

	public void TrackModule(IDebugSession session, KernelModuleInfo module, out bool tracked)
	{
		ulong initAddress;
		if (!GDBController.GDBWorkaroundDatabase.ParseAddr(session.EvaluateExpression(string.Format("(void *)(((struct module *)0x{0:x})->module_init)", module.ModuleAddress), -1, -1, true), out initAddress))
		{
			tracked = false;
			return;
		}

		lock (_PendingModules)
			_PendingModules.Add(new TrackedModule { Module = module, BaseAddress = initAddress });

		((DebuggerSession)session).Options.SetBreakpointEnabled(_Breakpoint, true, null);
		tracked = true;
	}

	public void UntrackModule(IDebugSession session, KernelModuleInfo module)
	{
		bool hasPendingModules = false;
		lock (_PendingModules)
		{
			for (int i = 0; i < _PendingModules.Count; i++)
			{
				if (_PendingModules[i].Module.ModuleAddress == module.ModuleAddress)
					_PendingModules.RemoveAt(i--);
			}
			hasPendingModules = _PendingModules.Count > 0;
		}

		if (!hasPendingModules)
			((DebuggerSession)session).Options.SetBreakpointEnabled(_Breakpoint, false, null);
	}

	/// <summary>
	/// Returns null, deleting any partial breakpoint, when the breakpoint cannot be created or has
	/// no location; otherwise the breakpoint starts disabled until TrackModule enables it.
	/// </summary>
	public static SectionRoNxGuard Create(IDebugSession session)
	{
		string error;
		var breakpoint = ((DebuggerSession)session).Options.TryCreateBreakpoint("set_section_ro_nx", out error, false);
		if (breakpoint == null || !breakpoint.HasLocations)
		{
			if (breakpoint != null)
				((DebuggerSession)session).Options.DeleteBreakpoint(breakpoint);
			return null;
		}

		((DebuggerSession)session).Options.SetBreakpointEnabled(breakpoint, false, null);
		return new SectionRoNxGuard(session, breakpoint);
	}

	public void Dispose()
	{
		_Session.AfterStop -= OnAfterStop;
		((DebuggerSession)_Session).Options.DeleteBreakpoint(_Breakpoint);
	}

	void ThreadProc(object arg)
	{
		ProcessModuleInit((CommandScope)arg);
	}

	class TrackedModule
	{
		public KernelModuleInfo Module;
		public ulong BaseAddress;
	}
}
