using System;
using System.Collections.Generic;
using BSPEngine;
using VisualGDBExtensibility;

/// <summary>
/// The debug session as the package's debug engine and its AD7 objects drive it: start, break,
/// step, resume and end, the session's state, its stop, exit and thread events, and the paths,
/// modules and threads of the target. Each goes through the session's adapter (host), which
/// does the work on gdb.
/// </summary>
public partial class DebugSession
{
	event EventHandler<ExitEventArgs> exited;
	event EventHandler<ThreadStateChangedEventArgs> threadStateChanged;
	bool exitHooked, threadsHooked;

	/// <summary>Starts gdb and the backend's device session.</summary>
	public void k1_2()
	{
		host.Start();
	}

	/// <summary>Starts the debugged program once the engine is ready for its events.</summary>
	public void b1_2()
	{
		host.Pause();
	}

	/// <summary>Asks gdb to break into the running program.</summary>
	public void w_2()
	{
		host.Stop();
	}

	/// <summary>Resumes the program.</summary>
	public void l1_2()
	{
		host.Resume();
	}

	/// <summary>Steps the thread (by gdb's thread number) by a line or an instruction, or out of the function.</summary>
	public void d_4(StepKind kind, int threadId)
	{
		// A step-into the package prepared as an instruction step (SessionDebugState) steps by one instruction.
		if (kind == StepKind.StepInto && ideState != null && ideState.TakeInstructionStep())
			kind = StepKind.StepIntoInstruction;
		TaskState2 step;
		switch (kind)
		{
			case StepKind.StepOver:
				step = TaskState2.None;
				break;
			case StepKind.StepOverInstruction:
				step = TaskState2.Pending;
				break;
			case StepKind.StepOut:
				step = TaskState2.Running;
				break;
			case StepKind.StepInto:
				step = TaskState2.Done;
				break;
			case StepKind.StepInstruction:
			case StepKind.StepIntoInstruction:
				step = TaskState2.Failed;
				break;
			case StepKind.ResumeUnconditionally:
				host.Resume();
				return;
			default:
				throw new ArgumentException("Unsupported step kind: " + kind);
		}
		host.SetBreakpoint(step, threadId);
	}

	/// <summary>
	/// Ends the session: gdb is shut down and the session's resources are released. A detach
	/// counts as ended by the user, so gdb's exit is not reported as unexpected.
	/// </summary>
	public void a_4(bool detach)
	{
		host.SetSuspended(detach);
	}

	/// <summary>Creates the breakpoint the IDE requested (a source line, function, address, expression or variable).</summary>
	public BreakpointHandle i1_2(BreakpointRequest location)
	{
		IDebugLocation breakpoint = host.Evaluate(location);
		if (breakpoint == null)
			return null;
		// gdb's own breakpoints may bind at several locations; a language extension's breakpoint
		// is a single one.
		if (breakpoint is IAdvancedBreakpoint)
			return new BreakpointLocation(breakpoint, location is BreakpointRequest.ByVariable);
		return new BreakpointHandle(breakpoint);
	}

	/// <summary>The modules (executable and shared libraries) gdb has loaded.</summary>
	public IDebugModule[] n1_2()
	{
		return host.GetModules();
	}

	/// <summary>
	/// The session's state. A gdb that has exited without the user ending the session has
	/// crashed.
	/// </summary>
	public SessionStatus v_2()
	{
		switch (host.Modules)
		{
			case DebugState.Running:
				return SessionStatus.Running;
			case DebugState.Stopped:
				return InferiorStarted ? SessionStatus.Stopped : SessionStatus.Starting;
			case DebugState.Exited:
				return TerminatedByUser ? SessionStatus.Terminated : SessionStatus.Crashed;
			case DebugState.Terminated:
				return SessionStatus.Terminated;
			default:
				return SessionStatus.Inactive;
		}
	}

	/// <summary>Adds a handler of the program's stops.</summary>
	public void o_2(EventHandler<StopEventArgs> handler)
	{
		host.Stopped += handler;
	}

	/// <summary>Removes a handler of the program's stops.</summary>
	public void t1_2(EventHandler<StopEventArgs> handler)
	{
		host.Stopped -= handler;
	}

	/// <summary>Adds a handler of breakpoint changes (bound, resolved, removed).</summary>
	public void e_4(EventHandler<BreakpointsChangedEventArgs> handler)
	{
		host.ThreadChanged += handler;
	}

	/// <summary>Adds a handler of gdb's exit; the event tells whether the user ended the session.</summary>
	public void h_4(EventHandler<ExitEventArgs> handler)
	{
		lock (this)
		{
			if (!exitHooked)
			{
				exitHooked = true;
				host.ModuleLoaded += OnDebuggerExited;
			}
			exited += handler;
		}
	}

	/// <summary>Removes a handler of gdb's exit.</summary>
	public void a1_2(EventHandler<ExitEventArgs> handler)
	{
		lock (this)
			exited -= handler;
	}

	void OnDebuggerExited(object sender, TargetStateEventArgs e)
	{
		exited?.Invoke(this, new ExitEventArgs(TerminatedByUser));
	}

	/// <summary>Adds a handler of threads created or exited in the program.</summary>
	public void AddThreadStateHandler(EventHandler<ThreadStateChangedEventArgs> handler)
	{
		lock (this)
		{
			if (!threadsHooked)
			{
				threadsHooked = true;
				host.OutputReceived += OnThreadEvent;
			}
			threadStateChanged += handler;
		}
	}

	public void RemoveThreadStateHandler(EventHandler<ThreadStateChangedEventArgs> handler)
	{
		lock (this)
			threadStateChanged -= handler;
	}

	void OnThreadEvent(object sender, ThreadEventArgs e)
	{
		ThreadChangeType change = e.Kind == ThreadEventKind.ThreadExited ? ThreadChangeType.Exited : ThreadChangeType.Created;
		threadStateChanged?.Invoke(this, new ThreadStateChangedEventArgs(change, e.ThreadId, e.Name));
	}

	/// <summary>The threads of the program as gdb lists them.</summary>
	public IEnumerable<DebugThreadInfo> ListThreads()
	{
		return host.GetThreads();
	}

	/// <summary>The path of a source file as gdb names it, from the path the IDE shows.</summary>
	public RawSourceFilePath ConvertToRawSourcePath(string path)
	{
		return host.ToRawPath(path);
	}

	/// <summary>The path the IDE shows for a source file as gdb names it.</summary>
	public string GetFileNameForSourceFile(RawSourceFilePath path)
	{
		return host.GetFilePath(path);
	}

	/// <summary>Maps a path from the symbols to a file on this computer, in place.</summary>
	public void TryLocateSourceFile(ref string path)
	{
		host.ExpandPath(ref path);
	}

	/// <summary>The code at the source line as the session resolves it, or null when it has no code.</summary>
	public IAbstractCodeLocation GetPreciseCodeLocation(RawSourceLocation location)
	{
		return host.ResolveLocation(location);
	}

	/// <summary>The code location of a source line (a frame without an address).</summary>
	public IAbstractCodeLocation ToAbstractCodeLocation(RawSourceLocation location)
	{
		return host.ResolveLocation(location);
	}

	/// <summary>The session's formatter of addresses and values.</summary>
	public GdbSessionAdapter GetDataFormatter()
	{
		return host;
	}

	SessionSymbols symbols;
	SignalSettings signals;

	/// <summary>The symbols of the program as gdb reads them; null while gdb is not running.</summary>
	public SessionSymbols GetSymbols()
	{
		if (Debugger == null)
			return null;
		return symbols ?? (symbols = new SessionSymbols(host));
	}

	/// <summary>Which signals (the IDE's exceptions) stop the program; null while gdb is not running.</summary>
	public SignalSettings d1_2()
	{
		if (Debugger == null)
			return null;
		return signals ?? (signals = new SignalSettings(host));
	}

	/// <summary>Looks up functions, source lines and addresses in the program's symbols.</summary>
	public sealed class SessionSymbols
	{
		readonly GdbSessionAdapter host;

		internal SessionSymbols(GdbSessionAdapter host)
		{
			this.host = host;
		}

		/// <summary>The function the address lies in, with its start address; the default value when none is known.</summary>
		public SymbolInfo GetContainingFunctionAtAddress(ulong address)
		{
			SymbolInfo2 symbol = host.GetSymbol(address);
			if (string.IsNullOrEmpty(symbol.Name))
				return default(SymbolInfo);
			return new SymbolInfo(symbol.Name, address - symbol.Offset);
		}

		/// <summary>The source line the code at the address comes from.</summary>
		public RawSourceLocation GetSourceLocationAtAddress(ulong address)
		{
			return host.ResolveLocation(address);
		}

		/// <summary>The address as the session shows it, padded to width digits.</summary>
		public string GetAddressString(ulong address, int width)
		{
			return host.FormatAddress(address, width);
		}

		/// <summary>The code of the source line (where a breakpoint on it would be set); not precise when the line has no code.</summary>
		public CodeLocation FindBreakpointLocationAtSourceLocation(RawSourceLocation location)
		{
			SourceLocation3 range = host.LookupSymbol(location);
			return new CodeLocation(range.Start, range.End);
		}
	}

	/// <summary>The signal handling of the session, as the IDE's exception settings change it.</summary>
	public sealed class SignalSettings
	{
		readonly GdbSessionAdapter host;

		internal SignalSettings(GdbSessionAdapter host)
		{
			this.host = host;
		}

		/// <summary>Puts every signal back to gdb's default handling.</summary>
		public void b_6()
		{
			host.ResetCache();
		}

		/// <summary>Sets whether the signal stops the program; null gives it gdb's default handling.</summary>
		public void a_8(string signal, bool? stop)
		{
			host.SetSignalHandling(signal, stop);
		}
	}
}
