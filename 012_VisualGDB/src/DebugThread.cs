using System;
using System.Collections.Generic;
using VisualGDBExtensibility;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

/// <summary>
/// A thread of a program under the GDB engine, as the IDE's thread and call stack windows see it.
/// The thread belongs to one program (DebuggerModel, also Program and DebuggerContext) and is
/// known to the debugger by its number (ourDebuggerID, also FrameLevel). The debugger runs the
/// program in all-stop mode, so threads cannot be suspended or resumed one by one.
/// </summary>
internal class DebugThread : ComHelperBase, IDebugThread2
{
	private readonly GDBDebugEngine _Engine;
	private readonly GdbDebugProgram _Model;
	private string _Name;
	private bool _InfoStale = true;

	public readonly int ourDebuggerID;

	/// <summary>Raised when the thread's information is asked for while it is out of date.</summary>
	public event Action<DebugThread> NeedThreadInfoRefresh;

	public DebugThread(GDBDebugEngine engine, int id, GdbDebugProgram model)
	{
		_Engine = engine;
		ourDebuggerID = id;
		_Model = model;
	}

	/// <summary>The number the debugger knows the thread by.</summary>
	public int FrameLevel => ourDebuggerID;

	public GdbDebugProgram DebuggerModel => _Model;

	public GdbDebugProgram DebuggerContext => _Model;

	public IDebugProgram2 Program => _Model;

	public GDBDebugEngine Engine => _Engine;

	/// <summary>The engine sends the thread's events.</summary>
	public GDBDebugEngine EventSender => _Engine;

	/// <summary>Times the warning about register windows without register groups.</summary>
	public GDBDebugEngine.RegisterWarningTimer Debugger => _Engine.GetRegisterWarningTimer();

	/// <summary>The state the thread's stack frames are formatted with; set when the session reports it.</summary>
	public ThreadState FrameFormatter { get; set; }

	/// <summary>What the debugger last reported about the thread (its entry of the thread list).</summary>
	public object ExtractedThreadInfo
	{
		get { return _ExtractedThreadInfo; }
		set
		{
			_ExtractedThreadInfo = value;
			_InfoStale = false;
		}
	}
	private object _ExtractedThreadInfo;

	/// <summary>Marks the reported information as out of date, so the next query refreshes it.</summary>
	public void MarkInfoStale()
	{
		_InfoStale = true;
	}

	private void RefreshIfStale()
	{
		if (_InfoStale)
			NeedThreadInfoRefresh?.Invoke(this);
	}

	private string DisplayName => _Name ?? string.Format("Thread #{0}", ourDebuggerID);

	#region IDebugThread2
	/// <summary>
	/// Lists the thread's stack from the gdb session the engine holds (-stack-list-frames for this
	/// thread), lets the session's language extensions filter the frames as for any stack query,
	/// and hands the IDE one FRAMEINFO per frame, innermost first. Without a session, or when gdb
	/// lists no stack, it fails.
	/// </summary>
	public int EnumFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, out IEnumDebugFrameInfo2 ppEnum)
	{
		ppEnum = null;
		DebugSession session = _Engine?.Session;
		if (session?.Debugger == null)
			return ResultFail;

		bool wantValues = (dwFieldSpec & (enum_FRAMEINFO_FLAGS.FIF_ARGS_VALUES | enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES)) != 0;
		MiSession.StackFrame2[] stack = session.Debugger.GetThreadFrames(ourDebuggerID, !wantValues, true, -1, 0);
		if (stack == null)
			return ResultFail;

		var frames = new List<IStackFrame>(stack.Length);
		foreach (var f in stack)
			frames.Add(new GdbStackFrame(session, ourDebuggerID, f));

		if (session.Tweakers != null)
		{
			foreach (var t in session.Tweakers)
				t.Extension.FilterStackFrames(session, frames, out t.State);
		}

		var infos = new FRAMEINFO[frames.Count];
		var one = new FRAMEINFO[1];
		for (int i = 0; i < frames.Count; i++)
		{
			var frame = new DebugStackFrame(session, this, frames[i], i);
			frame.GetInfo(dwFieldSpec, nRadix, one);
			infos[i] = one[0];
		}

		ppEnum = new FrameInfoEnumerator { m_Objects = infos };
		return ResultOk;
	}

	private class FrameInfoEnumerator : Enumerator<FRAMEINFO, FRAMEINFO, IEnumDebugFrameInfo2>, IEnumDebugFrameInfo2 { }

	public int GetName(out string pbstrName)
	{
		RefreshIfStale();
		pbstrName = DisplayName;
		return ResultOk;
	}

	public int SetThreadName(string pszName)
	{
		_Name = string.IsNullOrEmpty(pszName) ? null : pszName;
		return ResultOk;
	}

	public int GetProgram(out IDebugProgram2 ppProgram)
	{
		ppProgram = _Model;
		return _Model != null ? ResultOk : ResultFail;
	}

	public int CanSetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
	{
		return ResultFalse;
	}

	public int SetNextStatement(IDebugStackFrame2 pStackFrame, IDebugCodeContext2 pCodeContext)
	{
		return ResultNotImplemented;
	}

	public int GetThreadId(out uint pdwThreadId)
	{
		pdwThreadId = (uint)ourDebuggerID;
		return ResultOk;
	}

	/// <summary>In all-stop mode the whole program stops and runs together.</summary>
	public int Suspend(out uint pdwSuspendCount)
	{
		pdwSuspendCount = 0;
		return ResultNotImplemented;
	}

	public int Resume(out uint pdwSuspendCount)
	{
		pdwSuspendCount = 0;
		return ResultNotImplemented;
	}

	public int GetThreadProperties(enum_THREADPROPERTY_FIELDS dwFields, THREADPROPERTIES[] ptp)
	{
		RefreshIfStale();
		THREADPROPERTIES props = default(THREADPROPERTIES);
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_ID) != 0)
		{
			props.dwThreadId = (uint)ourDebuggerID;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_ID;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_NAME) != 0)
		{
			props.bstrName = DisplayName;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_NAME;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_STATE) != 0)
		{
			props.dwThreadState = (uint)(_Engine?.State == SessionStatus.Running ? enum_THREADSTATE.THREADSTATE_RUNNING : enum_THREADSTATE.THREADSTATE_STOPPED);
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_STATE;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT) != 0)
		{
			props.dwSuspendCount = 0;
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_SUSPENDCOUNT;
		}
		if ((dwFields & enum_THREADPROPERTY_FIELDS.TPF_LOCATION) != 0 && _ExtractedThreadInfo != null)
		{
			props.bstrLocation = _ExtractedThreadInfo.ToString();
			props.dwFields |= enum_THREADPROPERTY_FIELDS.TPF_LOCATION;
		}
		ptp[0] = props;
		return ResultOk;
	}

	public int GetLogicalThread(IDebugStackFrame2 pStackFrame, out IDebugLogicalThread2 ppLogicalThread)
	{
		ppLogicalThread = null;
		return ResultNotImplemented;
	}
	#endregion

	public override string ToString()
	{
		return DisplayName;
	}
}
