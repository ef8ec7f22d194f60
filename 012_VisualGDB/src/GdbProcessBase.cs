/*
 * Adapts a GDB-backed debug session to the Visual Studio AD7 process and program interfaces, with
 * one object serving as both the process and its only program. Subclasses supply the
 * session-specific parts through abstract members: execution control, stepping, threads, modules,
 * memory, disassembly, the process name and the stopped state. This base answers identity and info
 * queries. The process ID and program ID both come from one GUID created per instance. Execute and
 * Continue both go through ExecuteOnThread, passing null or the given thread.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using ZalmeZa.Commands;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

abstract class GdbProcessBase : ComHelperBase, IDebugProcess2, IDebugProgram2, IDebugProgram3, IDebugProcessSecurity2
{
	/// <summary>
	/// Public and set by other code; GetName reads cpuArchitecture from it and GetPhysicalProcessId
	/// reads gdbAdaperPID, so those calls report whatever it holds when they run.
	/// </summary>
	public ProgramInfo processInfo;
	public readonly CustomDebugPort port;

	protected GdbProcessBase(CustomDebugPort port)
	{
		this.port = port;
	}

	public abstract int CauseBreak();

	public abstract int Detach();

	public abstract int EnumThreads(out IEnumDebugThreads2 ppEnum);

	public int Attach(IDebugEventCallback2 pCallback, Guid[] rgguidSpecificEngines, uint celtSpecificEngines, int[] rghrEngineAttach)
	{
		throw new NotImplementedException();
	}

	public int CanDetach()
	{
		// 0 is S_OK, so detaching is always reported as allowed; the detach itself is left to the
		// subclass's Detach.
		return 0;
	}

	public int EnumPrograms(out IEnumDebugPrograms2 ppEnum)
	{
		// The enumerator's single item is this object, because the process and its program are the
		// same instance.
		ppEnum = new ProgramEnumerator() { Item = this };
		return AD7.S_OK;
	}

	public int GetAttachedSessionName(out string pbstrSessionName)
	{
		throw new NotImplementedException();
	}

	public int GetInfo(enum_PROCESS_INFO_FIELDS Fields, PROCESS_INFO[] InfoBuffer)
	{
		// Only element 0 is written, so the caller must pass an array of at least one. The fresh
		// struct starts with no Fields bits, and each requested and filled field sets its own bit,
		// so unrequested fields stay unmarked.
		InfoBuffer[0] = new PROCESS_INFO();

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_FILENAME, out InfoBuffer[0].bstrFileName);
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_FILE_NAME;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_BASENAME, out InfoBuffer[0].bstrBaseName);
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_BASE_NAME;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_TITLE) != 0)
		{
			GetName(enum_GETNAME_TYPE.GN_TITLE, out InfoBuffer[0].bstrTitle);
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_TITLE;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID) != 0)
		{
			AD_PROCESS_ID[] pid = new AD_PROCESS_ID[1];
			GetPhysicalProcessId(pid);
			InfoBuffer[0].ProcessId = pid[0];
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_PROCESS_ID;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_SESSION_ID) != 0)
		{
			var sessionID = SessionId;
			// -1 is the default from SessionId and means no session, so the PIF_SESSION_ID bit is
			// left unset rather than reporting a value.
			if (sessionID != -1)
			{
				InfoBuffer[0].dwSessionId = (uint)sessionID;
				InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_SESSION_ID;
			}
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_ATTACHED_SESSION_NAME) != 0)
		{
			InfoBuffer[0].bstrAttachedSessionName = null;
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_ATTACHED_SESSION_NAME;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_CREATION_TIME) != 0)
		{
			// The 64-bit file time is split into two 32-bit halves; for example ft =
			// 0x01D0000012345678 gives dwHighDateTime 0x01D00000 and dwLowDateTime 0x12345678.
			long ft = creationTime.ToFileTimeUtc();
			InfoBuffer[0].CreationTime = new Microsoft.VisualStudio.OLE.Interop.FILETIME() { dwHighDateTime = (uint)(ft >> 32), dwLowDateTime = (uint)ft };
			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_CREATION_TIME;
		}

		if ((Fields & enum_PROCESS_INFO_FIELDS.PIF_FLAGS) != 0)
		{
			// These flags are taken from the StopsOnLaunch property (true while the session is
			// stopped), and exactly one of RUNNING or STOPPED is always set.
			if (this.StopsOnLaunch)
				InfoBuffer[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_DEBUGGER_ATTACHED;

			if (!this.StopsOnLaunch)
				InfoBuffer[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_PROCESS_RUNNING;
			else
				InfoBuffer[0].Flags |= enum_PROCESS_INFO_FLAGS.PIFLAG_PROCESS_STOPPED;

			InfoBuffer[0].Fields |= enum_PROCESS_INFO_FIELDS.PIF_FLAGS;
		}

		return AD7.S_OK;
	}

	protected abstract bool UsesSudo { get; }

	protected abstract bool StopsOnLaunch { get; }

	/// <summary>
	/// Subclasses override this to report a real session; the base value of -1 makes GetInfo skip
	/// the session field.
	/// </summary>
	public virtual int SessionId { get	{ return -1; } }

	protected abstract string ProcessName { get; }

	public virtual int GetName(enum_GETNAME_TYPE gnType, out string pbstrName)
	{
		// Only the three display name kinds and GN_FILENAME are handled, which covers every kind
		// GetInfo requests; any other kind throws.
		switch (gnType)
		{
			case enum_GETNAME_TYPE.GN_NAME:
			case enum_GETNAME_TYPE.GN_BASENAME:
			case enum_GETNAME_TYPE.GN_TITLE:
				pbstrName = ProcessName;
				if (pbstrName == null)
					pbstrName = "(GDB session)";
				return AD7.S_OK;
			case enum_GETNAME_TYPE.GN_FILENAME:
				if (processInfo.cpuArchitecture != null)
					pbstrName = processInfo.cpuArchitecture;
				else if (ProcessName != null)
					pbstrName = ProcessName;
				else
					pbstrName = "???";
				return AD7.S_OK;
			default:
				throw new NotImplementedException();
		}
	}

	public int GetPhysicalProcessId(AD_PROCESS_ID[] pProcessId)
	{
		// Marks the ID as a system process ID; the int-to-uint cast turns a negative PID such as
		// -1 into 0xFFFFFFFF.
		pProcessId[0] = new AD_PROCESS_ID()
		{
			ProcessIdType = (uint)enum_AD_PROCESS_ID.AD_PROCESS_ID_SYSTEM,
			dwProcessId = (uint)processInfo.gdbAdaperPID
		};

		return AD7.S_OK;
	}

	public int GetPort(out IDebugPort2 ppPort)
	{
		ppPort = port;
		return AD7.S_OK;
	}

	public int GetProcessId(out Guid pguidProcessId)
	{
		pguidProcessId = processID;
		return AD7.S_OK;
	}

	public int GetServer(out IDebugCoreServer2 ppServer)
	{
		throw new NotImplementedException();
	}

	public int Attach(IDebugEventCallback2 pCallback)
	{
		throw new NotImplementedException();
	}

	public int Continue(IDebugThread2 pThread)
	{
		return ExecuteOnThread(pThread);
	}

	public virtual int EnumCodePaths(string pszHint, IDebugCodeContext2 pStart, IDebugStackFrame2 pFrame, int fSource, out IEnumCodePaths2 ppEnum, out IDebugCodeContext2 ppSafety)
	{
		ppSafety = null;
		ppEnum = null;
		return AD7.E_NOTIMPL;
	}

	public int Execute()
	{
		return ExecuteOnThread(null);
	}

	public int GetDebugProperty(out IDebugProperty2 ppProperty)
	{
		throw new NotImplementedException();
	}

	public int GetENCUpdate(out object ppUpdate)
	{
		throw new NotImplementedException();
	}

	public virtual string EngineName { get { return null; } }

	public int GetEngineInfo(out string pbstrEngine, out Guid pguidEngine)
	{
		// Falls back to "GDB" when the subclass gives no name; the GUID is always the engine's
		// own.
		pbstrEngine = EngineName;
		if (pbstrEngine == null)
			pbstrEngine = "GDB";
		pguidEngine = GDBDebugEngine.EngineGuid;
		return AD7.S_OK;
	}

	public int GetName(out string pbstrName)
	{
		// Unlike the GetName overload that takes a name type, this one applies no placeholder and
		// can return null.
		pbstrName = ProcessName;
		return AD7.S_OK;
	}

	public int GetProcess(out IDebugProcess2 ppProcess)
	{
		ppProcess = this;
		return AD7.S_OK;
	}

	public int GetProgramId(out Guid pguidProgramId)
	{
		pguidProgramId = processID;
		return AD7.S_OK;
	}

	public virtual string UserName { get { return null; } }

	public int GetUserName(out string pbstrUserName)
	{
		pbstrUserName = UserName;
		// A null UserName is reported as E_FAIL, which is the base behaviour unless a subclass
		// overrides UserName.
		if (pbstrUserName == null)
			return AD7.E_FAIL;
		return AD7.S_OK;
	}

	public int QueryCanSafelyAttach()
	{
		return AD7.S_OK;
	}

	public abstract int EnumCodeContexts(IDebugDocumentPosition2 pDocPos, out IEnumDebugCodeContexts2 ppEnum);

	public abstract int GetDisassemblyStream(enum_DISASSEMBLY_STREAM_SCOPE dwScope, IDebugCodeContext2 pCodeContext, out IDebugDisassemblyStream2 ppDisassemblyStream);

	public abstract int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes);

	public abstract int Step(IDebugThread2 pThread, enum_STEPKIND sk, enum_STEPUNIT Step);

	public abstract int Terminate();

	public abstract int WriteDump(enum_DUMPTYPE DUMPTYPE, string pszFileName);

	public abstract int EnumModules(out IEnumDebugModules2 ppEnum);

	public abstract int ExecuteOnThread(IDebugThread2 pThread);

	/// <summary>
	/// Each explicit interface method forwards to the generic base enumerator, so the COM interface
	/// and the shared implementation stay in step.
	/// </summary>
	private class ProgramEnumerator : ComHelperBase.Enumerator<IDebugProgram2, IEnumDebugPrograms2>, IEnumDebugPrograms2
	{
		int IEnumDebugPrograms2.Next(uint celt, IDebugProgram2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugPrograms2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugPrograms2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugPrograms2.Clone(out IEnumDebugPrograms2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugPrograms2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	/// <summary>
	/// Created once per instance; GetProcessId and GetProgramId both return this same value.
	/// </summary>
	private Guid processID = Guid.NewGuid();
	/// <summary>
	/// Captured when the object is constructed, in local time, and reported by GetInfo as the
	/// creation time.
	/// </summary>
	private DateTime creationTime = DateTime.Now;
}
