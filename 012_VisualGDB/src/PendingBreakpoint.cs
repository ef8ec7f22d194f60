/*
 * Represents one breakpoint by implementing the pending, bound, error and resolution interfaces on
 * a single object, so the calls that fetch the pending breakpoint or either resolution return this
 * same instance. Breakpoint state lives in a BreakpointHandle, which is linked back to this object
 * at construction and queried for the enabled flag, resolution status and location. Bind reports
 * its outcome by sending either an error event or a bound event through the GDBDebugEngine. The
 * hit count is kept here and changes only through SetHitCount.
 */
using System;
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB.VSPackage;
using System.Runtime.InteropServices;
using VisualGDB;

class PendingBreakpoint : VisualGDB.ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2, IDebugBoundBreakpoint2, IDebugBreakpointResolution2
{
	/// <summary>
	/// Returned by Bind, both GetState overloads and the bound resolution query when m_Helper is
	/// null.
	/// </summary>
	const int E_BP_DELETED = unchecked((int)0x80040060);

	BreakpointHandle m_Helper;
	readonly GDBDebugEngine m_Engine;
	readonly IDebugProgram2 m_Program;
	/// <summary>The program the breakpoint belongs to (its binding reports it).</summary>
	internal IDebugProgram2 Program => m_Program;
	readonly IDebugBreakpointRequest2 m_Request;
	readonly DebugSession m_Session;
	/// <summary>
	/// Only its state member is ever set, by the pending GetState, and the whole struct is copied
	/// out.
	/// </summary>
	PENDING_BP_STATE_INFO m_PendingState;
	int m_NumHits = 0;
	
	public PendingBreakpoint(GDBDebugEngine breakpointManager, IDebugProgram2 program, IDebugBreakpointRequest2 request, BreakpointHandle helper, DebugSession session)
	{
		this.m_Engine = breakpointManager;
		this.m_Program = program;
		this.m_Request = request;
		this.m_Session = session;
		this.m_Helper = helper;
		// The handle receives a back-reference to this object, so the constructor needs a non-null
		// helper.
		this.m_Helper.AttachPendingBreakpoint(this);
	}

	public int Bind()
	{
		if (m_Helper == null)
			return E_BP_DELETED;

		// An unresolved handle produces an error event, and the error enumerator then yields this
		// object. A resolved handle produces a bound event that names this object as the bound
		// breakpoint.
		if (!m_Helper.IsResolved())
			m_Engine.Send(new BreakpointErrorEvent(this), false);
		else
			m_Engine.Send(new BreakpointBoundEvent2(m_Program, this), false);

		return VSConstants.S_OK;
	}

	public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
	{
		// Always reports the breakpoint as bindable with no error list; resolution failures
		// surface only through Bind.
		ppErrorEnum = null;
		return VSConstants.S_OK;
	}

	public int Delete()
	{
		try
		{
			// A removal failure is reported rather than propagated, so Delete returns S_OK either
			// way.
			m_Helper.RemoveCurrentBreakpointFromGDB();
		}
		catch (Exception ex)
		{
			ErrorReporter2.ReportException(ex);
		}

		return VSConstants.S_OK;
	}

	public int Enable(int fEnable)
	{
		m_Helper.SetEnabledFlag(fEnable != 0);
		return VSConstants.S_OK;
	}

	public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
	{
		// Each enumerator holds this object as its only item, and bpErrorType is not used to
		// filter.
		ppEnum = new BoundBreakpointEnumerator { singleItem = this };
		return VSConstants.S_OK;
	}

	public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
	{
		ppEnum = new ErrorBreakpointEnumerator { singleItem = this };
		return VSConstants.S_OK;
	}

	public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBpRequest)
	{
		ppBpRequest = m_Request;
		return VSConstants.S_OK;
	}

	public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBpResolution)
	{
		ppBpResolution = this;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// This overload differs only in its out parameter type; both overloads return this object.
	/// </summary>
	public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
	{
		ppErrorResolution = this;
		return VSConstants.S_OK;
	}

	public int GetBreakpointType(enum_BP_TYPE[] pBPType)
	{
		pBPType[0] = enum_BP_TYPE.BPT_CODE;
		return VSConstants.S_OK;
	}

	public int GetHitCount(out uint pdwHitCount)
	{
		pdwHitCount = (uint)m_NumHits;
		return VSConstants.S_OK;
	}

	public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
	{
		ppPendingBreakpoint = this;
		return VSConstants.S_OK;
	}

	public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
	{
		// Always describes a general warning with a fixed message. dwFields lists only the
		// requested parts that were filled.
		enum_BPERESI_FIELDS validFields = 0;

		if ((dwFields & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
		{
			pErrorResolutionInfo[0].pProgram = m_Program;
			validFields |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
		}

		if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
		{
			pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
			validFields |= enum_BPERESI_FIELDS.BPERESI_TYPE;
		}

		if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
		{
			pErrorResolutionInfo[0].bstrMessage = "Cannot resolve breakpoint location";
			validFields |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
		}

		pErrorResolutionInfo[0].dwFields = validFields;
		return VSConstants.S_OK;
	}

	public int GetState(enum_BP_STATE[] pState)
	{
		if (m_Helper == null)
			return E_BP_DELETED;

		if (m_Helper.IsEnabled())
			pState[0] = enum_BP_STATE.BPS_ENABLED;
		else
			pState[0] = enum_BP_STATE.BPS_DISABLED;

		return VSConstants.S_OK;
	}

	public int GetState(PENDING_BP_STATE_INFO[] pState)
	{
		if (m_Helper == null)
			return E_BP_DELETED;

		// The pending state mirrors the handle's enabled flag at the time of the call.
		if (m_Helper.IsEnabled())
			m_PendingState.state = enum_PENDING_BP_STATE.PBPS_ENABLED;
		else
			m_PendingState.state = enum_PENDING_BP_STATE.PBPS_DISABLED;

		pState[0] = m_PendingState;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Conditions and pass counts are not supported.
	/// </summary>
	public int SetCondition(BP_CONDITION bpCondition)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetHitCount(uint dwHitCount)
	{
		// Stored as int; a value such as 4000000000 becomes negative here, and the uint cast in
		// GetHitCount turns it back into 4000000000.
		m_NumHits = (int)dwHitCount;
		return VSConstants.S_OK;
	}

	public int SetPassCount(BP_PASSCOUNT bpPassCount)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int Virtualize(int fVirtualize)
	{
		return VSConstants.S_OK;
	}

	public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
	{
		var helper = m_Helper;

		if (helper == null)
			return E_BP_DELETED;

		enum_BPRESI_FIELDS validFields = 0;

		if ((dwFields & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
		{
			pBPResolutionInfo[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_CODE;
			BreakpointLocationInfo location = default(BreakpointLocationInfo);
			// The location comes from the handle's breakpoint info, wrapped in a code context with
			// address 0.
			location.Breakpoint = m_Helper.GetBreakpointInfo();
			var context = new DebugCodeContext(m_Session, 0, null, null, location);
			// GetComInterfaceForObject returns a counted interface pointer, and that reference is
			// placed in the union member for the caller.
			pBPResolutionInfo[0].bpResLocation.unionmember1 = Marshal.GetComInterfaceForObject(context, typeof(IDebugCodeContext2));
			validFields |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
		}

		pBPResolutionInfo[0].dwFields = validFields;
		return VSConstants.S_OK;
	}

	/// <summary>
	/// Each explicit interface method forwards to the shared single-item base enumerator.
	/// </summary>
	class BoundBreakpointEnumerator : VisualGDB.ComHelperBase.ComSingleEnumerator<IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
	{
		int IEnumDebugBoundBreakpoints2.Next(uint celt, IDebugBoundBreakpoint2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugBoundBreakpoints2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugBoundBreakpoints2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugBoundBreakpoints2.Clone(out IEnumDebugBoundBreakpoints2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugBoundBreakpoints2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}

	/// <summary>
	/// Same forwarding as the bound enumerator, here for error breakpoints.
	/// </summary>
	class ErrorBreakpointEnumerator : VisualGDB.ComHelperBase.ComSingleEnumerator<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
	{
		int IEnumDebugErrorBreakpoints2.Next(uint celt, IDebugErrorBreakpoint2[] rgelt, ref uint pceltFetched)
		{
			return base.Next(celt, rgelt, ref pceltFetched);
		}

		int IEnumDebugErrorBreakpoints2.Skip(uint celt)
		{
			return base.Skip(celt);
		}

		int IEnumDebugErrorBreakpoints2.Reset()
		{
			return base.Reset();
		}

		int IEnumDebugErrorBreakpoints2.Clone(out IEnumDebugErrorBreakpoints2 ppEnum)
		{
			return base.Clone(out ppEnum);
		}

		int IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt)
		{
			return base.GetCount(out pcelt);
		}
	}
}
